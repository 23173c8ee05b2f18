/*
 * Installs a release, then runs the installed copy of the launcher with /uninstall. It checks that
 * the uninstall entry, the shortcuts and App are gone, and finally the data folder.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ComJalvolin.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallRemovesEverythingItInstalled()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.0.0", box.Release("1.0.0"));
                box.Run("/selftest");
                Assert.NotNull(box.UninstallEntry());
                // Run now starts the copy in the data folder rather than the one built beside the
                // tests.
                box.Launcher = Path.Combine(box.DataDir, "COM-JALVOLIN.exe");

                box.Run("/uninstall", "/selftest");

                Assert.Null(box.UninstallEntry());
                Assert.False(File.Exists(Path.Combine(box.Home, "Desktop", "torsadex COM-JALVOLIN.lnk")));
                Assert.Empty(Directory.GetFiles(box.Work));
                Assert.False(Directory.Exists(box.AppDir));
                // The data folder may be removed only after the launcher exits, so it is polled
                // for up to 10 seconds.
                var sw = Stopwatch.StartNew();
                while (Directory.Exists(box.DataDir) && sw.ElapsedMilliseconds < 10000) Thread.Sleep(200);
                Assert.False(Directory.Exists(box.DataDir), "the data folder was not removed after the launcher exited");
            }
        }
    }
}
