// Stand-in for the cloud platform's server, a sign-in and billing service that is not rebuilt here.
// It answers only the calls LoginForm and RenewForm make, from data.json beside it, on 127.0.0.1.
// Every company answers expired (unpaid): only MarkPaid, called by a test on this object, changes that.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GwpServerStub
{
    public class App { public string id, name, mode, address, username; }
    public class Device { public string device; public bool active; }
    public class Company { public string id, name, code; public int limit; public List<Device> online; public List<App> apps; }
    public class Account { public string loginName, password, company; }
    public class Promo { public string title, url; }
    public class Data { public List<Promo> promos; public List<Company> companies; public List<Account> accounts; }

    public class StubServer
    {
        public readonly Data Data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _paid = new HashSet<string>();
        private readonly Dictionary<string, KeyValuePair<Company, string>> _sessions = new Dictionary<string, KeyValuePair<Company, string>>();
        private readonly Dictionary<string, App> _tickets = new Dictionary<string, App>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            new StubServer(port);
            Console.WriteLine("GwpServerStub on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public StubServer(int port)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            Data = new JavaScriptSerializer().Deserialize<Data>(File.ReadAllText(file, Encoding.UTF8));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void MarkPaid(string code) { lock (this) _paid.Add(code); }

        public void Stop() { _listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                try
                {
                    string json;
                    lock (this) json = new JavaScriptSerializer().Serialize(Answer(ctx.Request, ctx.Response));
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
                catch (ObjectDisposedException) { }   // a request that HttpListener already answered itself
            }
        }

        private object Answer(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string body;
            using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            NameValueCollection f = HttpUtility.ParseQueryString(body);
            f.Add(req.QueryString);
            switch (req.Url.AbsolutePath)
            {
                case "/api/portal/promos":
                    return new { ok = true, promos = Data.promos };
                case "/api/auth/name-login":
                    List<Company> found = Data.companies.FindAll(x => x.name == f["name"]);
                    if (found.Count > 1 && string.IsNullOrEmpty(f["tenantId"]))
                        return new { needPick = true, candidates = found.ConvertAll(x => new { x.id, x.name, x.code }) };
                    Company named = found.Count == 1 ? found[0] : found.Find(x => x.id == f["tenantId"]);
                    return named == null ? Fail("未找到这家公司") : SignIn(resp, named, f["deviceId"]);
                case "/api/auth/login":
                    Account a = Data.accounts.Find(x => x.loginName == f["loginName"] && x.password == f["password"]);
                    return a == null ? Fail("账号或密码错误") : SignIn(resp, Data.companies.Find(x => x.id == a.company), f["deviceId"]);
                case "/api/portal/ticket":
                    App t;
                    if (f["t"] == null || !_tickets.TryGetValue(f["t"], out t)) return Fail("票据无效或已使用");
                    _tickets.Remove(f["t"]);
                    return new { ok = true, t.mode, t.address, t.username };
            }
            Cookie sid = req.Cookies["gwpsid"];
            KeyValuePair<Company, string> session;
            if (sid == null || !_sessions.TryGetValue(sid.Value, out session)) return Fail("请先登录");
            Company co = session.Key;
            string device = session.Value;
            switch (req.Url.AbsolutePath)
            {
                case "/api/portal/apps":
                    return new { ok = true, apps = co.apps.ConvertAll(x => new { x.id, x.name }) };
                case "/api/portal/launch":
                    if (!_paid.Contains(co.code)) return Fail("服务已到期，请续费");
                    App app = f["appId"] == null ? (co.apps.Count == 1 ? co.apps[0] : null) : co.apps.Find(x => x.id == f["appId"]);
                    if (app == null) return Fail("没有这个应用");
                    if (!co.online.Exists(x => x.device == device))
                    {
                        if (co.online.Count >= co.limit) return Fail("在线电脑已达上限（" + co.limit + "台），请先下线一台");
                        co.online.Add(new Device { device = device, active = true });
                    }
                    string ticket = Guid.NewGuid().ToString("N");
                    _tickets[ticket] = app;
                    string h = req.Url.Authority;
                    return new { ok = true, purl = "http://" + h + "/api/portal/ticket?h=" + Uri.EscapeDataString(h) + "&t=" + ticket };
                case "/api/portal/sessions":
                    return new { ok = true, devices = co.online };
                case "/api/portal/kick":
                    return co.online.RemoveAll(x => x.device == f["device"]) > 0 ? (object)new { ok = true } : Fail("没有这台电脑");
            }
            return Fail("没有这个接口");
        }

        private object SignIn(HttpListenerResponse resp, Company co, string device)
        {
            string sid = Guid.NewGuid().ToString("N");
            _sessions[sid] = new KeyValuePair<Company, string>(co, device);
            resp.AppendHeader("Set-Cookie", "gwpsid=" + sid + "; Path=/; HttpOnly");
            return new { ok = true, expired = !_paid.Contains(co.code), code = co.code };
        }

        private static object Fail(string error) { return new { ok = false, error = error }; }
    }
}
