/*
 * Starts the backend server as a child dotnet process on a free loopback port and waits until it
 * answers HTTP. It then points the program's API and vault base-URL settings at that server. xUnit
 * creates one instance for the Backend collection and disposes it after the last test, which stops
 * the process. SignUpAndLogInAsync and GrantPlanAsync are the account-setup helpers the tests
 * call; GrantPlanAsync uses a test-only route outside ApiCalls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obdavex.ApiManager;
using Xunit;

namespace Obdavex.Tests.Api
{
    /// <summary>
    /// Starts the API server stand-in (stubs/Backend) on 127.0.0.1 and points the program's API
    /// base addresses at it. Use it with [Collection(BackendCollection.Name)].
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        private readonly Process _server;
        public string BaseUrl { get; }

        public BackendFixture()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the server
            // process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";

            // tests/bin/<Configuration>/net10.0 -> stubs/Backend/bin/<Configuration>/net10.0
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The trailing separator is trimmed first so that output.Name is the framework folder
            // rather than empty. The configuration and framework folder names are reused, so a
            // Debug test run loads the Debug server build.
            var dll = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "stubs", "Backend", "bin", output.Parent.Name, output.Name, "Backend.dll");
            // Standard output is redirected and then read asynchronously, so the server never
            // blocks on a full output pipe.
            _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl}") { UseShellExecute = false, RedirectStandardOutput = true });
            _server.BeginOutputReadLine();

            using (var client = new HttpClient())
                for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
                {
                    // Any HTTP reply counts as ready, even an error status, because the status is
                    // not checked. The loop polls every 200 ms, swallowing connection failures
                    // while the 30-second deadline holds and the process is alive.
                    try { client.GetAsync(BaseUrl + "/api/v1/subscriber/profile").Result.Dispose(); break; }
                    catch (AggregateException) when (DateTime.UtcNow < deadline && !_server.HasExited) { }
                    catch { Dispose(); throw; }   // never answered: stop it rather than leave it running
                }

            // Set only after the server answers, so no test call can reach a port that nothing
            // listens on yet.
            Properties.Settings.Default.ApiBaseUrl = BaseUrl + "/api/v1";
            Properties.Settings.Default.VaultApiBaseUrl = BaseUrl + "/api/v1";
        }

        /// <summary>Signs up a new account and logs it in, as the log-in page does; the session holds its tokens.</summary>
        public async Task<NewLoginApiResponse> SignUpAndLogInAsync(string email, string password = "password1", string udid = "udid-1")
        {
            // Clears any earlier test's tokens so the sign-up and log-in run without them.
            AuthSession.Clear();
            await ApiCalls.SignUpAsync("free", "vpn", email, password, password, "Test", "User", "pc", "windows", udid);
            var login = await ApiCalls.LoginAsync(email, password, udid, "windows", "Windows", "Windows", "10", "pc-" + udid);
            // The null-conditionals store null tokens when the log-in fails instead of throwing
            // here, leaving the failure for the test to assert.
            AuthSession.SetTokens(login.Data?.AccessToken, login.Data?.RefreshToken, persist: false);
            return login;
        }

        /// <summary>Test-only call of the stand-in: grants a plan and records that many paid invoices.</summary>
        public async Task GrantPlanAsync(string email, string plan, int payments = 1)
        {
            using (var client = new HttpClient())
            {
                // The anonymous object serializes to the lower-case keys email, plan and payments.
                var body = new StringContent(JsonConvert.SerializeObject(new { email, plan, payments }), Encoding.UTF8, "application/json");
                (await client.PostAsync(BaseUrl + "/test/grant-plan", body)).EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, including anything the dotnet host started.
            if (!_server.HasExited) _server.Kill(true);
            _server.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
        public const string Name = "Backend";
    }
}
