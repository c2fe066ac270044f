/*
 * Tests the AuthManager paths that work without a reachable server. Each class inherits
 * ClearedState, so every test starts from a cleared registry, no config.ini, a fresh Init and a
 * backend URL where nothing listens. The tests cover reading settings at start-up, offline login
 * for test and direct accounts, storing and checking licence keys, the local device ID, status
 * texts and logout. Keys from UnsignedKey are well formed but unsigned, so every path that
 * verifies them has to end up without a licence.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GreenScreen.Auth;
using Microsoft.Win32;
using Xunit;

namespace GreenScreen.Auth.Tests
{
    public class StartUpTests : ClearedState
    {
        [Fact]
        public void Init_ReadsHardwareIdSavedUrlAndSavedPhone()
        {
            // These values are written before calling Init again, to show that Init reads them.
            // With a saved phone whose hardware ID matches but no licence key, the status is
            // Unauthorized, not the Unregistered seen in the test below.
            RegistryStore.BackendUrl = "http://127.0.0.1:2";
            RegistryStore.Phone = "13800000001";
            RegistryStore.HardwareId = HardwareIdTool.Get();
            AuthManager.Init();
            // The hardware ID is exactly 16 uppercase hex characters.
            Assert.Matches("^[0-9A-F]{16}$", AuthManager.HardwareId);
            Assert.Equal("http://127.0.0.1:2", AuthManager.BackendUrl);
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
        }

        [Fact]
        public void Init_PrefersServerUrlFromConfigIni()
        {
            RegistryStore.BackendUrl = "http://127.0.0.1:2";
            // The file also holds a line without '=' and has spaces around '='. The expected value
            // shows that such lines are skipped, the key and value are trimmed, and config.ini
            // outranks the URL saved in the registry.
            File.WriteAllLines(ConfigPath, new[] { "; stand-in", "ServerUrl = http://127.0.0.1:3" });
            AuthManager.Init();
            Assert.Equal("http://127.0.0.1:3", AuthManager.BackendUrl);
        }

        [Fact]
        public void Init_IgnoresPreLicenseKeyThatDoesNotVerify()
        {
            // The pre-licence entries describe this very machine, yet the key fails verification.
            // So nothing may be imported: the status stays Unregistered and neither the phone nor
            // the key reaches the registry.
            File.WriteAllLines(ConfigPath, new[] {
                "PreLicensePhone=13800000001",
                "PreLicenseHardwareId=" + HardwareIdTool.Get(),
                "PreLicenseKey=" + UnsignedKey("13800000001") });
            AuthManager.Init();
            Assert.Equal(AuthStatus.Unregistered, AuthManager.Status);
            Assert.Null(RegistryStore.Phone);
            Assert.Null(RegistryStore.LicenseKey);
        }
    }

    public class LoginOfflineTests : ClearedState
    {
        [Fact]
        public async Task TestAccount_GetsTestLicenceOfItsLength()
        {
            // Login returns null on success. This test account gets a one-day licence: the 86390
            // to 86400 range allows up to ten seconds between login and the check below.
            Assert.Null(await AuthManager.Login("19881010001"));
            Assert.Equal(AuthStatus.Authorized, AuthManager.Status);
            Assert.Equal("测试授权", AuthManager.GetPlanDisplay());
            long left = AuthManager.License.expire_ts - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(left, 86390, 86400);
            Assert.False(AuthManager.NeedWatermark());
            Assert.Equal("19881010001", RegistryStore.Phone);
        }

        [Fact]
        public async Task PlainDirectAccount_StaysUnlicensed()
        {
            // Surrounding spaces are ignored when spotting a direct account, while an ordinary
            // mobile number is not one. Login below still succeeds offline but gives no licence,
            // so the watermark stays on.
            Assert.True(AuthManager.IsLocalDirectAccount(" 20260909121 "));
            Assert.False(AuthManager.IsLocalDirectAccount("13800000001"));
            Assert.Null(await AuthManager.Login("20260909121"));
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
            Assert.Null(AuthManager.License);
            Assert.True(AuthManager.NeedWatermark());
        }

        [Fact]
        public async Task SavedPhone_LogsInAgainWithoutServer()
        {
            // A saved phone with this machine's hardware ID lets Login succeed with a null code,
            // even though the backend is unreachable.
            RegistryStore.Phone = "13800000001";
            RegistryStore.HardwareId = HardwareIdTool.Get();
            Assert.Null(await AuthManager.Login("13800000001", null));
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
        }
    }

    public class LicenceKeyTests : ClearedState
    {
        [Fact]
        public async Task SaveLicense_StoresKeyEncryptedAndRejectsUnsignedKey()
        {
            string key = await LogInAndSaveUnsignedKey();
            // RegistryStore gives the key back unchanged, but the raw license_key value differs
            // from it, so the key is not stored as plain text. Saving an unsigned key still grants
            // no licence.
            Assert.Equal(key, RegistryStore.LicenseKey);
            using (var stored = Registry.CurrentUser.OpenSubKey(@"Software\绿膜软件"))
                Assert.NotEqual(key, stored.GetValue("license_key"));
            Assert.Equal(AuthStatus.Unauthorized, AuthManager.Status);
            Assert.Null(AuthManager.License);
        }

        [Fact]
        public void Verify_ReportsEmptyFormatAndSignatureErrors()
        {
            LicenseInfo info;
            string error;
            // The three checks fail in this order: empty key, malformed key, bad signature. A
            // failure leaves info null.
            Assert.False(LicenseVerifier.Verify("", out info, out error));
            Assert.Equal("密钥为空", error);
            Assert.False(LicenseVerifier.Verify("abc", out info, out error));
            Assert.Equal("密钥格式错误", error);
            Assert.False(LicenseVerifier.Verify(UnsignedKey("13800000001"), out info, out error));
            Assert.Equal("签名校验失败", error);
            Assert.Null(info);
        }

        [Fact]
        public void MatchHardwareAndIsExpired_FollowTheLicence()
        {
            var info = new LicenseInfo { hardware_id = "ab12", expire_ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1 };
            // Hardware IDs are compared without regard to case, and two empty IDs do not count as
            // a match. An expiry one second in the past counts as expired, and so does a null
            // licence.
            Assert.True(LicenseVerifier.MatchHardware(info, "AB12"));
            Assert.False(LicenseVerifier.MatchHardware(info, "AB13"));
            Assert.False(LicenseVerifier.MatchHardware(new LicenseInfo(), ""));
            Assert.True(LicenseVerifier.IsExpired(info));
            Assert.True(LicenseVerifier.IsExpired(null));
        }
    }

    public class DeviceIdTests : ClearedState
    {
        [Fact]
        public void EnsureLocalDeviceId_SavesDateAndTenZerosOnce()
        {
            // With no saved ID, the local ID is the date as yyMMdd plus ten zeros, 16 digits in
            // all. An ID that already exists is returned as it is, not replaced.
            string id = AuthManager.EnsureLocalDeviceId();
            Assert.Equal(DateTime.Now.ToString("yyMMdd") + "0000000000", id);
            Assert.Equal(id, AuthManager.DeviceId);
            AuthManager.DeviceId = "2601010000000007";
            Assert.Equal("2601010000000007", AuthManager.EnsureLocalDeviceId());
        }
    }

    public class StatusDisplayTests : ClearedState
    {
        [Fact]
        public void SetStatus_ChangesTextAndWatermarkAndTellsListeners()
        {
            int told = 0;
            EventHandler handler = (s, e) => told++;
            // The handler is removed in finally so the static event does not keep calling it in
            // later tests. It must fire exactly once for one SetStatus call.
            AuthManager.StatusChanged += handler;
            try { AuthManager.SetStatus(AuthStatus.Blacklisted); }
            finally { AuthManager.StatusChanged -= handler; }
            Assert.Equal(1, told);
            Assert.Equal("设备已限制授权", AuthManager.GetStatusText());
            Assert.True(AuthManager.NeedWatermark());
            // Nobody logged in during this test, so the phone tail falls back to 0000.
            Assert.Equal("0000", AuthManager.GetPhoneTail());
        }

        [Fact]
        public async Task ShortTestAccount_ShowsMinutesLeftAndWarns()
        {
            // This test account gets a licence only minutes long. Either 4 or 5 minutes is
            // accepted, since time passes between login and the check. The tail is the last four
            // digits of the phone.
            await AuthManager.Login("19881010002");
            Assert.Matches("^剩余[45]分钟$", AuthManager.GetRemainingDisplay());
            Assert.Matches("^授权将在 [45] 分钟后到期", AuthManager.GetExpireSoonWarning());
            Assert.StartsWith("已授权（到期 ", AuthManager.GetStatusText());
            Assert.Equal("0002", AuthManager.GetPhoneTail());
        }

        [Fact]
        public void EndedTestLicence_BringsWatermarkBack()
        {
            long past = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
            // The licence is passed straight to SetStatus. Its test plan ended 10 seconds ago, so
            // the watermark comes back even though the status still says Authorized.
            AuthManager.SetStatus(AuthStatus.Authorized, new LicenseInfo { plan = "test", expire_ts = past });
            Assert.True(AuthManager.NeedWatermark());
            Assert.Equal("已过期", AuthManager.GetRemainingDisplay());
            Assert.StartsWith("授权已过期", AuthManager.GetExpireSoonWarning());
            // A permanent plan shows 永久 even though its expire_ts is left at 0.
            Assert.Equal("永久", LicenseVerifier.GetExpireDisplay(new LicenseInfo { plan = "permanent" }));
        }
    }

    public class LogoutTests : ClearedState
    {
        [Fact]
        public async Task Logout_KeepsKey_ClearAll_DropsIt()
        {
            string key = await LogInAndSaveUnsignedKey();
            // Logout removes the phone and hardware ID but keeps the licence key. Without a phone,
            // RefreshStatus gives Unregistered, and only ClearAll drops the key.
            AuthManager.Logout();
            Assert.Null(RegistryStore.Phone);
            Assert.Null(RegistryStore.HardwareId);
            Assert.Equal(key, RegistryStore.LicenseKey);
            AuthManager.RefreshStatus();
            Assert.Equal(AuthStatus.Unregistered, AuthManager.Status);
            AuthManager.ClearAll();
            Assert.Null(RegistryStore.LicenseKey);
        }
    }
}
