/*
 * Tests moving an installed release to a newer one. Each installs a release with one /selftest
 * run, serves a newer release and runs /selftest again. They cover a patch that applies, a patch
 * that must fail and fall back to the full package, and version ordering. Each then checks that
 * App matches the new release byte for byte.
 */
using System.IO;
using Xunit;

namespace ComJalvolin.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void QuickPatchUpdatesAppWithoutTheFullPackage()
        {
            using (var box = new Sandbox())
            {
                string v1 = box.Release("1.0.0", "same.txt=same", "changed.txt=old", "removed.txt=gone");
                box.Serve("1.0.0", v1);
                box.Run("/selftest");
                string v2 = box.Release("1.1.0", "same.txt=same", "changed.txt=new", "sub/added.txt=added");
                box.Serve("1.1.0", v2, "1.0.0", v1);

                box.Run("/selftest");

                Assert.Contains("PATCH path: 1.0.0 -> 1.1.0", box.Log);
                Assert.Contains("patch: replaced 2 file(s), delete 1", box.Log);
                Assert.Contains("patch applied ok, version=1.1.0", box.Log);
                Assert.DoesNotContain("com-jalvolin-update.zip", box.Log);
                box.AssertAppIs(v2, "1.1.0");
            }
        }

        [Fact]
        public void FailedPatchFallsBackToTheFullPackage()
        {
            using (var box = new Sandbox())
            {
                string v1 = box.Release("1.0.0", "same.txt=same", "changed.txt=old");
                box.Serve("1.0.0", v1);
                box.Run("/selftest");
                string v2 = box.Release("1.1.0", "same.txt=same", "changed.txt=new");
                box.Serve("1.1.0", v2, "1.0.0", v1);
                // Editing same.txt, which the patch does not carry, leaves App differing from
                // 1.1.0 after patching. Verification then fails and the full package must be
                // installed.
                File.WriteAllText(Path.Combine(box.AppDir, "same.txt"), "edited");

                box.Run("/selftest");

                Assert.Contains("patch FAILED: verify: ", box.Log);
                Assert.Contains("install ok, version=1.1.0", box.Log);
                box.AssertAppIs(v2, "1.1.0");
                Assert.False(Directory.Exists(Path.Combine(box.DataDir, "App.new")));
                Assert.False(Directory.Exists(Path.Combine(box.DataDir, "App.old")));
            }
        }

        [Fact]
        public void NewerVersionByNumberGetsTheFullPackage()
        {
            using (var box = new Sandbox())
            {
                box.Serve("1.9.0", box.Release("1.9.0", "readme.txt=1.9"));
                box.Run("/selftest");
                string v110 = box.Release("1.10.0", "readme.txt=1.10");
                // As strings "1.10.0" sorts before "1.9.0", but by number 10 is greater than 9, so
                // only a numeric comparison installs it. No patch is served, so the full package
                // is used.
                box.Serve("1.10.0", v110);

                box.Run("/selftest");

                Assert.Contains("install ok, version=1.10.0", box.Log);
                box.AssertAppIs(v110, "1.10.0");
            }
        }
    }
}
