/*
 * Keeps the program's licence state in static properties and rebuilds it from the values
 * RegistryStore holds. Init reads the hardware fingerprint and the backend address, then
 * EvaluateLocal runs a chain of checks (registration, stored key, signature, hardware, phone,
 * expiry) to set Status and License. If that does not reach Authorized, Init tries a preset key
 * from config.ini and evaluates again. Login, SaveLicense, the online query and order polling
 * write to the registry, rerun EvaluateLocal where they need to, and raise StatusChanged so
 * listeners can refresh. Network calls post form fields to BackendUrl and read back a JSON
 * dictionary with a success or status field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GreenScreen.Auth
{
    /// <summary>
    /// Set by EvaluateLocal, Login and SetStatus; NeedWatermark returns false only for Authorized,
    /// and even then only while a test plan has not passed its expiry time.
    /// </summary>
    public enum AuthStatus
    {
        Unregistered,   // 未注册
        Unauthorized,   // 未授权
        Authorized,     // 已授权
        Expired,        // 已过期
        Blacklisted     // 黑名单
    }

    public static class AuthManager
    {
        /// <summary>
        /// Stays at this value until Init runs EvaluateLocal.
        /// </summary>
        public static AuthStatus Status { get; private set; } = AuthStatus.Unregistered;
        public static LicenseInfo License { get; private set; }
        /// <summary>
        /// Assigned only in Init; before Init runs it is null and every hardware match fails.
        /// </summary>
        public static string HardwareId { get; private set; }

        // 后台默认入口
        public static string BackendUrl { get; set; } = "http://license-server.example";

        // -------- 本地直通账户（离线登录） --------
        private static readonly string[] LocalDirectAccounts = new[] {
            "20260909121", "20260909122", "20260909123", "20260909124",
            // 测试账号：登录后获得对应时长的测试授权
            "19881010000",  // 长期：1576800000秒
            "19881010001",  // 1天：86400秒
            "19881010002",  // 5分钟：300秒
            "19881010003"
        };
        /// <summary>是否为本地直通账号（免联网登录）</summary>
        public static bool IsLocalDirectAccount(string phone)
        {
            // A null or empty phone is never a local account; otherwise the trimmed phone must
            // equal an entry exactly, so surrounding spaces still match.
            if (string.IsNullOrEmpty(phone)) return false;
            foreach (var a in LocalDirectAccounts)
                if (a.Equals(phone.Trim(), StringComparison.Ordinal)) return true;
            return false;
        }
        /// <summary>测试账号授权到期Unix时间戳；非测试账号返回0</summary>
        private static long GetTestLicenseExpire(string phone)
        {
            // Expiry counts from the moment of the call, so every login restarts the test period;
            // for example, the one-day account logging in at time t gets t+86400. Any listed phone
            // not in this switch gets 0, which Login treats as no test licence.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (phone)
            {
                case "19881010000": return now + 1576800000L; // 长期测试档
                case "19881010001": return now + 86400;        // 1天账号：1天
                case "19881010002": return now + 300;          // 5分钟账号：5分钟
                default: return 0;
            }
        }
        /// <summary>
        /// Reads and writes the registry on every access; nothing is cached here.
        /// </summary>
        public static string DeviceId
        {
            get => RegistryStore.DeviceId;
            set => RegistryStore.DeviceId = value;
        }

        public static event EventHandler StatusChanged;

        /// <summary>
        /// HardwareId must be set first, because EvaluateLocal and ApplyPreLicense both compare
        /// keys against it.
        /// </summary>
        public static void Init()
        {
            HardwareId = HardwareIdTool.Get();

            // 优先读 config.ini 中的 ServerUrl（exe同目录）
            string configServerUrl = ReadServerUrlFromConfig();
            // A ServerUrl in config.ini wins over the URL saved in the registry; if neither
            // exists, the default address stays.
            if (!string.IsNullOrEmpty(configServerUrl))
                BackendUrl = configServerUrl;
            else
            {
                string savedUrl = RegistryStore.BackendUrl;
                if (!string.IsNullOrEmpty(savedUrl))
                    BackendUrl = savedUrl;
            }

            if (!RegistryStore.IsRegistered())
            {
                Status = AuthStatus.Unregistered;
            }

            EvaluateLocal();
            // 未授权时，尝试从config.ini应用预置授权密钥（绑定本机ID）
            if (Status != AuthStatus.Authorized) { ApplyPreLicense(); EvaluateLocal(); }
        }

        /// <summary>从config.ini读取预置授权密钥与本机ID，若本机ID匹配则自动应用授权</summary>
        private static void ApplyPreLicense()
        {
            // Any exception is logged as a warning and leaves the registry as it was.
            try
            {
                string iniPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                if (!System.IO.File.Exists(iniPath)) return;
                string preKey = null, preHid = null, prePhone = null;
                foreach (var l in System.IO.File.ReadAllLines(iniPath))
                {
                    // Lines starting with ';' are comments, and a line with no '=' or with '='
                    // first is skipped; a repeated key overwrites its earlier value.
                    if (string.IsNullOrWhiteSpace(l) || l.StartsWith(";")) continue;
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    var k = l.Substring(0, eq).Trim();
                    var v = l.Substring(eq + 1).Trim();
                    if (k == "PreLicensePhone") prePhone = v;
                    else if (k == "PreLicenseHardwareId") preHid = v;
                    else if (k == "PreLicenseKey") preKey = v;
                }
                // Both the key and the hardware ID are required; the phone is optional.
                if (string.IsNullOrEmpty(preKey) || string.IsNullOrEmpty(preHid)) return;
                // The ini's hardware ID must match this machine before the signature is checked;
                // MatchHardware then checks the ID inside the signed payload as well.
                if (!preHid.Equals(HardwareId, StringComparison.OrdinalIgnoreCase)) return;
                LicenseInfo info; string err;
                if (!LicenseVerifier.Verify(preKey, out info, out err)) return;
                if (!LicenseVerifier.MatchHardware(info, HardwareId)) return;
                // A phone mismatch rejects the key only when both the ini phone and the licence
                // phone are present.
                if (!string.IsNullOrEmpty(prePhone) && !string.IsNullOrEmpty(info.phone) && !prePhone.Equals(info.phone, StringComparison.Ordinal)) return;
                // Storing the phone and hardware ID makes IsRegistered true, so the EvaluateLocal
                // that follows in Init can reach Authorized. A null licence phone deletes the
                // stored phone through Set.
                RegistryStore.Phone = info.phone;
                RegistryStore.LicenseKey = preKey;
                RegistryStore.HardwareId = HardwareId;
                Logger.Info("预置授权已应用（本机ID匹配，手机号: " + info.phone + "）");
            }
            catch (Exception ex)
            {
                Logger.Warn("预置授权应用失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first non-empty ServerUrl value; a missing file, a read error or an absent
        /// key all give null.
        /// </summary>
        private static string ReadServerUrlFromConfig()
        {
            try
            {
                string iniPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "config.ini");
                if (!File.Exists(iniPath))
                    return null;
                foreach (var line in File.ReadAllLines(iniPath))
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";"))
                        continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();
                    if (key == "ServerUrl" && !string.IsNullOrEmpty(val))
                        return val;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the result. Only an expired
        /// but otherwise valid key keeps License set, so its plan and dates can still be shown.
        /// </summary>
        private static void EvaluateLocal()
        {
            if (!RegistryStore.IsRegistered())
            {
                Status = AuthStatus.Unregistered;
                License = null;
                return;
            }

            // The value is decrypted through DPAPI in RegistryStore; a value that cannot be
            // decrypted reads as null and ends up here.
            string key = RegistryStore.LicenseKey;
            if (string.IsNullOrEmpty(key))
            {
                Status = AuthStatus.Unauthorized;
                License = null;
                return;
            }

            LicenseInfo info;
            string err;
            if (!LicenseVerifier.Verify(key, out info, out err))
            {
                Status = AuthStatus.Unauthorized;
                License = null;
                return;
            }

            // 硬件ID校验
            if (!LicenseVerifier.MatchHardware(info, HardwareId))
            {
                Status = AuthStatus.Unauthorized;
                License = null;
                return;
            }

            // 授权密钥中的手机号必须与当前注册手机号一致
            string regPhone = RegistryStore.Phone;
            // Skipped when either phone is missing, so a key that carries no phone passes for any
            // registered phone.
            if (!string.IsNullOrEmpty(regPhone) && !string.IsNullOrEmpty(info.phone) && !info.phone.Equals(regPhone, StringComparison.Ordinal))
            {
                Logger.Warn($"授权密钥手机号({info.phone})与当前登录手机号({regPhone})不匹配，判定为未授权");
                Status = AuthStatus.Unauthorized;
                License = null;
                return;
            }

            // 过期校验
            if (LicenseVerifier.IsExpired(info))
            {
                // License is kept so GetPlanDisplay and GetRemainingDisplay still have data.
                Status = AuthStatus.Expired;
                License = info;
                return;
            }

            Status = AuthStatus.Authorized;
            License = info;
        }

        /// <summary>
        /// Test licences are checked against the clock here because Login sets Authorized directly
        /// and nothing re-evaluates them; the five-minute account shows no watermark for 300
        /// seconds, then true again while Status still reads Authorized.
        /// </summary>
        public static bool NeedWatermark()
        {
            // 测试授权到期后恢复水印
            if (Status == AuthStatus.Authorized && License != null && License.plan == "test")
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (now > License.expire_ts) return true; // 到期恢复水印
            }
            if (Status == AuthStatus.Authorized) return false;
            return true; // 未注册/未授权/已过期/黑名单 → 水印
        }

        /// <summary>
        /// Fewer than four characters, or none, gives "0000"; otherwise the last four, so
        /// "12345678" gives "5678".
        /// </summary>
        public static string GetPhoneTail()
        {
            string p = RegistryStore.Phone;
            if (string.IsNullOrEmpty(p) || p.Length < 4)
                return "0000";
            return p.Substring(p.Length - 4);
        }

        /// <summary>
        /// The text depends on Status alone, so a test licence past its expiry still reads as
        /// authorized here.
        /// </summary>
        public static string GetStatusText()
        {
            switch (Status)
            {
                case AuthStatus.Unregistered: return "未注册";
                case AuthStatus.Unauthorized: return "体验模式（NDI带水印）";
                case AuthStatus.Authorized: return $"已授权（到期 {LicenseVerifier.GetExpireDisplay(License)}）";
                case AuthStatus.Blacklisted: return "设备已限制授权";
                case AuthStatus.Expired: return "授权已过期";
                default: return "未知";
            }
        }

        /// <summary>套餐名称</summary>
        public static string GetPlanDisplay()
        {
            // Any unrecognised plan code is shown as the raw code.
            if (License == null || string.IsNullOrEmpty(License.plan))
                return "未知套餐";
            switch (License.plan)
            {
                case "trial_1d": return "1天体验包";
                case "trial_3d": return "3天体验包";
                case "7d": return "7天短期授权";
                case "month": return "月授权";
                case "year": return "年授权";
                case "permanent": return "永久授权";
                case "test": return "测试授权";
                default: return License.plan;
            }
        }

        /// <summary>剩余天数或小时显示</summary>
        public static string GetRemainingDisplay()
        {
            // Integer division rounds down: 3599 seconds shows 59 minutes, 7200 shows 2 hours, and
            // 172799 shows 1 day. Anything under 60 seconds shows 0 minutes.
            if (License == null) return "";
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long exp = License.expire_ts;
                long diff = exp - now;
                if (diff <= 0) return "已过期";
                if (diff < 3600)
                {
                    long minutes = diff / 60;
                    return $"剩余{minutes}分钟";
                }
                if (diff < 86400) // 24小时以内
                {
                    long hours = diff / 3600;
                    return $"剩余{hours}小时";
                }
                long days = diff / 86400;
                return $"剩余{days}天";
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Sets the status without checking any key. A null info leaves the previous License in
        /// place, so a blacklisted state can still carry the old licence.
        /// </summary>
        public static void SetStatus(AuthStatus s, LicenseInfo info = null)
        {
            Status = s;
            if (info != null) License = info;
            StatusChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>保存授权密钥并重新评估</summary>
        public static void SaveLicense(string key)
        {
            // A null or empty key deletes the stored value (see SetEncrypted), after which a
            // registered user evaluates to Unauthorized.
            RegistryStore.LicenseKey = key;
            EvaluateLocal();
            StatusChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>重新评估并通知状态变化（如托盘菜单更新）</summary>
        public static void RefreshStatus()
        {
            EvaluateLocal();
            StatusChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Removes the phone, hardware ID and key from the registry; the device ID and backend URL
        /// stay.
        /// </summary>
        public static void ClearAll()
        {
            RegistryStore.ClearAuth();
            License = null;
            Status = AuthStatus.Unregistered;
            StatusChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>退出登录：清除登录凭证(手机号/硬件ID)，保留授权密钥(密钥是设备授权记录，重登后可直接用,无需重新付款)。</summary>
        public static void Logout()
        {
            // Because the key stays, logging in again with the same phone on this machine lets
            // EvaluateLocal accept the key without a new purchase.
            RegistryStore.ClearLogin();
            License = null;
            Status = AuthStatus.Unregistered;
            StatusChanged?.Invoke(null, EventArgs.Empty);
            Logger.Info("用户退出登录，授权密钥已保留");
        }

        /// <summary>发送短信验证码</summary>
        public static async Task<Tuple<string, string>> SendSmsCode(string phone)
        {
            try
            {
                // Each call uses a new client with an 8-second timeout. On success the first item
                // is null and the second holds the code field if the server sent one. On failure
                // the first item holds the server msg or a default text.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(8);
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("phone", phone)
                    });
                    var resp = await client.PostAsync(BackendUrl + "/api/sms/send", content);
                    string json = await resp.Content.ReadAsStringAsync();
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(json);
                    // If success is not a JSON boolean, the cast throws and the catch below
                    // reports it as a network error.
                    if (d != null && d.ContainsKey("success") && (bool)d["success"])
                    {
                        string code = d.ContainsKey("code") ? d["code"]?.ToString() : null;
                        return Tuple.Create<string, string>(null, code);
                    }
                    return Tuple.Create(d != null && d.ContainsKey("msg") ? d["msg"].ToString() : "发送失败", (string)null);
                }
            }
            catch (Exception ex)
            {
                return Tuple.Create("网络异常: " + ex.Message, (string)null);
            }
        }

        /// <summary>登录</summary>
        public static async Task<string> Login(string phone, string code = null)
        {
            // 本地直通账户：离线登录；测试账号同时获得测试授权
            if (IsLocalDirectAccount(phone))
            {
                // Local accounts never contact the server; storing the phone and hardware ID makes
                // IsRegistered true afterwards.
                RegistryStore.Phone = phone;
                RegistryStore.HardwareId = HardwareId;
                long testExpire = GetTestLicenseExpire(phone); // 测试账号授权到期Unix时间戳（0=非测试账号）
                if (testExpire > 0)
                {
                    License = new LicenseInfo
                    {
                        hardware_id = HardwareId,
                        phone = phone,
                        plan = "test", // 测试授权：到期后恢复水印
                        start_ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        expire_ts = testExpire,
                        nonce = "test"
                    };
                    // This licence exists only in memory and no key is written, so the next
                    // EvaluateLocal (RefreshStatus, SaveLicense, a restart) judges only whatever
                    // key is in the registry.
                    Status = AuthStatus.Authorized;
                }
                else
                {
                    License = null;
                    Status = AuthStatus.Unauthorized;
                }
                StatusChanged?.Invoke(null, EventArgs.Empty);
                Logger.Info("本地直通账号登录成功: " + phone + "（测试授权到期时间戳 " + testExpire + "）");
                return null;
            }
            // If the phone matches the stored one and a hardware ID is cached, login completes
            // locally with no network, and the code argument is ignored on this path.
            string savedPhone = RegistryStore.Phone;
            // 已注册状态：手机号匹配且硬件ID已缓存，直接本地登录（断网/联机都能用）
            if (!string.IsNullOrEmpty(savedPhone) && savedPhone.Equals(phone, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(RegistryStore.HardwareId))
            {
                Logger.Info("离线登录，手机号: " + phone);
                EvaluateLocal();
                StatusChanged?.Invoke(null, EventArgs.Empty);
                Logger.Info("离线登录成功，授权状态: " + Status.ToString());
                return null;
            }
            // 首次注册或登录：需要联网
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(8);

                    // The verification code is sent only when one is supplied.
                    var pairs = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("phone", phone),
                        new KeyValuePair<string, string>("hardware_id", HardwareId)
                    };
                    if (!string.IsNullOrEmpty(code))
                        pairs.Add(new KeyValuePair<string, string>("code", code));

                    var content = new FormUrlEncodedContent(pairs);

                    var resp = await client.PostAsync(BackendUrl + "/api/login", content);
                    string json = await resp.Content.ReadAsStringAsync();
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(json);
                    // A reply with no true success field returns the server's msg or a default; a
                    // body that is not JSON throws and is caught below.
                    if (d == null || !d.ContainsKey("success") || !(bool)d["success"])
                        return d != null && d.ContainsKey("msg") ? d["msg"].ToString() : "登录失败";

                    // 登录成功，保存手机号和硬件ID供离线使用
                    RegistryStore.Phone = phone;
                    RegistryStore.HardwareId = HardwareId;
                    // A successful reply stores only the login; the status still comes from
                    // whatever key is already in the registry.
                    EvaluateLocal();
                    StatusChanged?.Invoke(null, EventArgs.Empty);
                    Logger.Info("登录成功，手机号: " + phone + "，授权状态: " + Status.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("登录失败", ex);
                // Login returns null on success and an error message otherwise.
                return "网络异常: " + ex.Message + "（首次注册需联网，已注册手机号可离线登录）";
            }
        }

        // ---------- 设备ID分配 ----------

        /// <summary>
        /// 优先读注册表缓存；首次启动时生成本地设备ID（日期yyMMdd + 10个0）并保存。
        /// </summary>
        public static string EnsureLocalDeviceId()
        {
            // 优先读注册表缓存（正式ID或之前生成的本地ID）
            if (!string.IsNullOrEmpty(RegistryStore.DeviceId))
                return RegistryStore.DeviceId;
            // 首次启动：日期 + 10位0，写入注册表缓存
            string dateStr = DateTime.Now.ToString("yyMMdd");
            // Six local-date digits followed by ten zeros, 16 characters in all. It is created
            // only when no device ID is stored yet.
            string localId = dateStr + "0000000000";
            RegistryStore.DeviceId = localId;
            return localId;
        }

        /// <summary>
        /// 联网分配设备ID：成功 → 使用服务端ID并保存；离线 → 返回null，继续用本地ID。
        /// </summary>
        public static async Task<string> AssignDeviceIdOnline()
        {
            // 先确保本地有ID（离线fallback用）
            EnsureLocalDeviceId();
            // Any exception, including a timeout while offline, returns null just as success does,
            // and the local ID is kept.
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var data = new Dictionary<string, string> {
                        { "hardware_id", HardwareId },
                        { "phone", RegistryStore.Phone ?? "" },
                        { "device_id", RegistryStore.DeviceId } // 当前本地ID发服务端
                    };
                    var content = new FormUrlEncodedContent(data);
                    var resp = await client.PostAsync(BackendUrl + "/api/device/assign", content);
                    string json = await resp.Content.ReadAsStringAsync();
                    var ser = new JavaScriptSerializer();
                    var d = ser.Deserialize<Dictionary<string, object>>(json);
                    if (d != null && d.ContainsKey("success") && Convert.ToBoolean(d["success"]))
                    {
                        // The server's ID replaces the local one in the registry.
                        RegistryStore.DeviceId = (string)d["device_id"];
                        return null; // 服务端ID覆盖本地ID
                    }
                    if (d != null && d.ContainsKey("id_conflict") && Convert.ToBoolean(d["id_conflict"]))
                        return "设备ID已被其他设备使用，请前往官网 www.license-server.example 下载正版软件";
                    // The conflict message and the server msg are both returned as errors; the
                    // stored ID is left unchanged.
                    return d != null && d.ContainsKey("msg") ? (string)d["msg"] : "设备ID分配失败";
                }
            }
            catch
            {
                // 离线：返回null，软件继续用本地ID
                return null;
            }
        }

        /// <summary>
        /// 检查授权即将到期（24小时以内）的弹窗提示。
        /// 返回null表示无需提醒，返回字符串表示到期前的提示语。
        /// </summary>
        public static string GetExpireSoonWarning()
        {
            // Warns only for an authorized licence within 86400 seconds, that limit included. For
            // example, 5400 seconds left gives "1 hour", and 30 seconds gives 0 minutes, which is
            // raised to 1.
            if (Status != AuthStatus.Authorized || License == null) return null;
            try
            {
                long expireTs = License.expire_ts;
                // Unix seconds computed by hand from the UTC clock.
                long nowTs = (long)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalSeconds;
                long diff = expireTs - nowTs;
                // Reachable because a test licence keeps Authorized after its expiry time.
                if (diff <= 0) return "授权已过期，背景源输出将恢复水印，请及时续费。";
                if (diff <= 86400) // 24小时以内
                {
                    if (diff < 3600)
                    {
                        int mins = (int)(diff / 60);
                        if (mins <= 0) mins = 1;
                        return $"授权将在 {mins} 分钟后到期，到期后背景源输出将恢复水印，请及时续费。";
                    }
                    int hours = (int)(diff / 3600);
                    return $"授权将在 {hours} 小时后到期，到期后背景源输出将恢复水印，请及时续费。";
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 联网查询授权状态。
        /// 获取到手机号匹配的密钥 → 保存并更新状态；
        /// 黑名单 → 设为黑名单；
        /// 离线/未注册/其他 → 保持（不降级）。
        /// </summary>
        public static async System.Threading.Tasks.Task QueryAuthOnline()
        {
            // 未注册时不联网查
            if (Status == AuthStatus.Unregistered) return;
            // Only Unregistered skips the query; Unauthorized and Expired still ask, so a key from
            // the server can upgrade them.
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // 查询用手机号+硬件ID
                    var data = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "phone", RegistryStore.Phone },
                        { "hardware_id", HardwareId }
                    };
                    var content = new FormUrlEncodedContent(data);
                    var resp = await client.PostAsync(BackendUrl + "/api/auth/query", content);
                    // A non-success HTTP code, a reply without status, or any exception leaves the
                    // current state unchanged.
                    if (!resp.IsSuccessStatusCode) return;
                    string json = await resp.Content.ReadAsStringAsync();
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var d = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    if (d == null || !d.ContainsKey("status")) return;

                    // 联网查到密钥 → 保存并更新
                    string serverStatus = d["status"].ToString();
                    if (serverStatus == "authorized" && d.ContainsKey("license_key"))
                    {
                        string lk = d["license_key"]?.ToString();
                        if (!string.IsNullOrEmpty(lk))
                        {
                            // 验证手机号匹配（手机号不匹配时忽略）
                            LicenseInfo verifyInfo; string verifyErr;
                            // The returned key must verify and carry a phone equal to the
                            // registered one; a key with no phone is rejected here even though
                            // EvaluateLocal would accept it.
                            if (LicenseVerifier.Verify(lk, out verifyInfo, out verifyErr) && verifyInfo != null && !string.IsNullOrEmpty(verifyInfo.phone) && verifyInfo.phone.Equals(RegistryStore.Phone, StringComparison.Ordinal))
                            {
                                SaveLicense(lk); // SaveLicense 内部已调用 EvaluateLocal() 并更新 Status
                                return;
                            }
                            Logger.Warn("联网返回的授权密钥手机号与当前登录手机号不匹配，忽略不保存");
                        }
                        // 保留本地授权，不降级
                    }
                    else if (serverStatus == "blacklisted")
                    {
                        // This is set in memory only; the next EvaluateLocal recomputes Status
                        // from the stored key and replaces it.
                        SetStatus(AuthStatus.Blacklisted);
                        return;
                    }
                    else
                    {
                        // unauthorized 或 其他 → 不降级，保持本地授权状态
                        Logger.Info("联网查询返回未授权，保持本地授权状态: " + Status.ToString());
                    }
                }
            }
            catch { /* 离线不影响 */ }
        }

        // --------- 订单轮询 ---------

        /// <summary>轮询订单支付状态（每3秒，最大等待120秒）</summary>
        public static async System.Threading.Tasks.Task<bool> PollOrderUntilPaid(int maxSeconds = 120)
        {
            // The deadline uses the local clock and is checked only between rounds. A round can
            // take up to the 5-second timeout plus the 3-second delay, so the last round may run
            // past maxSeconds.
            var end = DateTime.Now.AddSeconds(maxSeconds);
            while (DateTime.Now < end)
            {
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(5);
                        var data = new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "phone", RegistryStore.Phone },
                            { "hardware_id", HardwareId }
                        };
                        var content = new FormUrlEncodedContent(data);
                        var resp = await client.PostAsync(BackendUrl + "/api/order/query", content);
                        if (resp.IsSuccessStatusCode)
                        {
                            string json = await resp.Content.ReadAsStringAsync();
                            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                            var d = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                            if (d != null && d.ContainsKey("status") && d["status"].ToString() == "paid" && d.ContainsKey("license_key"))
                            {
                                string lk = d["license_key"]?.ToString();
                                if (!string.IsNullOrEmpty(lk))
                                {
                                    // The key's phone is not compared here; SaveLicense's
                                    // EvaluateLocal applies its own hardware and phone checks
                                    // before the status changes.
                                    SaveLicense(lk);
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch { }
                // The delay also follows failures and non-paid replies, so requests are at least 3
                // seconds apart.
                await System.Threading.Tasks.Task.Delay(3000);
            }
            return false;
        }
    }
}
