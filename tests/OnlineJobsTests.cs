using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GreenScreen.Auth;
using GreenScreen.Auth.Stubs;
using Xunit;

namespace GreenScreen.Auth.Tests
{
    /// <summary>The licence server stand-in, started in this process on a port of its own.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Url = "http://127.0.0.1:" + FreePort();
        private readonly LicenseServer server;

        public StandIn()
        {
            server = new LicenseServer(Url);
            server.Start();
        }

        public void Dispose() => server.Stop();

        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. The probe is stopped again so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    public class OnlineJobsTests : ClearedState, IClassFixture<StandIn>
    {
        private const string Phone = "13800000002";
        private readonly StandIn standIn;

        public OnlineJobsTests(StandIn standIn)
        {
            this.standIn = standIn;
            // The base constructor has already pointed BackendUrl at an unreachable address, so
            // this replaces it for every test in the class.
            AuthManager.BackendUrl = standIn.Url;
        }

        [Fact]
        public async Task SmsCodeThenLogin_RegistersPhoneUnlicensed()
        {
            var sent = await AuthManager.SendSmsCode(Phone);
            Assert.Null(sent.Item1);
            Assert.Matches(@"^\d{6}$", sent.Item2);
            Assert.Null(await AuthManager.Login(Phone, sent.Item2));
            Assert.Equal(Phone, RegistryStore.Phone);
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
            Assert.True(AuthManager.NeedWatermark());
        }

        [Fact]
        public async Task WrongCode_ReturnsServerMessageAndSavesNothing()
        {
            await AuthManager.SendSmsCode(Phone);
            Assert.Equal("验证码错误", await AuthManager.Login(Phone, "x"));
            Assert.Null(RegistryStore.Phone);
            Assert.Equal(AuthStatus.Unregistered, AuthManager.Status);
        }

        [Fact]
        public async Task QueryAuthOnline_KeepsLocalStatus()
        {
            await AuthManager.Login("20260909121");
            await AuthManager.QueryAuthOnline();
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
            Assert.Null(RegistryStore.LicenseKey);
        }

        [Fact]
        public async Task PollOrderUntilPaid_GivesUpWhenTimeIsUp()
        {
            // Every order stays unpaid, so polling gives up, returns false and writes no key.
            Assert.False(await AuthManager.PollOrderUntilPaid(1));
            Assert.Null(RegistryStore.LicenseKey);
        }

        [Fact]
        public async Task AssignDeviceIdOnline_SavesServerIdAndReportsConflict()
        {
            Assert.Null(await AuthManager.AssignDeviceIdOnline());
            Assert.Matches(@"^\d{16}$", AuthManager.DeviceId);
            Assert.NotEqual(DateTime.Now.ToString("yyMMdd") + "0000000000", AuthManager.DeviceId);

            // an ID the server gave to another machine
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "hardware_id", "OTHER" }, { "device_id", "" } });
                var resp = await client.PostAsync(standIn.Url + "/api/device/assign", form);
                AuthManager.DeviceId = Regex.Match(await resp.Content.ReadAsStringAsync(), "\"device_id\":\"(\\d+)\"").Groups[1].Value;
            }
            Assert.StartsWith("设备ID已被其他设备使用", await AuthManager.AssignDeviceIdOnline());
        }

        [Fact]
        public async Task SendSmsCode_ReportsNetworkErrorWhenNothingListens()
        {
            // Nothing listens on port 1, so the request fails. SendSmsCode then returns a 网络异常
            // message and no code.
            AuthManager.BackendUrl = Unreachable;
            var sent = await AuthManager.SendSmsCode(Phone);
            Assert.StartsWith("网络异常: ", sent.Item1);
            Assert.Null(sent.Item2);
        }
    }
}
