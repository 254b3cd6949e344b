/*
 * Alternates login and workstation: each pass shows a fresh login dialog, and only a workstation
 * that sets NeedsRelogin loops back.
 */
using System.Windows.Forms;
namespace JalreLor;
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        while (true)
        {
            using var login = new LoginForm();
            // Cancelling, or closing without a session, ends the program.
            if (login.ShowDialog() != DialogResult.OK || login.Session is null) break;
            var atc = new AtcForm(login.Session);
            Application.Run(atc);
            if (!atc.NeedsRelogin) break;
        }
    }
}
