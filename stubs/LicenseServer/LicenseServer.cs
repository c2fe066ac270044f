// Stand-in for the licence server behind AuthManager.BackendUrl, which can't be had here.
// It answers the form posts that AuthManager sends: SMS codes made at random, login with the
// code sent to that phone, device IDs per hardware ID. It refuses every licence, answers every
// order unpaid and holds no signing key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GreenScreen.Auth.Stubs
{
    public class LicenseServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Random random = new Random();
        private readonly Dictionary<string, string> smsCodes = new Dictionary<string, string>();  // phone → code
        private readonly Dictionary<string, string> deviceIds = new Dictionary<string, string>(); // hardware_id → device ID
        private long deviceCount;

        public LicenseServer(string url)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        }

        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            new LicenseServer(url).Start();
            Console.WriteLine("licence server stand-in listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { return; }
                    try { Answer(ctx); }
                    catch (Exception ex) { Console.Error.WriteLine(ex); ctx.Response.Abort(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            object reply;
            lock (this)
                reply = Reply(ctx.Request.Url.AbsolutePath, form);
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            ctx.Response.StatusCode = reply == null ? 404 : 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private object Reply(string path, System.Collections.Specialized.NameValueCollection form)
        {
            string phone = form["phone"];
            switch (path)
            {
                case "/api/sms/send":
                    if (string.IsNullOrEmpty(phone))
                        return new { success = false, msg = "手机号为空" };
                    string code = random.Next(0, 1000000).ToString("D6");
                    smsCodes[phone] = code;
                    return new { success = true, code };
                case "/api/login":
                    string sent;
                    if (string.IsNullOrEmpty(phone) || !smsCodes.TryGetValue(phone, out sent) || sent != form["code"])
                        return new { success = false, msg = "验证码错误" };
                    return new { success = true };
                case "/api/auth/query":
                    return new { status = "unauthorized" };
                case "/api/order/query":
                    return new { status = "unpaid" };
                case "/api/device/assign":
                    string hardwareId = form["hardware_id"] ?? "";
                    string asked = form["device_id"];
                    if (deviceIds.Any(p => p.Value == asked && p.Key != hardwareId))
                        return new { success = false, id_conflict = true };
                    string id;
                    if (!deviceIds.TryGetValue(hardwareId, out id))
                        deviceIds[hardwareId] = id = DateTime.Now.ToString("yyMMdd") + (++deviceCount).ToString("D10");
                    return new { success = true, device_id = id };
                default:
                    return null;
            }
        }
    }
}
