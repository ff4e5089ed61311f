/*
 * Drives a ShadowsocksController through VPNManager and reads back the controller's saved
 * configuration. One test signs up a fresh user on the backend fixture, grants a plan, fetches the
 * server list and connects to one server. The other feeds in a Base64 JSON config and checks it in
 * both the same controller and a newly constructed one.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Obdavex.ApiManager;
using Obdavex.Controller;
using Obdavex.Tests.Api;
using Xunit;

namespace Obdavex.Tests.Vpn
{
    /// <summary>A Shadowsocks server config reaching the controller through VPNManager.</summary>
    /// <remarks>In the stand-in's collection: every test here writes the one saved controller configuration.</remarks>
    [Collection(BackendCollection.Name)]
    public class ShadowsocksConfigTests
    {
        private readonly BackendFixture _backend;
        public ShadowsocksConfigTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task ServerListConfig_ConnectsThroughVpnManager()
        {
            // A new random address on each run keeps sign-up from meeting an existing account.
            var email = $"{Guid.NewGuid():N}@example.test";
            await _backend.SignUpAndLogInAsync(email);
            await _backend.GrantPlanAsync(email, "free");
            var controller = new ShadowsocksController();

            using (var manager = new VPNManager(controller))
            {
                // Started as the program starts it, so the dispose below stops a running traffic thread.
                manager.Start();
                Assert.True(await manager.Connect((await ApiCalls.FetchServerListAsync()).Single(s => s.IpID == "srv-ss-1"), VPNType.Shadowsocks));
                Assert.Equal(VPNStatus.Connected, manager.Status);
            }
            // This is read after the manager is disposed, since the server written by Connect
            // stays in the controller's configuration.
            var server = controller.GetCurrentConfiguration().configs[0];
            Assert.Equal(("127.0.0.4", 8388, "aes-256-gcm"), (server.server, server.server_port, server.method));
        }

        [Fact]
        public async Task Base64Config_BecomesSavedSelectedServer_AndSurvivesReload()
        {
            var controller = new ShadowsocksController();
            var manager = new VPNManager(controller);
            var json = "{\"server_ip\":\"127.0.0.1\",\"server_port\":8388,\"password\":\"pw\",\"method\":\"aes-256-gcm\"}";

            // The padding is trimmed, so the loader has to accept unpadded Base64.
            await manager.LoadShadowsocksConfigAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('='), 0);

            // A fresh controller sees only what was saved, so it checks that the config outlived
            // the first controller.
            foreach (var config in new[] { controller.GetCurrentConfiguration(), new ShadowsocksController().GetCurrentConfiguration() })
            {
                var server = config.configs[config.index];
                Assert.Equal(("127.0.0.1", 8388, "pw", "aes-256-gcm"), (server.server, server.server_port, server.password, server.method));
                Assert.True(config.enabled && config.global && config.portableMode);
            }
        }
    }
}
