/*
 * Entry point: sets up Windows Forms rendering and runs one WizardForm until it closes, passing
 * true when any argument is /uninstall in any letter case, as the registered UninstallString
 * supplies.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SirenSetup
{
    static class Program
    {
        /// <summary>Setup; with /uninstall, as Uninstall.exe starts it, the uninstaller.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WizardForm(args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase))));
        }
    }
}
