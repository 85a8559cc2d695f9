/*
 * A fixed-size modal list dialog that reports which row was chosen. Built from an ArrayList of app
 * dictionaries, it lists each entry's name and maps the chosen row back to that entry's id.
 * Chooser shows the plain-string form and turns anything but OK into -1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GwpLogin
{
    // 列表选择对话框：选程序、重名公司、在线电脑
    internal class PickForm : Form
    {
        private readonly ListBox _list;
        /// <summary>
        /// Only the app-list constructor sets this list, so PickedId needs that constructor.
        /// </summary>
        private readonly ArrayList _apps;

        /// <summary>
        /// Names reads every entry's name while the list box is filled, before _apps is assigned,
        /// so each dictionary needs a name key.
        /// </summary>
        public PickForm(ArrayList apps) : this("选择程序", "要打开哪个？", Names(apps))
        {
            _apps = apps;
        }

        public PickForm(string title, string prompt, IEnumerable<string> items)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 260);
            Label label = new Label { Text = prompt, Bounds = new Rectangle(12, 10, 296, 20) };
            _list = new ListBox { Bounds = new Rectangle(12, 34, 296, 176) };
            foreach (string item in items) _list.Items.Add(item);
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            // Setting DialogResult on a modal form closes it, so a double-click confirms just like
            // the OK button.
            _list.DoubleClick += (s, e) => DialogResult = DialogResult.OK;
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(140, 222, 80, 28) };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(228, 222, 80, 28) };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { label, _list, ok, cancel });
        }

        public int PickedIndex
        {
            get { return _list.SelectedIndex; }
        }

        public string PickedId
        {
            // The rows were added in _apps order, so the selected index picks the matching
            // dictionary, and its id is turned into a string.
            get { return Convert.ToString(((Dictionary<string, object>)_apps[PickedIndex])["id"]); }
        }

        private static IEnumerable<string> Names(ArrayList apps)
        {
            foreach (Dictionary<string, object> a in apps) yield return Convert.ToString(a["name"]);
        }
    }

    internal static class Chooser
    {
        // 返回所选序号；取消为 -1
        public static int PickOne(string title, string prompt, List<string> items)
        {
            using (PickForm f = new PickForm(title, prompt, items))
                return f.ShowDialog() == DialogResult.OK ? f.PickedIndex : -1;
        }
    }
}
