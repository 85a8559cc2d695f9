/*
 * An expired-service dialog that signs in again with the name and password it was given on each
 * action. The pay link puts the returned code into a payment page URL and opens it. The check
 * button closes the dialog as OK, with Renewed set, once a sign-in succeeds without an expired
 * flag. Any failure only rewrites the red status line and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GwpLogin
{
    // 到期续费：打开续费页面；付款后重新登录检查，不再到期才算续费成功
    internal class RenewForm : Form
    {
        private readonly string _serverBase, _user, _pass;
        private readonly Label _status;

        public bool Renewed { get; private set; }

        public RenewForm(string serverBase, string user, string pass)
        {
            _serverBase = serverBase; _user = user; _pass = pass;
            Text = "服务已到期";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 180);
            Label msg = new Label { Text = "您的云平台服务已到期，续费后即可继续使用。", Bounds = new Rectangle(20, 20, 320, 20) };
            LinkLabel pay = new LinkLabel { Text = "打开续费页面（扫码付款）→", Bounds = new Rectangle(20, 52, 320, 20) };
            pay.Click += (s, e) => OpenPayPage();
            Button check = new Button { Text = "已付款，重新检查", Bounds = new Rectangle(20, 88, 150, 32) };
            check.Click += (s, e) => CheckAgain();
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(260, 88, 80, 32) };
            _status = new Label { ForeColor = Color.FromArgb(0xD6, 0x45, 0x41), Bounds = new Rectangle(20, 134, 320, 36) };
            CancelButton = cancel;
            Controls.AddRange(new Control[] { msg, pay, check, cancel, _status });
        }

        private void OpenPayPage()
        {
            try { Process.Start(_serverBase.Replace(":8090", "") + "/qpay.html?c=" + Convert.ToString(Login()["code"])); }
            catch (Exception ex) { _status.Text = "打开续费页面失败：" + ex.Message; }
        }

        private void CheckAgain()
        {
            try
            {
                Dictionary<string, object> d = Login();
                // A missing expired key counts as not expired, so ok true with expired absent or
                // false is enough to count as renewed.
                if (Convert.ToBoolean(d["ok"]) && !(d.ContainsKey("expired") && Convert.ToBoolean(d["expired"]))) { Renewed = true; DialogResult = DialogResult.OK; return; }
                _status.Text = d.ContainsKey("error") ? Convert.ToString(d["error"]) : "还未续费成功，付款后请再检查";
            }
            catch (Exception ex) { _status.Text = "连接服务器失败：" + ex.Message; }
        }

        private Dictionary<string, object> Login()
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Percent-escaping keeps an &, = or space in the name or password from splitting
                // the form body; the machine name goes as deviceId.
                string res = wc.UploadString(_serverBase + "/api/auth/login", "loginName=" + Uri.EscapeDataString(_user) + "&password=" + Uri.EscapeDataString(_pass) + "&deviceId=" + Uri.EscapeDataString(Environment.MachineName));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(res);
            }
        }
    }
}
