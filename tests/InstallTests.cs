using System.Diagnostics;
using System.IO;
using Xunit;

namespace ComJalvolin.Tests
{
    public class InstallTests
    {
        [Fact]
        public void FirstInstallUnpacksRegistersAndMakesShortcuts()
        {
            using (var box = new Sandbox())
            {
                // The package holds one top folder, which the launcher takes as App.
                string release = box.Release("1.0.0/COM-JALVOLIN", "readme.txt=hello", "data/a.dat=one");
                // Serving the parent folder puts the release under one top folder in the zip.
                // AssertAppIs compares App with that inner folder, so the launcher must strip the
                // top level.
                box.Serve("1.0.0", Path.GetDirectoryName(release));

                box.Run("/selftest");

                box.AssertAppIs(release, "1.0.0");
                Assert.EndsWith("RESULT: SELFTEST OK (ข้ามการเปิดแอปจริง)", box.Log.TrimEnd());
                Assert.True(File.Exists(Path.Combine(box.DataDir, "COM-JALVOLIN.exe")));
                var entry = box.UninstallEntry();
                Assert.Equal("1.0.0", entry["DisplayVersion"]);
                Assert.EndsWith("/uninstall", entry["UninstallString"]);
                // Any log line that starts with "shortcut" must go on with " ->". Anything else
                // after "shortcut" fails the test.
                Assert.DoesNotMatch("(?m)^shortcut(?! ->)", box.Log);
                Assert.True(File.Exists(Path.Combine(box.Home, "Desktop", "torsadex COM-JALVOLIN.lnk")));
                // The launcher runs with HOME set to the sandbox's home and Work as its working
                // folder, so the shortcuts land there.
                Assert.True(File.Exists(Path.Combine(box.Work, "torsadex COM-JALVOLIN.lnk")));
                Assert.Contains("arguments=/uninstall\n", File.ReadAllText(Path.Combine(box.Work, "ถอนการติดตั้ง torsadex COM-JALVOLIN.lnk")));
            }
        }

        [Fact]
        public void StartLaunchesTheApp()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.0.0", box.Release("1.0.0"));

                string output = box.Run();

                Assert.Contains("COM-JALVOLIN User started in " + box.AppDir, output);
                Assert.Contains("RESULT: LAUNCHED", box.Log);
            }
        }

        [Fact]
        public void UpToDateAppDownloadsNothing()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.0.0", box.Release("1.0.0"));
                box.Run("/selftest");

                box.Run("/selftest");

                Assert.Contains("app present=True local version=1.0.0", box.Log);
                Assert.DoesNotContain("download", box.Log);
                Assert.Contains("RESULT: SELFTEST OK", box.Log);
            }
        }

        [Fact]
        public void OfflineStartsTheInstalledAppAndRefusesAFirstInstall()
        {
            using (var box = new Sandbox())
            {
                // Nothing has been served yet, so no one listens on the port. The launcher stays
                // open once it logs its verdict, and RunUntilLog waits for "RESULT:" and then
                // kills it.
                box.RunUntilLog("RESULT:");
                Assert.Contains("RESULT: offline + no app -> stop", box.Log);
                Assert.False(Directory.Exists(box.AppDir));

                box.Serve("1.0.0", box.Release("1.0.0"));
                box.Run("/selftest");
                // With the server stopped, the second run can't fetch the manifest but still finds
                // the app that the first run installed.
                box.Stop();
                box.Run("/selftest");

                Assert.Contains("manifest FAIL", box.Log);
                Assert.Contains("RESULT: SELFTEST OK", box.Log);
            }
        }

        [Fact]
        public void PackageThatDoesNotMatchTheManifestIsRefused()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.0.0", box.Release("1.0.0"));
                string zip = Path.Combine(box.Www, "update", "COM-JALVOLIN-1.0.0.zip");
                byte[] bytes = File.ReadAllBytes(zip);
                // Every bit of the middle byte is flipped, for example byte 500 of a 1000-byte
                // zip. This happens after version.json recorded the zip's size and SHA-256, so the
                // size still matches and only the hash check can catch it.
                bytes[bytes.Length / 2] ^= 0xff;
                File.WriteAllBytes(zip, bytes);

                box.RunUntilLog("FATAL");

                Assert.Contains("sha256 expect=", box.Log);
                Assert.False(Directory.Exists(box.AppDir));
            }
        }

        [Fact]
        public void PackageWithoutTheAppLeavesTheInstalledOne()
        {
            using (var box = new Sandbox())
            {
                string release = box.Release("1.0.0", "readme.txt=one");
                box.Serve("1.0.0", release);
                box.Run("/selftest");
                string broken = box.Release("2.0.0", "readme.txt=two");
                // The newer release is published without the app executable while 1.0.0 stays
                // installed, so the launcher must refuse it and keep the old App.
                File.Delete(Path.Combine(broken, "COM-JALVOLIN User.exe"));
                box.Serve("2.0.0", broken);

                box.RunUntilLog("FATAL", "/selftest");

                Assert.Contains("ไม่พบ COM-JALVOLIN User.exe ในแพ็กเกจ", box.Log);
                box.AssertAppIs(release, "1.0.0");
            }
        }

        [Fact]
        public void EscapeCancelsAndInstallsNothing()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.0.0", box.Release("1.0.0"));
                // Start returns at once and leaves the launcher running, so the key press can
                // reach its window.
                Process launcher = box.Start("/pace:60000");

                // Waits for a visible window titled exactly with the launcher's name, focuses it
                // and sends Escape.
                Xdotool("search --sync --onlyvisible --name ^COM-JALVOLIN$ windowfocus --sync key Escape");

                Assert.True(launcher.WaitForExit(5000), "the window did not close after Escape");
                Assert.False(Directory.Exists(box.AppDir));
            }
        }

        /// <summary>
        /// coreutils timeout ends xdotool after 30 seconds with exit code 124. That fails the
        /// assertion below instead of hanging the test.
        /// </summary>
        static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
