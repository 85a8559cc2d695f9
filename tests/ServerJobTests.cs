/*
 * Runs the login window's jobs against a StubServer made for each test on a free loopback port and
 * stopped in Dispose. That server answers every company as expired until MarkPaid gets its code,
 * so tests that expect a launch mark codes first. Each test fills in the window, logs in and
 * checks the status text or what Launched reports. A Pick before Login chooses the row in that
 * login's list dialog, or cancels it with -1.
 */
using System;
using System.IO;
using System.Windows.Forms;
using GwpServerStub;
using Xunit;
using static GwpLogin.Tests.Harness;

namespace GwpLogin.Tests
{
    // each login job against the stand-in server, started here on a free loopback port
    public class ServerJobTests : IDisposable
    {
        private readonly int _port = FreePort();
        private readonly StubServer _server;

        public ServerJobTests()
        {
            Reset(_port);
            _server = new StubServer(_port);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        [Fact]
        public void CompanyNameLogin()
        {
            // Both the single company and the picked namesake below have to launch, so both codes
            // are paid.
            _server.MarkPaid("A001");
            _server.MarkPaid("B002");
            using (LoginForm f = Open())
            {
                Get<TextBox>(f, "_company").Text = "一号商贸";
                Login(f);
                Assert.Equal("已启动，本窗口可以关闭", Status(f));
                string rdp = Launched();
                Assert.Contains("full address:s:127.0.0.1:3389", rdp);
                Assert.Contains("username:s:a001", rdp);

                Get<TextBox>(f, "_company").Text = "同名商行";
                // Two companies share this name, so a choice is asked for; row 1 is expected to be
                // the one whose app signs in as b002.
                Pick(1);
                Login(f);
                Assert.Contains("username:s:b002", Launched());

                Get<TextBox>(f, "_company").Text = "没有这家";
                Login(f);
                Assert.Equal("未找到这家公司", Status(f));
            }
            // A fresh window shows 同名商行, the last name that launched, not the unknown 没有这家 tried
            // after it.
            using (LoginForm f = Open()) Assert.Equal("同名商行", Get<TextBox>(f, "_company").Text);
        }

        [Fact]
        public void AccountLoginRemembersThePasswordOnlyWhenTicked()
        {
            _server.MarkPaid("A001");
            using (LoginForm f = Open())
            {
                SwitchMode(f);
                Account(f, "alice", "alice-pw", true);
                Login(f);
                Assert.Contains("username:s:a001", Launched());
            }
            using (LoginForm f = Open())
            {
                Assert.Equal("alice", Get<TextBox>(f, "_user").Text);
                Assert.Equal("alice-pw", Get<TextBox>(f, "_pass").Text);
                SwitchMode(f);
                // Clearing the box before a successful login must leave no login.dat in the data
                // folder.
                Get<CheckBox>(f, "_remember").Checked = false;
                Login(f);
                Assert.Contains("username:s:a001", Launched());
                Assert.False(File.Exists(GwpLauncherBridge.DataFile("login.dat")));
                Account(f, "alice", "wrong", false);
                Login(f);
                Assert.Equal("账号或密码错误", Status(f));
            }
        }

        [Fact]
        public void ExpiredLaunchesNothingUntilPaid()
        {
            using (LoginForm f = Open())
            {
                Get<TextBox>(f, "_company").Text = "一号商贸";
                Login(f);   // the renewal page: Process.Start(url) ends there under Mono
                // The company is unpaid, so nothing is started.
                Assert.Equal("", Launched());

                SwitchMode(f);
                Account(f, "alice", "alice-pw", false);
                bool renewed = true;
                // renewed starts true, so the assertion below shows the dialog read Renewed as
                // false after a check while still unpaid.
                OnDialog<RenewForm>(d => { Click(d, "已付款，重新检查"); renewed = d.Renewed; Click(d, "取消"); });
                Login(f);
                Assert.False(renewed);
                Assert.True(f.Visible);
                Assert.Equal("", Launched());

                // Paying inside the dialog before the check lets this same login go on to the
                // launch.
                OnDialog<RenewForm>(d => { _server.MarkPaid("A001"); Click(d, "已付款，重新检查"); });
                Login(f);
                Assert.Contains("username:s:a001", Launched());
                Assert.True(f.Visible);
            }
        }

        // PickForm (account path) and Chooser (company-name path); reaches the gnr and esl stand-ins
        [Fact]
        public void SeveralAppsLaunchTheChosenOne()
        {
            _server.MarkPaid("C001");
            using (LoginForm f = Open())
            {
                SwitchMode(f);
                Account(f, "carol", "carol-pw", false);
                // Row 1 is carol's gnr app, so its .rdp carries a gateway line naming the server
                // host.
                Pick(1);
                Login(f);
                string gnr = Launched();
                Assert.Contains("username:s:c001-gnr", gnr);
                Assert.Contains("full address:s:127.0.0.1:3390", gnr);
                Assert.Contains("gatewayhostname:s:127.0.0.1", gnr);
                Pick(-1);
                Login(f);
                Assert.Equal("", Launched());

                SwitchMode(f);
                Get<TextBox>(f, "_company").Text = "多应用公司";
                // Row 2 is the esl app; its command line carries the server base with this test's
                // port.
                Pick(2);
                Login(f);
                Assert.Contains("gwpclient.exe --server http://127.0.0.1:" + _port + " --address 127.0.0.1:3391 --user c001-esl", Launched());
                Assert.True(f.Visible);
                Pick(-1);
                Login(f);
                Assert.Equal("", Launched());
            }
        }

        [Fact]
        public void OnlineComputerLimitKicksOneThenLaunches()
        {
            _server.MarkPaid("D001");
            using (LoginForm f = Open())
            {
                Get<TextBox>(f, "_company").Text = "满员公司";
                // Row 0 picks FRONT-PC to go offline at the full limit; that login only frees the
                // seat, and the next one launches.
                Pick(0);
                Login(f);
                Assert.StartsWith("已下线 FRONT-PC", Status(f));
                Assert.Empty(_server.Data.companies.Find(c => c.code == "D001").online.FindAll(d => d.device == "FRONT-PC"));
                Assert.Equal("", Launched());
                Login(f);
                Assert.Contains("username:s:d001", Launched());
            }
        }

        [Fact]
        public void PromosShowThreeLinesWithWebLinksOnly()
        {
            using (LoginForm f = Open())
            {
                LinkLabel promo = Get<LinkLabel>(f, "_promo");
                Assert.Equal(new[] { "新用户首月半价", "扫码续费送一个月", "管家婆云版免费体验" }, promo.Text.Split(new[] { "\r\n" }, StringSplitOptions.None));
                Assert.Equal(3, promo.Links.Count);
                // Three link ranges exist even though the second title's URL is kept as an empty
                // string; the third range starts where its title begins in the joined text.
                Assert.Equal(promo.Text.IndexOf("管家婆", StringComparison.Ordinal), promo.Links[2].Start);
                Assert.Equal(new[] { "https://promo.example/new", "", "http://promo.example/try" }, Get<System.Collections.Generic.List<string>>(f, "_promoUrls"));
            }
        }
    }
}
