/*
 * Starts the app with the login window as main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace GwpLogin
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new LoginForm());
        }
    }
}
