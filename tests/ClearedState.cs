using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using GreenScreen.Auth;
using Xunit;

// The tests share AuthManager's static state and the registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GreenScreen.Auth.Tests
{
    /// <summary>Starts each test from a cleared registry, no config.ini and a fresh Init.</summary>
    public abstract class ClearedState : IDisposable
    {
        protected const string Unreachable = "http://127.0.0.1:1";
        protected static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

        protected ClearedState()
        {
            AuthManager.ClearAll();
            RegistryStore.DeviceId = null;
            RegistryStore.BackendUrl = null;
            File.Delete(ConfigPath);
            AuthManager.Init();
            AuthManager.BackendUrl = Unreachable;
        }

        public void Dispose() => File.Delete(ConfigPath);

        /// <summary>A well-formed key for this machine whose signature is not the licence server's.</summary>
        protected static string UnsignedKey(string phone)
        {
            string payload = "{\"hardware_id\":\"" + HardwareIdTool.Get() + "\",\"phone\":\"" + phone
                + "\",\"plan\":\"year\",\"start_ts\":0,\"expire_ts\":4102444800,\"nonce\":\"n\"}";
            return Convert.ToBase64String(new byte[256]) + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>Logs a plain direct account in and saves an unsigned key of its phone.</summary>
        protected static async Task<string> LogInAndSaveUnsignedKey()
        {
            await AuthManager.Login("20260909121");
            string key = UnsignedKey("20260909121");
            AuthManager.SaveLicense(key);
            return key;
        }
    }
}
