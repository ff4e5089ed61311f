using System;
using System.Text;
using System.Threading.Tasks;
using Obdavex.Controller;
using Obdavex.Model;
using Xunit;

namespace Obdavex.Tests.Vpn
{
    /// <summary>A Shadowsocks server config reaching the controller through VPNManager.</summary>
    public class ShadowsocksConfigTests
    {
        [Fact]
        public async Task Base64Config_BecomesSavedSelectedServer_AndSurvivesReload()
        {
            var controller = new ShadowsocksController();
            var manager = new VPNManager(controller);
            var json = "{\"server_ip\":\"127.0.0.1\",\"server_port\":8388,\"password\":\"pw\",\"method\":\"aes-256-gcm\"}";

            await manager.LoadShadowsocksConfigAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('='), 0);

            foreach (var config in new[] { controller.GetCurrentConfiguration(), new ShadowsocksController().GetCurrentConfiguration() })
            {
                var server = config.configs[config.index];
                Assert.Equal(("127.0.0.1", 8388, "pw", "aes-256-gcm"), (server.server, server.server_port, server.password, server.method));
                Assert.True(config.enabled && config.global && config.portableMode);
            }
        }

        [Fact]
        public void CheckLocalPort_RefusesPortOutOfRange()
        {
            Assert.Throws<ArgumentException>(() => Configuration.CheckLocalPort(0));
            Assert.Throws<ArgumentException>(() => Configuration.CheckLocalPort(65536));
        }
    }
}
