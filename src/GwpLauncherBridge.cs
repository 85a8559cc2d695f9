/*
 * Starts the program a launch ticket names: rdp and gnr write the ticket's address and username
 * into one .rdp file in the per-user data folder and open it with the Remote Desktop client, gnr
 * adding the server's host as gateway, while esl hands server, address and user to the platform
 * client's command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GwpLogin
{
    // 按票据（/api/portal/ticket 的应答）的模式启动程序；票据字段 address、username
    internal static class GwpLauncherBridge
    {
        // 本程序每用户数据目录下的文件（目录不存在时创建）
        public static string DataFile(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GwpLogin");
            // Does nothing if the folder already exists, so callers can write to the returned path
            // at once.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // rdp：远程桌面客户端打开 .rdp 文件
        public static void LaunchRdp(Dictionary<string, object> ticket)
        {
            StartRdp(ticket, null);
        }

        // gnr：经平台服务器（远程桌面网关）连接的远程桌面
        public static void LaunchGnr(Dictionary<string, object> ticket, string serverBase)
        {
            StartRdp(ticket, new Uri(serverBase).Host);
        }

        // esl：平台原生客户端，进程起来即返回
        public static void LaunchEsl(Dictionary<string, object> ticket, string serverBase)
        {
            Process.Start("gwpclient.exe", "--server \"" + serverBase + "\" --address \"" + ticket["address"] + "\" --user \"" + ticket["username"] + "\"");
        }

        private static void StartRdp(Dictionary<string, object> ticket, string gateway)
        {
            List<string> lines = new List<string> { "full address:s:" + ticket["address"], "username:s:" + ticket["username"] };
            if (gateway != null) { lines.Add("gatewayhostname:s:" + gateway); lines.Add("gatewayusagemethod:i:1"); }
            string rdp = DataFile("gwp.rdp");
            // Each launch overwrites the same gwp.rdp.
            File.WriteAllLines(rdp, lines.ToArray());
            Process.Start("mstsc.exe", "\"" + rdp + "\"");
        }
    }
}
