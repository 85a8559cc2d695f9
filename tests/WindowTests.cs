/*
 * Exercises the login window with no server answering. It checks which fields each mode shows, the
 * remembered company name, and the input checks that stop a login early. With server.txt deleted,
 * it also checks that an account login to the built-in servers leaves the machine only inside a
 * TLS tunnel.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static GwpLogin.Tests.Harness;

namespace GwpLogin.Tests
{
    // the jobs that need no server: server.txt points at a free port where nothing listens
    public class WindowTests
    {
        public WindowTests()
        {
            Reset(FreePort());
        }

        [Fact]
        public void OpensInCompanyModeWithTheLastCompanyName()
        {
            // The trailing newline in company.txt must not reach the text box.
            File.WriteAllText(GwpLauncherBridge.DataFile("company.txt"), "一号商贸\n");
            using (LoginForm f = Open())
            {
                Assert.Equal("一号商贸", Get<TextBox>(f, "_company").Text);
                Assert.True(Get<TextBox>(f, "_company").Visible);
                Assert.False(Get<TextBox>(f, "_user").Visible);
            }
        }

        [Fact]
        public void ModeLinkSwitchesToAccountAndBack()
        {
            using (LoginForm f = Open())
            {
                SwitchMode(f);
                Assert.True(Get<TextBox>(f, "_user").Visible && Get<TextBox>(f, "_pass").Visible && Get<CheckBox>(f, "_remember").Visible);
                Assert.False(Get<TextBox>(f, "_company").Visible);
                Assert.Equal("← 使用公司名称登录", Get<LinkLabel>(f, "_modeLink").Text);
                SwitchMode(f);
                Assert.True(Get<TextBox>(f, "_company").Visible);
                Assert.False(Get<TextBox>(f, "_user").Visible);
                Assert.Equal("使用账号密码登录 →", Get<LinkLabel>(f, "_modeLink").Text);
            }
        }

        // the input checks stop a login before any request: one sent ends in "连接服务器失败"
        [Fact]
        public void InputChecksAndAnUnreachableServer()
        {
            using (LoginForm f = Open())
            {
                // One character padded with spaces is expected to be refused as no name.
                Get<TextBox>(f, "_company").Text = " 一 ";
                Login(f);
                Assert.Equal("请输入公司名称", Status(f));
                Get<TextBox>(f, "_company").Text = "一号商贸";
                Login(f);
                Assert.StartsWith("连接服务器失败", Status(f));
                SwitchMode(f);
                Account(f, "alice", "", false);
                Login(f);
                Assert.Equal("请输入账号和密码", Status(f));
                Account(f, "alice", "alice-pw", false);
                Login(f);
                Assert.StartsWith("连接服务器失败", Status(f));
            }
        }

        // no server.txt: a proxy of the test's own, between the window and the built-in servers, sees TLS tunnels and never the password
        [Fact]
        public void AccountLoginToTheBuiltInServersGoesOverTls()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt"));
            // Port 0 lets the system choose a free port; the thread below records every byte any
            // client sends here.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            StringBuilder seen = new StringBuilder();
            new Thread(() =>
            {
                byte[] b = new byte[4096];
                try
                {
                    // The loop ends only when proxy.Stop in the finally makes AcceptTcpClient
                    // throw a SocketException.
                    while (true)
                        using (TcpClient c = proxy.AcceptTcpClient())
                        {
                            // The half-second timeout ends each read once the client falls silent,
                            // for instance a tunnel waiting for a reply that never comes; the
                            // IOException it raises is swallowed.
                            c.ReceiveTimeout = 500;
                            try { for (int n; (n = c.GetStream().Read(b, 0, b.Length)) > 0;) lock (seen) seen.Append(Encoding.UTF8.GetString(b, 0, n)); }
                            catch (IOException) { }
                        }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            IWebProxy before = WebRequest.DefaultWebProxy;
            // WebClient and other WebRequest users without a proxy of their own go through
            // WebRequest.DefaultWebProxy, so their requests reach this listener; finally restores
            // the old value.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            try
            {
                using (LoginForm f = Open())
                {
                    SwitchMode(f);
                    Account(f, "alice", "alice-pw", false);
                    Login(f);
                    // The proxy never answers, so the login still ends in a connection failure.
                    Assert.StartsWith("连接服务器失败", Status(f));
                }
            }
            finally { WebRequest.DefaultWebProxy = before; proxy.Stop(); }
            lock (seen)
            {
                Assert.DoesNotContain("alice-pw", seen.ToString());
                // HTTPS through a proxy opens with a CONNECT line and encrypts everything after
                // it, so the password cannot show in plain text.
                Assert.StartsWith("CONNECT ", seen.ToString());
            }
        }
    }
}
