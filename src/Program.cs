/*
 * Sets up WinForms rendering, initializes AppEnv before KeyMap reads its settings, then runs
 * MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace PritaTia
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppEnv.Init();
            KeyMap.LoadFrom(AppEnv.S.KeyMap);
            Application.Run(new MainForm());
        }
    }
}
