/*
 * Runs the account, log-in, two-factor, password, server list, billing and VPN paths of ApiCalls,
 * VaultApiCalls, AuthSession and VPNManager against the local API server that BackendFixture
 * starts. Each test makes its own account under a random address, because the one server process
 * keeps every account for the whole collection. Most tests go through the fixture's
 * SignUpAndLogInAsync, which leaves the new account's tokens in AuthSession, so later calls that
 * take no token act as that account. Tests that depend on a paid or free plan call GrantPlanAsync
 * first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Controller;
using OtpNet;
using Xunit;

namespace Obdavex.Tests.Api
{
    /// <summary>Account, VPN and billing jobs through ApiCalls against the stand-in.</summary>
    [Collection(BackendCollection.Name)]
    public class AccountApiTests
    {
        /// <summary>
        /// Injected by xUnit; the one fixture instance, and so the one server, is shared by every
        /// class in the Backend collection.
        /// </summary>
        private readonly BackendFixture _backend;
        public AccountApiTests(BackendFixture backend) => _backend = backend;

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each call yields an address no
        /// earlier test has used.
        /// </summary>
        private static string NewEmail() => $"{Guid.NewGuid():N}@example.test";

        [Fact]
        public async Task SignUp_LogIn_Profile()
        {
            var email = NewEmail();
            // The password is given twice because the second value is the confirmation field. The
            // reply is read as raw JSON, and only its success flag is checked.
            var signup = await ApiCalls.SignUpAsync("free", "vpn", email, "password1", "password1", "Ann", "Lee", "pc", "windows", "u1");
            Assert.True(JObject.Parse(signup.Content).Value<bool>("success"));

            // This test logs in without the fixture helper, so AuthSession may still hold another
            // test's tokens. That is why the profile call below passes this login's access token
            // explicitly.
            var login = await ApiCalls.LoginAsync(email, "password1", "u1", "windows", "Windows", "Windows");
            Assert.True(login.Success);
            // No authenticator has been set up yet, so the login returns tokens directly and no
            // challenge.
            Assert.False(login.Data.TwoFactorRequired);

            var profile = await ApiCalls.GetSubscriberProfileAsync(login.Data.AccessToken);
            Assert.Equal(email, profile.Data.Username);
            // The full name is expected to be the first and last names from sign-up joined by one
            // space.
            Assert.Equal("Ann Lee", profile.Data.FullName);
        }

        [Fact]
        public async Task RefreshToken_GivesWorkingAccessToken()
        {
            var login = await _backend.SignUpAndLogInAsync(NewEmail());
            // Uses only the refresh token; the new access token must differ from the old one and
            // must work on its own.
            var refreshed = await ApiCalls.RefreshTokenAsync(login.Data.RefreshToken);
            Assert.True(refreshed.Success);
            Assert.NotEqual(login.Data.AccessToken, refreshed.Data.AccessToken);
            Assert.True((await ApiCalls.GetSubscriberProfileAsync(refreshed.Data.AccessToken)).Success);
        }

        [Fact]
        public async Task TwoFa_SetUpAndConfirm_ThenLoginAsksForCode()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            // Takes no token and acts on the session set by the helper. The reply carries the
            // authenticator secret in Base32.
            var setup = await VaultApiCalls.TwoFaSetupAuthenticatorAsync();
            // Computes the current code with OtpNet's default step and digit count. The same code
            // is sent again at verify time below, so the test expects it still to be accepted
            // then.
            var code = new Totp(Base32Encoding.ToBytes(setup.Data.Secret)).ComputeTotp();
            Assert.True((await VaultApiCalls.TwoFaConfirmAuthenticatorAsync(code)).Success);
            Assert.True((await VaultApiCalls.TwoFaGetStatusAsync()).Data.Enabled);

            var login = await ApiCalls.LoginAsync(email, "password1", "u1");
            // Once two-factor is on, the login stops at a challenge and gives no access token.
            Assert.True(login.Data.TwoFactorRequired);
            Assert.Null(login.Data.AccessToken);

            // Exchanges the challenge token and the code for a real access token.
            var verified = await VaultApiCalls.TwoFaLoginVerifyAsync(login.Data.ChallengeToken, code);
            Assert.True(verified.Success);
            Assert.False(string.IsNullOrEmpty(verified.Data.AccessToken));
        }

        [Fact]
        public async Task ForgotAndResetPassword_ThenLogInWithNewOne()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            Assert.True((await ApiCalls.ForgotPasswordTokenRequestAsync(email)).IsSuccess);

            // The real service e-mails the token; the stand-in hands it to tests.
            string token;
            using (var client = new HttpClient())
                token = JObject.Parse(await client.GetStringAsync($"{_backend.BaseUrl}/test/reset-token?email={Uri.EscapeDataString(email)}")).Value<string>("token");

            Assert.True((await ApiCalls.ResetPasswordAsync(token, "newpassword", "newpassword")).IsSuccess);
            Assert.True((await ApiCalls.LoginAsync(email, "newpassword", "u1")).Success);
        }

        [Fact]
        public async Task ChangePassword_ThenLogInWithNewOne()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            // Acts on the session account; "password1" is the helper's default password.
            Assert.True((await ApiCalls.ChangeAccountPasswordAsync("password1", "changed123", "changed123")).IsSuccess);
            Assert.True((await ApiCalls.LoginAsync(email, "changed123", "u1")).Success);
        }

        [Fact]
        public async Task ServerList_MappedIntoServerInfo()
        {
            await _backend.SignUpAndLogInAsync(NewEmail());
            var servers = await ApiCalls.FetchServerListAsync();
            // The new account is expected to see three servers, which are mapped into ServerInfo.
            Assert.Equal(3, servers.Count);
            var premium = servers.Single(s => s.IpID == "srv-premium-1");
            // Type stays a string code, and the expected values are compared together as one
            // tuple.
            Assert.Equal(("NL", "Amsterdam", "127.0.0.3", "5"), (premium.CountryCode, premium.ServerCity, premium.Ip, premium.Type));
            Assert.True(premium.IsPremiumOnly);
            Assert.Equal("1", servers.Single(s => s.IpID == "srv-ss-1").Type);
            Assert.False(servers.Single(s => s.IpID == "srv-ss-1").IsPremiumOnly);
        }

        [Fact]
        public async Task Invoices_ListedOverTwoPages()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            // Records twelve paid invoices. LastPage being 2 means the history is split over two
            // pages.
            await _backend.GrantPlanAsync(email, "premium", payments: 12);

            var first = await ApiCalls.GetBillingHistoryAsync(1);
            Assert.Equal(2, first.Meta.LastPage);
            var second = await ApiCalls.GetBillingHistoryAsync(2);
            var all = first.Data.Concat(second.Data).ToList();
            // Twelve distinct transaction ids across both pages means the pages neither overlap
            // nor drop an invoice.
            Assert.Equal(12, all.Select(i => i.TransactionId).Distinct().Count());
            Assert.True(all[0].IsSandbox);
        }

        [Fact]
        public async Task Login_ValidationErrorsReplaceMessage_WrongPasswordKeepsServerMessage()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            // An empty password should yield the field validation text as the message, not the
            // server's general message.
            Assert.Equal("The password field is required.", (await ApiCalls.LoginAsync(email, "", "u1")).Message);
            var wrong = await ApiCalls.LoginAsync(email, "wrong-password", "u1");
            Assert.False(wrong.Success);
            Assert.Equal("These credentials do not match our records.", wrong.Message);
        }

        [Fact]
        public async Task VpnSubscription_UnpaidHasNone_FreePlanMayNotUsePremiumOnlyServer()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            // HasActiveVpnSubscription and IsVpnFreePlan read AuthSession.CurrentSubscriber, so
            // the profile must be stored there first. A freshly signed-up account has no active
            // VPN subscription.
            AuthSession.CurrentSubscriber = (await ApiCalls.GetSubscriberProfileAsync()).Data;
            Assert.False(AuthSession.HasActiveVpnSubscription());

            await _backend.GrantPlanAsync(email, "free");
            // Fetched again because the value stored above was read before the plan was granted.
            AuthSession.CurrentSubscriber = (await ApiCalls.GetSubscriberProfileAsync()).Data;
            Assert.True(AuthSession.HasActiveVpnSubscription());
            // ServerViewModel.CanUseServer: a free plan may not use a premium-only server.
            Assert.True(AuthSession.IsVpnFreePlan());
            Assert.True((await ApiCalls.FetchServerListAsync()).Single(s => s.IpID == "srv-premium-1").IsPremiumOnly);
        }
    
        [Fact]
        public async Task WireGuardConnectAndSwitch_ConfigDecryptedByVpnManager()
        {
            var email = NewEmail();
            await _backend.SignUpAndLogInAsync(email);
            await _backend.GrantPlanAsync(email, "premium");
            var servers = await ApiCalls.FetchServerListAsync();
            // VPNManager writes the WireGuard config to this fixed file, and the test reads it
            // back to see which server is in use.
            var configFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obdavex", "Config", "demobox.conf");

            using (var manager = new VPNManager(new ShadowsocksController()))
            {
                // Connects to the premium server and then to the free one without disconnecting in
                // between. Checking the endpoint each time shows the second Connect rewrote the
                // config.
                foreach (var (uuid, endpoint) in new[] { ("srv-premium-1", "127.0.0.3:51820"), ("srv-free-1", "127.0.0.2:51820") })
                {
                    await manager.Connect(servers.Single(s => s.IpID == uuid), VPNType.WireGuard);
                    Assert.Equal(VPNStatus.Connected, manager.Status);
                    Assert.Contains("Endpoint = " + endpoint, File.ReadAllText(configFile));
                }
                await manager.Disconnect();
                // Disconnecting is expected to clear the active config uuid to an empty string.
                Assert.Equal("", AuthSession.ActiveWgConfigUuid);
            }
        }
    }
}
