/*
 * Stores authentication values as strings under one key in HKEY_CURRENT_USER. Plain values go
 * through Get and Set, which swallow errors; the licence key is also encrypted with DPAPI for the
 * current user and stored as Base64. IsRegistered treats the presence of both a phone and a
 * hardware ID as registration, and ClearAuth and ClearLogin differ only in whether license_key is
 * removed.
 */
using System;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace GreenScreen.Auth
{
    public static class RegistryStore
    {
        private const string KeyPath = @"Software\绿膜软件";

        public static string Phone
        {
            get => Get("phone");
            set => Set("phone", value);
        }

        public static string HardwareId
        {
            get => Get("hardware_id");
            set => Set("hardware_id", value);
        }

        /// <summary>
        /// Encrypted for the current Windows user, so a value copied to another account reads back
        /// as null.
        /// </summary>
        public static string LicenseKey
        {
            get => GetEncrypted("license_key");
            set => SetEncrypted("license_key", value);
        }

        public static string BackendUrl
        {
            get => Get("backend_url");
            set => Set("backend_url", value);
        }

        public static string DeviceId
        {
            get => Get("device_id");
            set => Set("device_id", value);
        }

        /// <summary>
        /// Checks only that both values exist; it does not compare the stored hardware ID with the
        /// current machine.
        /// </summary>
        public static bool IsRegistered()
        {
            return !string.IsNullOrEmpty(Phone) && !string.IsNullOrEmpty(HardwareId);
        }

        /// <summary>完全清除授权信息（退出）</summary>
        public static void ClearAuth()
        {
            try
            {
                // Opened writable; if the key does not exist, nothing is deleted, and a missing
                // value does not throw because of the false argument.
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("phone", false);
                        key.DeleteValue("hardware_id", false);
                        key.DeleteValue("license_key", false);
                    }
                }
            }
            catch { }
        }

        /// <summary>退出登录：仅清除登录凭证(手机号/硬件ID)，保留授权密钥(密钥是设备授权记录,重登后可直接用无需重新付款)</summary>
        public static void ClearLogin()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("phone", false);
                        key.DeleteValue("hardware_id", false);
                        // license_key 不删，保持授权记录
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing key, a missing value, a non-string value or an error all give null.
        /// </summary>
        private static string Get(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    if (key == null) return null;
                    return key.GetValue(name) as string;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key for writing; a null value deletes the entry, and
        /// write failures are silently ignored.
        /// </summary>
        private static void Set(string name, string value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    if (value == null) key.DeleteValue(name, false);
                    else key.SetValue(name, value);
                }
            }
            catch { }
        }

        private static string GetEncrypted(string name)
        {
            string enc = Get(name);
            if (string.IsNullOrEmpty(enc)) return null;
            try
            {
                byte[] data = Convert.FromBase64String(enc);
                // No extra entropy is used; only the same Windows user can unprotect the data, and
                // any failure returns null.
                byte[] raw = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch { return null; }
        }

        private static void SetEncrypted(string name, string value)
        {
            // An empty string also deletes the value, so "" cannot be stored and reads back as
            // null.
            if (string.IsNullOrEmpty(value)) { Set(name, null); return; }
            try
            {
                byte[] raw = Encoding.UTF8.GetBytes(value);
                byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                Set(name, Convert.ToBase64String(enc));
            }
            catch { }
        }
    }
}
