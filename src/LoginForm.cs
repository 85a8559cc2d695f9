/*
 * Runs a Windows Forms login window that signs a user in to a web server, either by company name
 * or by account and password, then asks the server which applications are available and starts the
 * chosen one through GwpLauncherBridge. Both paths follow the same chain: a login POST stores the
 * session cookie in _lastCookies, the app list and launch requests reuse that cookie, and the
 * launch link's h and t query values are exchanged at a gateway for a ticket whose mode picks the
 * launcher. The server address comes from server.txt beside the executable when present, otherwise
 * from the primary or, after a connection failure in account login, the fallback address. The
 * saved company name and DPAPI-protected credentials are loaded at startup and written back after
 * a successful login. A device-limit error leads into a dialog for signing another computer out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GwpLogin
{
    internal class LoginForm : Form
    {
        private const string DefaultServer = "https://login.server.example:8090";   // 域名(主)
        private const string FallbackServer = "https://203.0.113.10:8090";          // IP兜底(域名不通时)
        /// <summary>
        /// Static, so once account login switches to the fallback address, every later ServerBase
        /// read in the process uses it; nothing in this class sets it back to false.
        /// </summary>
        private static bool _fallbackMode = false;

        private readonly TextBox _user;
        private readonly TextBox _pass;
        private readonly TextBox _company;
        private readonly LinkLabel _modeLink;
        private readonly LinkLabel _promo;
        private readonly CheckBox _remember;
        private readonly Button _btn;
        private readonly Label _status;
        private readonly LinkLabel _portalLink;
        /// <summary>
        /// True while the company-name fields are shown; DoLogin reads it to choose between
        /// DoNameLogin and account login.
        /// </summary>
        private bool _nameMode = true;
        /// <summary>
        /// Index i holds the target of the i-th promo line, or an empty string when that line has
        /// no usable http(s) address; the LinkClicked handler relies on this one-to-one order.
        /// </summary>
        private readonly List<string> _promoUrls = new List<string>();

        public LoginForm()
        {
            Text = "弈之博软件云平台 - 登录";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 400);
            Label title = new Label { Text = "弈之博软件云平台", Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold), ForeColor = Color.FromArgb(0x17, 0x32, 0x4D), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 18, 380, 34) };
            Label hint = new Label { Text = "输入您的弈之博客户端账号密码，一键进入管家婆", ForeColor = Color.FromArgb(0x88, 0x99, 0xA6), Font = new Font("Microsoft YaHei", 9f), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 52, 380, 20) };
            Label userLabel = new Label { Text = "账号", Bounds = new Rectangle(50, 92, 60, 20), Visible = false };
            Label passLabel = new Label { Text = "密码", Bounds = new Rectangle(50, 132, 60, 20), Visible = false };
            Label companyLabel = new Label { Text = "公司名称", Bounds = new Rectangle(30, 92, 80, 20) };
            _company = new TextBox { Bounds = new Rectangle(110, 89, 220, 28), Font = new Font("Microsoft YaHei", 10f) };
            _modeLink = new LinkLabel { Text = "使用账号密码登录 →", Bounds = new Rectangle(110, 158, 220, 18), ForeColor = Color.FromArgb(0x88, 0x99, 0xA6), Font = new Font("Microsoft YaHei", 8f), TextAlign = ContentAlignment.MiddleRight };
            // The handler uses _user, _pass and _remember, which are assigned further down; this
            // works because the lambda runs only on a click, after the constructor has finished.
            _modeLink.Click += (s, e) =>
            {
                // 切换：公司名称登录 ↔ 账号密码登录
                _nameMode = !_nameMode;
                _company.Visible = companyLabel.Visible = _modeLink.Visible = _nameMode;
                _user.Visible = _pass.Visible = userLabel.Visible = passLabel.Visible = _remember.Visible = !_nameMode;
                // Restores the link's visibility after the shared assignment above, so the toggle
                // stays reachable in both modes.
                _modeLink.Visible = true;
                _modeLink.Text = _nameMode ? "使用账号密码登录 →" : "← 使用公司名称登录";
                if (_nameMode) _company.Focus(); else _user.Focus();
            };
            _user = new TextBox { Bounds = new Rectangle(110, 89, 220, 28), Font = new Font("Microsoft YaHei", 10f), Visible = false };
            _pass = new TextBox { Bounds = new Rectangle(110, 129, 220, 28), Font = new Font("Microsoft YaHei", 10f), UseSystemPasswordChar = true, Visible = false };
            _remember = new CheckBox { Text = "记住密码", Bounds = new Rectangle(110, 165, 100, 22), ForeColor = Color.FromArgb(0x54, 0x60, 0x6C), Visible = false };
            _btn = new Button { Text = "登 录", Bounds = new Rectangle(110, 196, 220, 40), BackColor = Color.FromArgb(0x1A, 0x6F, 0xB5), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei", 11f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btn.FlatAppearance.BorderSize = 0;
            _btn.Click += DoLogin;
            _status = new Label { Text = "", ForeColor = Color.FromArgb(0xD6, 0x45, 0x41), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(10, 246, 360, 20), Font = new Font("Microsoft YaHei", 9f) };
            _portalLink = new LinkLabel { Text = "网页版门户 →", Bounds = new Rectangle(145, 272, 90, 18), ForeColor = Color.FromArgb(0x1A, 0x6F, 0xB5) };
            _portalLink.Click += (s, e) => Process.Start(ServerBase + "/portal.html");
            _promo = new LinkLabel { Bounds = new Rectangle(15, 292, 350, 96), ForeColor = Color.FromArgb(0x1A, 0x6F, 0xB5), Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold), TextAlign = ContentAlignment.TopCenter, Text = "" };
            _promo.Links.Clear();
            // Works out which line was clicked by counting '\n' before the link start. For the
            // text "A\r\nBB", the second link starts at 3; "A\r\n".Split('\n') gives two parts, so
            // line = 1 and _promoUrls[1] opens.
            _promo.LinkClicked += (s, e) =>
            {
                // 按所在行找到对应跳转地址
                int line = _promo.Text.Substring(0, e.Link.Start).Split('\n').Length - 1;
                if (line < _promoUrls.Count && _promoUrls[line].Length > 0) Process.Start(_promoUrls[line]);
            };
            AcceptButton = _btn;
            Controls.AddRange(new Control[] { title, hint, userLabel, passLabel, companyLabel, _user, _pass, _company, _modeLink, _remember, _btn, _status, _portalLink, _promo });
            // LoadSaved fills the company, account and password boxes before the first focus call.
            // LoadPromo makes a blocking request with a 5000 ms timeout, so the window appears
            // only after it returns.
            LoadSaved();
            LoadPromo();
            _company.Focus();
        }

        private static string ServerBase
        {
            get
            {
                try
                {
                    string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt");  // 可选自定义: server.txt
                    if (File.Exists(cfg))
                    {
                        string s = File.ReadAllText(cfg).Trim();
                        if (s.Length > 0) return s.TrimEnd('/');
                    }
                }
                catch { }
                // Any failure reading server.txt is swallowed and falls through to the built-in
                // addresses. Only the primary address is passed through TrimEnd.
                if (!_fallbackMode) return DefaultServer.TrimEnd('/');
                return FallbackServer;
            }
        }

        /// <summary>
        /// Fills the promo link from the server's promo list. Any failure, including a missing key
        /// or an unexpected JSON shape, is caught below and leaves the promo area blank.
        /// </summary>
        private void LoadPromo()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ServerBase + "/api/portal/promos");
                req.Timeout = 5000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    // A reply whose "ok" is false or that has no "promos" key returns before
                    // _promoUrls is cleared, so earlier entries stay.
                    if (d == null || !Convert.ToBoolean(d["ok"]) || !d.ContainsKey("promos")) return;
                    ArrayList items = (ArrayList)d["promos"];
                    List<string> parts = new List<string>();
                    _promoUrls.Clear();
                    foreach (Dictionary<string, object> p in items)
                    {
                        // Titles and URLs are added together, so _promoUrls never holds more than
                        // the three displayed lines.
                        if (parts.Count >= 3) break;                         // 最多3条，超出截断防铺满窗口
                        parts.Add(Convert.ToString(p["title"]));
                        string u = Convert.ToString(p["url"]);
                        Uri pu;
                        // Only absolute http or https addresses are kept; anything else is stored
                        // as an empty string, which the click handler ignores.
                        bool web = Uri.TryCreate(u, UriKind.Absolute, out pu) && (pu.Scheme == Uri.UriSchemeHttp || pu.Scheme == Uri.UriSchemeHttps);
                        _promoUrls.Add(web ? pu.AbsoluteUri : "");           // 跳转目标
                    }
                    _promo.Text = string.Join("\r\n", parts.ToArray());      // 一条一行
                    // 逐行注册可点击区域（每行一个链接）
                    int offset = 0;
                    foreach (string part in parts)
                    {
                        // Each link covers one title. The offset skips the two-character "\r\n"
                        // separator that Join placed between titles: for titles "AB" and "C", the
                        // links are (0,2) and (4,1).
                        _promo.Links.Add(offset, part.Length);
                        offset += part.Length + 2;                           // +2 对应换行符
                    }
                }
            }
            catch { /* 后台没推就不显示 */ }
        }

        /// <summary>
        /// The account-login credential file, kept apart from the company-name file in NameFile.
        /// </summary>
        private string CredFile
        {
            get { return GwpLauncherBridge.DataFile("login.dat"); }
        }

        /// <summary>
        /// The file read errors, Base64 errors and DPAPI errors are all swallowed. The checkbox is
        /// ticked before decryption, so if Unprotect fails, it stays ticked with an empty password
        /// box.
        /// </summary>
        private void LoadSaved()
        {
            try
            {
                string cf = NameFile;                      // 上次公司名称（与账号登录分开存）
                if (File.Exists(cf)) { string n = File.ReadAllText(cf).Trim(); if (n.Length > 0) _company.Text = n; }
                if (!File.Exists(CredFile)) return;
                string[] lines = File.ReadAllLines(CredFile);   // 格式：第1行账号；第2行(若有)=DPAPI加密的密码
                if (lines.Length >= 1) _user.Text = lines[0];   // 第1行必为账号
                // A second line means "remember password" was on when the file was written; it is
                // decrypted with the current Windows user's DPAPI scope, which matches SaveCred.
                if (lines.Length >= 2) { _remember.Checked = true; _pass.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(lines[1]), null, DataProtectionScope.CurrentUser)); }
            }
            catch { }
        }
        /// <summary>
        /// Called only after the server accepts the account login, so a wrong password is never
        /// stored.
        /// </summary>
        private void SaveCred()
        {
            try
            {
                // Unticking "remember" deletes the whole file, including the account name on the
                // first line.
                if (!_remember.Checked) { try { File.Delete(CredFile); } catch { } return; }
                string enc = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_pass.Text), null, DataProtectionScope.CurrentUser));  // DPAPI绑当前Windows用户，他人机器/账户无法解密
                File.WriteAllLines(CredFile, new string[] { _user.Text.Trim(), enc });
            }
            catch { }
        }
        /// <summary>
        /// The company-name login path, which needs no password. It ends either in opening the
        /// renewal page or in LaunchWithName, and on every path that returns, the button is
        /// re-enabled.
        /// </summary>
        private void DoNameLogin()
        {
            string name = _company.Text.Trim();
            // Names shorter than two characters after trimming are rejected locally, without a
            // request.
            if (name.Length < 2) { _status.Text = "请输入公司名称"; return; }
            _btn.Enabled = false; _status.ForeColor = Color.FromArgb(0x88, 0x99, 0xA6); _status.Text = "正在登录…";
            try
            {
                string res = HttpPost(ServerBase + "/api/auth/name-login", "name=" + Uri.EscapeDataString(name) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                var d = Parse(res);
                // When several tenants share the name, the server answers with needPick and a
                // candidate list; the user's choice is sent back as tenantId in a second post, and
                // that reply replaces d.
                if (d != null && d.ContainsKey("needPick"))           // 重名 → 弹窗挑选
                {
                    ArrayList cands = d["candidates"] as ArrayList;
                    if (cands == null || cands.Count == 0) { _status.Text = "未找到这家公司"; _btn.Enabled = true; return; }
                    List<string> items = new List<string>();
                    foreach (Dictionary<string, object> c in cands) items.Add(Convert.ToString(c["name"]) + "（" + Convert.ToString(c["code"]) + "）");
                    int pick = Chooser.PickOne("找到多家公司", "请选择您公司：", items);
                    if (pick < 0) { _btn.Enabled = true; _status.Text = ""; return; }
                    Dictionary<string, object> c2 = (Dictionary<string, object>)cands[pick];
                    res = HttpPost(ServerBase + "/api/auth/name-login", "name=" + Uri.EscapeDataString(name) + "&tenantId=" + Uri.EscapeDataString(Convert.ToString(c2["id"])) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                    d = Parse(res);
                }
                if (d == null || !Convert.ToBoolean(d["ok"]))
                {
                    _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41);
                    _status.Text = d != null && d.ContainsKey("error") ? Convert.ToString(d["error"]) : "登录失败";
                    _btn.Enabled = true; return;
                }
                // The name is saved only after an ok reply, so a mistyped name never overwrites
                // the stored one.
                try { File.WriteAllText(NameFile, name); } catch { }
                if (d.ContainsKey("expired") && Convert.ToBoolean(d["expired"]))
                {
                    // 到期 → 浏览器打开续费页面
                    _status.Text = "";
                    _btn.Enabled = true;
                    string code = d.ContainsKey("code") ? Convert.ToString(d["code"]) : Uri.EscapeDataString(name);
                    // Removes the ":8090" text from the server base before adding the pay page
                    // path; the code comes from the reply or falls back to the escaped company
                    // name.
                    string payUrl = ServerBase.Replace(":8090", "") + "/qpay.html?c=" + code;
                    Process.Start(payUrl);
                    _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41);
                    _status.Text = "已打开续费页面（浏览器）——扫码付款后回来点「登录」";
                    return;
                }
                // The button is re-enabled before launching, because LaunchWithName does not touch
                // it.
                _btn.Enabled = true; LaunchWithName(name);
            }
            catch (WebException) { _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "连接服务器失败，请检查网络"; _btn.Enabled = true; }
            catch (Exception ex) { _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "登录失败：" + ex.Message; _btn.Enabled = true; }
        }

        /// <summary>
        /// Opens a fresh session by company name, lists apps, requests a launch link, exchanges its
        /// ticket at the gateway, and starts the client according to the ticket's mode.
        /// </summary>
        private void LaunchWithName(string name)
        {
            // 公司名会话 → 启动
            _status.ForeColor = Color.FromArgb(0x88, 0x99, 0xA6); _status.Text = "正在启动管家婆…";
            try
            {
                // The reply is discarded; the only purpose of this call is to refresh _lastCookies
                // through ReadResponse, which the next requests send.
                HttpPost(ServerBase + "/api/auth/name-login", "name=" + Uri.EscapeDataString(name) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                string cookies = _lastCookies;
                string res2 = HttpGet(ServerBase + "/api/portal/apps", cookies);
                var d2 = Parse(res2);
                ArrayList apps = d2 != null && d2.ContainsKey("apps") ? d2["apps"] as ArrayList : null;
                if (apps == null || apps.Count == 0) { _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "没有可用的应用，请联系服务商"; return; }
                string appId = null;
                // With exactly one app, its id is sent explicitly, whereas Launch sends no appId
                // in that case.
                if (apps.Count > 1)
                {
                    List<string> items = new List<string>(); foreach (Dictionary<string, object> a in apps) items.Add(Convert.ToString(a["name"]));
                    int pick = Chooser.PickOne("选择程序", "要打开哪个？", items);
                    if (pick < 0) { _status.Text = ""; return; }
                    appId = Convert.ToString(((Dictionary<string, object>)apps[pick])["id"]);
                }
                else appId = Convert.ToString(((Dictionary<string, object>)apps[0])["id"]);
                string res3 = HttpPost(ServerBase + "/api/portal/launch" + (appId != null ? "?appId=" + Uri.EscapeDataString(appId) : ""), "", cookies);
                var d3 = Parse(res3);
                // An error text containing "上限" is treated as a device limit and diverts into
                // HandleDeviceLimit instead of showing the message.
                if (d3 == null || !Convert.ToBoolean(d3["ok"])) { string e3 = d3 != null && d3.ContainsKey("error") ? Convert.ToString(d3["error"]) : "启动失败"; if (e3.Contains("上限")) { HandleDeviceLimit(name); return; } _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = e3; return; }
                string purl = Convert.ToString(d3["purl"]);
                // The launch link carries the gateway host in h and the ticket in t. A link
                // missing either one stops here with "启动链接无效".
                var q = ParseQuery(purl);
                string gw = q.ContainsKey("h") ? q["h"] : null, tk = q.ContainsKey("t") ? q["t"] : null;
                if (gw == null || tk == null) { _status.Text = "启动链接无效"; return; }
                string res4 = HttpGet("http://" + gw + "/api/portal/ticket?t=" + Uri.EscapeDataString(tk));
                var d4 = Parse(res4);
                if (d4 == null || !Convert.ToBoolean(d4["ok"])) { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = d4 != null && d4.ContainsKey("error") ? Convert.ToString(d4["error"]) : "票据兑换失败"; return; }
                // A reply without a mode is treated as "rdp", which reaches the final else branch.
                string mode = d4.ContainsKey("mode") ? Convert.ToString(d4["mode"]) : "rdp";
                if (mode == "gnr") GwpLauncherBridge.LaunchGnr(d4, ServerBase);
                else if (mode == "esl")
                {
                    // 弈之博客户端：进度提示
                    _status.Text = "正在启动弈之博客户端…";
                    // Work runs on the UI thread, so DoEvents lets the label repaint before
                    // LaunchEsl blocks.
                    Application.DoEvents();
                    // 登录窗避让：启动原生客户端前先隐藏，否则登录窗盖住原生客户端
                    Hide();
                    try { GwpLauncherBridge.LaunchEsl(d4, ServerBase); }
                    finally { Show(); Activate(); }
                    _status.ForeColor = Color.FromArgb(0x2E, 0x9E, 0x5B);
                    _status.Text = "客户端已启动，请登录使用；本窗口可以关闭";
                }
                else GwpLauncherBridge.LaunchRdp(d4);
                _status.ForeColor = Color.FromArgb(0x2E, 0x9E, 0x5B);
                _status.Text = "已启动，本窗口可以关闭";
            }
            catch (Exception ex) { _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "启动失败：" + ex.Message; }
        }
        /// <summary>
        /// Last company name used, written after a successful name login and read by LoadSaved.
        /// </summary>
        private string NameFile
        {
            get { return GwpLauncherBridge.DataFile("company.txt"); }
        }
        // === 设备踢下线 ===
        private void HandleDeviceLimit(string name)
        {
            // Logs in again by company name only to refresh the session cookie, then hands that
            // cookie to the device list dialog.
            try
            {
                // 用公司名登录拿会话cookie
                HttpPost(ServerBase + "/api/auth/name-login", "name=" + Uri.EscapeDataString(name) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                string cookies = _lastCookies;
                ShowDeviceKick(cookies);
            }
            catch (Exception ex)
            { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = "获取在线电脑失败：" + ex.Message; }
        }

        /// <summary>
        /// The same as HandleDeviceLimit but for account login, re-posting the user and password to
        /// obtain the cookie.
        /// </summary>
        private void HandleDeviceLimitCred(string user, string pass)
        {
            try
            {
                HttpPost(ServerBase + "/api/auth/login", "loginName=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(pass) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                string cookies = _lastCookies;
                ShowDeviceKick(cookies);
            }
            catch (Exception ex)
            { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = "获取在线电脑失败：" + ex.Message; }
        }

        /// <summary>
        /// Lists the sessions' devices, lets the user pick one, and posts a kick for that device
        /// id; the ids list is parallel to the displayed items, so index i maps back to the raw id.
        /// </summary>
        private void ShowDeviceKick(string cookies)
        {
            string body = HttpGet(ServerBase + "/api/portal/sessions", cookies);
            var d = Parse(body);
            ArrayList devs = d != null && d.ContainsKey("devices") ? d["devices"] as ArrayList : null;
            if (devs == null || devs.Count == 0)
            { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = "没查到在线电脑（可能刚已退出），请再点「登录」"; return; }
            List<string> items = new List<string>(); List<string> ids = new List<string>();
            foreach (Dictionary<string, object> x in devs)
            {
                string id = Convert.ToString(x["device"]); ids.Add(id);
                // A missing "active" key counts as false, which shows the device as "空闲".
                string act = Convert.ToBoolean(x.ContainsKey("active") ? x["active"] : false) ? "使用中" : "空闲";
                items.Add(id + "（" + act + "）");
            }
            int i = Chooser.PickOne("下线一台电脑", "在线电脑（选择要下线的）：", items);
            if (i < 0) { _status.Text = ""; return; }
            // The user must press login again afterwards; this method does not retry the launch.
            string res2 = HttpPost(ServerBase + "/api/portal/kick?device=" + Uri.EscapeDataString(ids[i]), "", cookies);
            var d2 = Parse(res2);
            if (d2 != null && Convert.ToBoolean(d2["ok"])) { _status.ForeColor = Color.FromArgb(0x2E,0x9E,0x5B); _status.Text = "已下线 " + ids[i] + "（约30秒生效），稍后请再点「登录」"; }
            else { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = d2 != null && d2.ContainsKey("error") ? Convert.ToString(d2["error"]) : "下线失败"; }
        }

        /// <summary>
        /// Button handler; company-name mode is handled entirely by DoNameLogin, and the rest
        /// handles account login with one retry against the fallback address.
        /// </summary>
        private void DoLogin(object sender, EventArgs e)
        {
            if (_nameMode) { DoNameLogin(); return; }                 // 公司名称登录（顾客用）
            string user = _user.Text.Trim(), pass = _pass.Text;
            if (user.Length == 0 || pass.Length == 0) { _status.Text = "请输入账号和密码"; return; }
            _btn.Enabled = false; _status.ForeColor = Color.FromArgb(0x88, 0x99, 0xA6); _status.Text = "正在登录…";
            try
            {
                string res = HttpPost(ServerBase + "/api/auth/login",
                    "loginName=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(pass) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                var data = Parse(res);
                if (data == null || !Convert.ToBoolean(data["ok"]))
                {
                    _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41);
                    _status.Text = data != null && data.ContainsKey("error") ? Convert.ToString(data["error"]) : "登录失败，请检查账号密码";
                    _btn.Enabled = true; return;
                }
                // Saved before the expiry check, so credentials are remembered even when the
                // account has expired.
                SaveCred();
                if (data.ContainsKey("expired") && Convert.ToBoolean(data["expired"]))   // 到期→弹窗续费
                {
                    _status.Text = "";
                    _btn.Enabled = true;
                    // The login window hides while RenewForm is modal. It is shown again after the
                    // dialog closes, and the launch goes ahead only if rf.Renewed is true.
                    this.Hide();
                    RenewForm rf = new RenewForm(ServerBase, user, pass);
                    try { rf.ShowDialog(this); this.Show(); if (!rf.Renewed) return; }
                    finally { rf.Dispose(); }
                }
                Launch(user, pass);
            }
            catch (Exception ex)
            {
                // Connection failures and exceptions whose message mentions name resolution
                // trigger one retry after switching to the fallback address; promos are reloaded
                // from that server too.
                if (ex is WebException || ex.Message.Contains("未能解析") || ex.Message.Contains("resolve"))
                {
                    // Repeats the login, save, expiry and launch steps against the fallback
                    // server. Any failure inside is swallowed, so the user sees the original
                    // exception's message below.
                    try { _fallbackMode = true; LoadPromo(); string fb = HttpPost(ServerBase + "/api/auth/login", "loginName=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(pass) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName)); var d2 = Parse(fb); if (d2 != null && Convert.ToBoolean(d2["ok"])) { SaveCred(); if (d2.ContainsKey("expired") && Convert.ToBoolean(d2["expired"])) { _status.Text = ""; _btn.Enabled = true; this.Hide(); RenewForm rf2 = new RenewForm(ServerBase, user, pass); try { rf2.ShowDialog(this); this.Show(); if (!rf2.Renewed) return; } finally { rf2.Dispose(); } } Launch(user, pass); _btn.Enabled = true; return; } }
                    catch { }
                }
                _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "连接服务器失败：" + ex.Message;
            }
            _btn.Enabled = true;
        }

        /// <summary>
        /// The account-login counterpart of LaunchWithName, using PickForm to choose among several
        /// apps and HandleDeviceLimitCred for the device limit.
        /// </summary>
        private void Launch(string user, string pass)
        {
            _status.ForeColor = Color.FromArgb(0x88, 0x99, 0xA6); _status.Text = "正在启动管家婆…";
            try
            {
                // 重新登录拿会话，查应用，拿启动链接，换票据，启动
                HttpPost(ServerBase + "/api/auth/login", "loginName=" + Uri.EscapeDataString(user) + "&password=" + Uri.EscapeDataString(pass) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                // Valid only because the login post just above has run; ReadResponse updates
                // _lastCookies only when a reply sets gwpsid, so otherwise the previous value is
                // reused.
                string cookies = _lastCookies;
                string res2 = HttpGet(ServerBase + "/api/portal/apps", cookies);
                var d2 = Parse(res2);
                ArrayList apps = d2 != null && d2.ContainsKey("apps") ? d2["apps"] as ArrayList : null;
                if (apps == null || apps.Count == 0)
                {
                    _status.ForeColor = Color.FromArgb(0xD6, 0x45, 0x41); _status.Text = "没有可用的应用，请联系服务商"; return;
                }
                // 多程序时弹窗选择
                string appId = null;
                // With a single app, appId stays null, and the launch request below omits the
                // appId query so the server picks.
                if (apps.Count > 1)
                {
                    var pk = new PickForm(apps);
                    try
                    {
                        if (pk.ShowDialog(this) != DialogResult.OK) { _status.Text = ""; return; }
                        appId = pk.PickedId;
                    }
                    finally { pk.Dispose(); }
                }
                // The request body is empty; the session cookie and the optional appId query carry
                // everything the launch needs.
                string res3 = HttpPost(ServerBase + "/api/portal/launch" + (appId != null ? "?appId=" + Uri.EscapeDataString(appId) : ""), "", cookies);
                var d3 = Parse(res3);
                if (d3 == null || !Convert.ToBoolean(d3["ok"])) { string e3 = d3 != null && d3.ContainsKey("error") ? Convert.ToString(d3["error"]) : "启动失败"; if (e3.Contains("上限")) { HandleDeviceLimitCred(user, pass); return; } _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = e3; return; }
                string purl = Convert.ToString(d3["purl"]);   // http://host/api/portal/ticket?h=..&t=..
                var q = ParseQuery(purl);
                string gw = q.ContainsKey("h") ? q["h"] : null, tk = q.ContainsKey("t") ? q["t"] : null;
                if (gw == null || tk == null) { _status.Text = "启动链接无效"; return; }
                string res4 = HttpGet("http://" + gw + "/api/portal/ticket?t=" + Uri.EscapeDataString(tk));
                var d4 = Parse(res4);
                if (d4 == null || !Convert.ToBoolean(d4["ok"])) { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = d4 != null && d4.ContainsKey("error") ? Convert.ToString(d4["error"]) : "票据兑换失败"; return; }
                string mode = d4.ContainsKey("mode") ? Convert.ToString(d4["mode"]) : "rdp";
                if (mode == "gnr") GwpLauncherBridge.LaunchGnr(d4, ServerBase);
                else if (mode == "esl")
                {
                    // 弈之博客户端：分步进度提示（首次要等）
                    _status.Text = "正在准备弈之博客户端…（首次约1-2分钟，请勿关闭）";
                    // Both messages are pushed to the screen one after the other before the
                    // blocking LaunchEsl call.
                    Application.DoEvents();
                    _status.Text = "正在启动弈之博客户端…";
                    Application.DoEvents();
                    // 登录窗避让：启动原生客户端前先隐藏，否则登录窗盖住原生客户端
                    Hide();
                    try { GwpLauncherBridge.LaunchEsl(d4, ServerBase); }
                    finally { Show(); Activate(); }
                    _status.ForeColor = Color.FromArgb(0x2E, 0x9E, 0x5B);
                    _status.Text = "客户端已启动，请登录使用；本窗口可以关闭";
                }
                else GwpLauncherBridge.LaunchRdp(d4);
                _status.ForeColor = Color.FromArgb(0x2E, 0x9E, 0x5B);
                _status.Text = "已启动，本窗口可以关闭";
            }
            catch (Exception ex) { _status.ForeColor = Color.FromArgb(0xD6,0x45,0x41); _status.Text = "启动失败：" + ex.Message; }
        }

        // --- 简易 HTTP + session cookie 携带（登录→同会话启动） ---
        private string _lastCookies = "";
        /// <summary>
        /// Sends a form-encoded POST with a 15000 ms timeout. A null body is sent as empty with
        /// ContentLength 0.
        /// </summary>
        private string HttpPost(string url, string body, string cookies = null)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url); r.Method = "POST"; r.ContentType = "application/x-www-form-urlencoded";
            r.Timeout = 15000;
            // The cookie header is added only when one is passed; login calls pass none and
            // receive the cookie instead.
            if (!string.IsNullOrEmpty(cookies)) r.Headers.Add("Cookie", cookies);
            byte[] b = Encoding.UTF8.GetBytes(body ?? ""); r.ContentLength = b.Length;
            using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            return ReadResponse(r);
        }
        private string HttpGet(string url, string cookies = null)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url); r.Timeout = 15000;
            if (!string.IsNullOrEmpty(cookies)) r.Headers.Add("Cookie", cookies);
            return ReadResponse(r);
        }
        /// <summary>
        /// Returns the response body as UTF-8 text and captures the session id as a side effect.
        /// HTTP error statuses that carry a body return that body, so callers parse server error
        /// JSON the same way as success.
        /// </summary>
        private string ReadResponse(HttpWebRequest req)
        {
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    string sc = resp.Headers["Set-Cookie"];
                    // Keeps only the gwpsid name and value: "a=1, gwpsid=xyz; Path=/" becomes
                    // "gwpsid=xyz".
                    if (!string.IsNullOrEmpty(sc)) { int at = sc.IndexOf("gwpsid=", StringComparison.Ordinal); if (at >= 0) _lastCookies = "gwpsid=" + sc.Substring(at + 7).Split(';')[0]; }
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Failures with no response, such as timeouts or unresolved hosts, are rethrown
                // for the callers' catch blocks, which include the fallback check in DoLogin.
                if (ex.Response != null)
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        return reader.ReadToEnd();
                throw;
            }
        }

        /// <summary>
        /// Returns null for malformed JSON, and callers treat null the same as a failed reply.
        /// </summary>
        private static Dictionary<string, object> Parse(string json)
        {
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        private static Dictionary<string, string> ParseQuery(string url)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int qi = url.IndexOf('?');
            if (qi < 0) return d;
            string qs = url.Substring(qi + 1);
            foreach (string kv in qs.Split('&'))
            {
                int eq = kv.IndexOf('=');
                // Pairs without '=' or with an empty name are skipped; a repeated key keeps its
                // last value.
                if (eq > 0) d[Uri.UnescapeDataString(kv.Substring(0, eq))] = Uri.UnescapeDataString(kv.Substring(eq + 1));
            }
            return d;
        }
    }
}
