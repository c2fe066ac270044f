/*
 * A licence key is two Base64 parts separated by a dot: a signature, then a JSON payload. Verify
 * checks an RSA SHA-256 PKCS#1 signature over the raw payload bytes with the embedded public key
 * before deserializing the payload into LicenseInfo. IsExpired, MatchHardware and GetExpireDisplay
 * then read fields of that result, and AuthManager calls them in that order.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace GreenScreen.Auth
{
    /// <summary>
    /// Field names match the JSON keys in the payload; the timestamps are Unix seconds.
    /// </summary>
    public class LicenseInfo
    {
        public string hardware_id;
        public string phone;
        public string plan;
        public long start_ts;
        public long expire_ts;
        public string nonce;
    }

    public static class LicenseVerifier
    {
        /// <summary>
        /// Only the public half of the key pair, which can check signatures but cannot create them.
        /// </summary>
        private const string PublicKeyXml =
"<RSAKeyValue><Modulus>" +
"uVf7c6Jzra5o40LHpd6QILGtBnwOdtcSBFEBh3+8ZHJlV72yjpdWXakJC+H1IQcQoigA9jprxuQTUZJ9hL7BVSdue3sYFWsMMeOx+hqpUdeiUCn/+pQH/jL62Fr3T7sC7cpU1KfXtY7j2BZdCv1elJgUP9+7GvkZtg4bRwj9ZxxP6njQR7tuqqVxWZCHbnuuMLpEIxTpNMmK76e5OZTSN9WGJJ6sbncGHmG+t0T5ph4DA9GGV1fLQLYwZY6BKgKZ0h1yHnQ99AbuVhYrB4G+6Hi5oIAKd9LYc6JpIxGII4QKe7vN6eznu+PtEDYaEEU8C2jbJVBuHlWo+fQ6HcFqdQ==" +
"</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool Verify(string licenseKey, out LicenseInfo info, out string error)
        {
            info = null;
            error = null;
            try
            {
                if (string.IsNullOrEmpty(licenseKey))
                {
                    error = "密钥为空";
                    return false;
                }
                // Exactly one dot is allowed; "a.b.c" and keys with no dot are rejected.
                string[] parts = licenseKey.Split('.');
                if (parts.Length != 2)
                {
                    error = "密钥格式错误";
                    return false;
                }
                // Invalid Base64 throws, and the catch reports it as a verification error.
                byte[] sigBytes = Convert.FromBase64String(parts[0]);
                byte[] payloadBytes = Convert.FromBase64String(parts[1]);

                // RSA-2048签名校验
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // The signature covers the decoded payload bytes exactly, so changing any byte
                    // makes verification fail.
                    if (!rsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        error = "签名校验失败";
                        return false;
                    }
                }
                string json = Encoding.UTF8.GetString(payloadBytes);
                var ser = new JavaScriptSerializer();
                // JSON that parses but lacks fields gives default values, such as null strings and
                // an expire_ts of 0, which IsExpired treats as expired.
                info = ser.Deserialize<LicenseInfo>(json);
                if (info == null)
                {
                    error = "密钥内容解析失败";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "校验异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A licence stays valid through the second equal to expire_ts and counts as expired from
        /// the next second.
        /// </summary>
        public static bool IsExpired(LicenseInfo info)
        {
            if (info == null) return true;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now > info.expire_ts;
        }

        public static bool MatchHardware(LicenseInfo info, string hardwareId)
        {
            // The comparison ignores case; a payload without hardware_id never matches.
            return info != null && !string.IsNullOrEmpty(info.hardware_id)
                && info.hardware_id.Equals(hardwareId, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetExpireDisplay(LicenseInfo info)
        {
            if (info == null) return "无";
            // Permanent plans skip the date display.
            if (info.plan == "permanent" || info.plan == "beauty_permanent") return "永久";
            try
            {
                // 使用 UTC 时间转本地时间显示
                var dt = DateTimeOffset.FromUnixTimeSeconds(info.expire_ts);
                var local = dt.ToLocalTime();
                return local.ToString("yyyy-MM-dd HH:mm");
            }
            catch { return "未知"; }
        }
    }
}
