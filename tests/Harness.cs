using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GwpLogin.Tests
{
    // stubs/ first on PATH, a data folder and a stand-in log of the tests' own, server.txt written before each window
    internal static class Harness
    {
        private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "gwplogin-tests");
        private static readonly string Log = Path.Combine(Scratch, "stubs.log");

        static Harness()
        {
            // Climbs from the test output folder toward the root until a parent holding a stubs
            // folder is found.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            // Prepending makes a stub win over a real program of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("GWP_STUB_LOG", Log);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Scratch);
            // Exceptions thrown in form handlers reach the test instead of the WinForms error
            // dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        // a fresh start: no saved company or account, nothing launched, server.txt at the port given
        public static void Reset(int port)
        {
            if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
            Directory.CreateDirectory(Scratch);
            // Written beside the binaries rather than in Scratch, so the delete above does not
            // touch it.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt"), "http://127.0.0.1:" + port);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS choose an unused port, which is read back and released
            // for the test's server.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static LoginForm Open()
        {
            LoginForm f = new LoginForm();
            f.Show();
            return f;
        }

        public static T Get<T>(LoginForm f, string field)
        {
            return (T)typeof(LoginForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        public static string Status(LoginForm f)
        {
            return Get<Label>(f, "_status").Text;
        }

        public static void Login(LoginForm f)
        {
            Get<Button>(f, "_btn").PerformClick();
        }

        public static void SwitchMode(LoginForm f)
        {
            // LinkLabel has no PerformClick, so its protected OnClick is invoked directly.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<LinkLabel>(f, "_modeLink"), new object[] { EventArgs.Empty });
        }

        public static void Account(LoginForm f, string user, string pass, bool remember)
        {
            Get<TextBox>(f, "_user").Text = user;
            Get<TextBox>(f, "_pass").Text = pass;
            Get<CheckBox>(f, "_remember").Checked = remember;
        }

        // what the host programs' stand-ins were given, then cleared; waits a little for a started script
        public static string Launched()
        {
            // Waits up to 30 × 100 ms = 3 s for a stub to create the log, then 200 ms more so it
            // can finish writing.
            for (int i = 0; i < 30 && !File.Exists(Log); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            if (!File.Exists(Log)) return "";
            string s = File.ReadAllText(Log);
            // Deleting the log means the next call sees only later launches.
            File.Delete(Log);
            return s;
        }

        // answers the next dialog of type T as a person would, once it shows
        public static void OnDialog<T>(Action<T> answer) where T : Form
        {
            // A WinForms timer ticks on the UI thread, including inside a modal dialog's loop.
            // That is why it must be armed before the click that opens the dialog.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                T dlg = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (dlg == null) return;
                // Stopping before answering ensures one dialog is answered only once.
                t.Stop();
                t.Dispose();
                answer(dlg);
            };
            t.Start();
        }

        public static void Click(Form dlg, string text)
        {
            dlg.Controls.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        // picks line `index` of the next PickForm (the account path's app chooser or Chooser's list); -1 cancels it
        public static void Pick(int index)
        {
            OnDialog<PickForm>(d =>
            {
                if (index >= 0) d.Controls.OfType<ListBox>().First().SelectedIndex = index;
                Click(d, index >= 0 ? "确定" : "取消");
            });
        }
    }
}
