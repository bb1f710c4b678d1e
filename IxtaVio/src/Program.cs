using System;
using System.Windows.Forms;

namespace IxtaVio
{
    static class Program
    {
        internal static Settings Settings;
        internal static Client client;
        internal static TrayIcon TrayIcon;

        [STAThread]
        static void Main()
        {
            Settings = new Settings();

            Splash splash = new Splash();
            splash.ShowDialog();
            uint license = LicenseForm.ValidLicense(splash);
            splash.Close();

            if (license != 0)
                return;

            Run();
        }

        /// <summary>
        /// What follows the licence check: connects to the service, puts the icon in the tray and
        /// runs the message loop until the program ends.
        /// </summary>
        internal static void Run()
        {
            client = new Client();
            TrayIcon = new TrayIcon();
            Application.Run();
        }
    }
}
