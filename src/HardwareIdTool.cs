/*
 * Builds a short machine fingerprint by reading the processor ID, board serial and BIOS serial
 * through WMI, joining them with '|' and hashing the result with SHA-256. Only the first 8 hash
 * bytes are kept, as 16 uppercase hex characters; AuthManager.Init stores the result as the
 * HardwareId used for licence matching.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace GreenScreen.Auth
{
    public static class HardwareIdTool
    {
        public static string Get()
        {
            try
            {
                string cpu = GetWmiValue("Win32_Processor", "ProcessorId");
                string board = GetWmiValue("Win32_BaseBoard", "SerialNumber");
                string bios = GetWmiValue("Win32_BIOS", "SerialNumber");
                string combined = cpu + "|" + board + "|" + bios;
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    var sb = new StringBuilder();
                    // Each byte becomes two uppercase hex digits, so 8 bytes give 16 characters;
                    // for example, 0x0A gives "0A".
                    for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("X2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // A fixed fallback returned on any failure, so every machine where hashing fails
                // gets the same value.
                return "UNKNOWN00000000";
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the matching instances, or "" if there is none
        /// or WMI fails. A missing part still takes part in the hash, for example "cpu||".
        /// </summary>
        private static string GetWmiValue(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v != null)
                        {
                            string str = v.ToString().Trim();
                            if (!string.IsNullOrEmpty(str)) return str;
                        }
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
