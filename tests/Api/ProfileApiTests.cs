/*
 * Exercises the device list, feedback, support ticket and account deletion calls of ApiCalls
 * against the shared server. Each test works on a new account logged in through the fixture, so
 * each call acts on that session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obdavex.ApiManager;
using Xunit;

namespace Obdavex.Tests.Api
{
    /// <summary>Devices, feedback, support ticket and delete account through ApiCalls against the stand-in.</summary>
    [Collection(BackendCollection.Name)]
    public class ProfileApiTests
    {
        private readonly BackendFixture _backend;
        public ProfileApiTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Devices_TwoLogins_ListedAndOneRemoved()
        {
            var email = $"{Guid.NewGuid():N}@example.test";
            await _backend.SignUpAndLogInAsync(email, udid: "udid-a");
            // A second log-in with another udid registers a second device. Its tokens are not
            // stored, so the session still belongs to the first log-in.
            await ApiCalls.LoginAsync(email, "password1", "udid-b", model: "laptop");

            var devices = (await ApiCalls.GetDevicesAsync()).Result.Data;
            // Devices are expected in log-in order.
            Assert.Equal(new[] { "udid-a", "udid-b" }, devices.Select(d => d.udid));
            Assert.Equal("laptop", devices[1].model);

            // Removes the first device by its numeric id sent as a string.
            Assert.True((await ApiCalls.RemoveDeviceAsync(devices[0].id.ToString(), email, "")).IsSuccess);
            Assert.Equal("udid-b", (await ApiCalls.GetDevicesAsync()).Result.Data.Single().udid);
        }

        [Fact]
        public async Task FeedbackAndSupportTicket_Accepted()
        {
            await _backend.SignUpAndLogInAsync($"{Guid.NewGuid():N}@example.test");
            Assert.True((await ApiCalls.SaveCustomerFeedbackAsync("", "", "Great", "Works well")).IsSuccess);
            var ticket = await ApiCalls.sendSupportTicketApi("", "", "Billing", "Invoice", "Where is my invoice?");
            // The ticket call returns the raw response, so its body is parsed as ApiError to read
            // the success flag.
            Assert.True(Newtonsoft.Json.JsonConvert.DeserializeObject<ApiError>(ticket.Content).Success);
        }

        [Fact]
        public async Task DeletedAccount_CannotLogIn()
        {
            var email = $"{Guid.NewGuid():N}@example.test";
            await _backend.SignUpAndLogInAsync(email);
            Assert.True((await ApiCalls.DeleteAccountAsync()).IsSuccess);
            // Uses the same password as before deletion, so a failure here comes from the account
            // being gone.
            Assert.False((await ApiCalls.LoginAsync(email, "password1", "udid-1")).Success);
        }
    }
}
