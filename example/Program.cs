/*
 * Shows how the host program starts up. It initialises the auth state and, if a phone is given as
 * the first argument, logs in with it. It then refreshes the licence and device ID from the server
 * and prints what a UI would show. Main is synchronous, so it blocks on each async call with
 * Result or Wait.
 */
using System;

namespace GreenScreen.Auth.Example
{
    /// <summary>示例：调用方（绿幕程序）启动、登录并显示授权状态。参数：手机号（可选）</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            AuthManager.Init();
            Console.WriteLine("硬件ID: " + AuthManager.HardwareId);
            Console.WriteLine("服务器: " + AuthManager.BackendUrl);

            if (args.Length > 0)
            {
                string phone = args[0], code = null;
                // Direct accounts skip the SMS step and log in with a null code. For other phones,
                // the code that comes back in Item2 is passed straight to Login, and Item1 holds
                // an error message when it is not null.
                if (!AuthManager.IsLocalDirectAccount(phone))
                {
                    var sent = AuthManager.SendSmsCode(phone).Result;
                    if (sent.Item1 != null) Console.WriteLine(sent.Item1);
                    code = sent.Item2;
                }
                string loginMsg = AuthManager.Login(phone, code).Result;
                if (loginMsg != null) Console.WriteLine(loginMsg);
            }

            AuthManager.QueryAuthOnline().Wait();
            string assignMsg = AuthManager.AssignDeviceIdOnline().Result;
            if (assignMsg != null) Console.WriteLine(assignMsg);

            Console.WriteLine("状态: " + AuthManager.GetStatusText());
            Console.WriteLine("套餐: " + AuthManager.GetPlanDisplay());
            Console.WriteLine("剩余: " + AuthManager.GetRemainingDisplay());
            Console.WriteLine("到期提醒: " + AuthManager.GetExpireSoonWarning());
            Console.WriteLine("水印: " + AuthManager.NeedWatermark());
            Console.WriteLine("设备ID: " + AuthManager.DeviceId);
            Console.WriteLine("手机尾号: " + AuthManager.GetPhoneTail());
        }
    }
}
