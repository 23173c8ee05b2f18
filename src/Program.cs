/*
 * Reads the /selftest, /uninstall and /pace:N switches, matching them case-insensitively and
 * ignoring any other argument, then runs a Launcher form with them on the STA thread that Windows
 * Forms needs.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace ComJalvolin
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool selftest = false;
            bool uninstall = false;
            int pace = 0;
            foreach (string a in args)
            {
                if (string.Equals(a, "/selftest", StringComparison.OrdinalIgnoreCase))
                {
                    selftest = true;
                }
                else if (string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    uninstall = true;
                }
                else if (a.StartsWith("/pace:", StringComparison.OrdinalIgnoreCase))
                {
                    // TryParse sets pace to 0 when the text after the colon is not an integer, so
                    // "/pace:abc" gives 0. With several /pace switches the last one wins.
                    int.TryParse(a.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out pace);
                }
            }
            Application.Run(new Launcher(selftest, pace, uninstall));
        }
    }
}
