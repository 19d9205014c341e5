/*
 * Checks the portable update path. It tests when an update manifest counts as newer and well
 * formed. It tests that a payload replaces the program file and is rolled back if launching fails.
 * It tests that Apply, given malformed arguments, returns in time and leaves no matching files
 * next to the executable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Garlavex.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// H is 64 hex digits, and H63 is one digit short of it.
        /// </summary>
        const string I = "0.4.10.0", H63 = "0123456789abcdef0123456789abcdef0123456789ABCDEF0123456789ABCDE", H = H63 + "F";
        const string G = "0123456789abcdef0123456789abcdef", Apply = PortableUpdate.ApplyMode;

        /// <summary>
        /// Only a three-part version above the installed one counts as newer. It also needs a
        /// 64-character hex hash and a size from 1 up to 50L &lt;&lt; 20, which is 52,428,800
        /// bytes. These fail: an equal version, an extra part, only two parts, a leading zero, a
        /// letter, a short hash, a hash with a non-hex character or a newline, a null hash, one
        /// byte over the limit, and a size of zero.
        /// </summary>
        [Theory]
        [InlineData(I, "0.4.9", H, 1, false)]
        [InlineData(I, "0.4.10", H, 1, false)]
        [InlineData(I, "0.4.11", H, 1, true)]
        [InlineData(I, "0.5.0", H, 50L << 20, true)]
        [InlineData(I, "0.4.11.1", H, 1, false)]
        [InlineData(I, "0.5", H, 1, false)]
        [InlineData(I, "0.4.011", H, 1, false)]
        [InlineData(I, "0.4.x", H, 1, false)]
        [InlineData(I, "0.4.11", H63, 1, false)]
        [InlineData(I, "0.4.11", "g" + H63, 1, false)]
        [InlineData(I, "0.4.11", H + "\n", 1, false)]
        [InlineData(I, "0.4.11", null, 1, false)]
        [InlineData(I, "0.4.11", H, (50L << 20) + 1, false)]
        [InlineData(I, "0.4.11", H, 0, false)]
        [InlineData("1.2.3.7", "1.2.3", H, 1, false)]
        public void OfferedOnlyWhenNewerAndWellFormed(string installed, string version, string hash, long size, bool newer)
        {
            var manifest = new UpdateManifest { Version = version, Sha256 = hash, Size = size };
            Assert.Equal(newer, manifest.IsNewerThan(new Version(installed)));
        }

        [Fact]
        public void ReplaceKeepsThePayloadOnlyWhenTheLaunchSucceeds()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Ui.Data, "update")).FullName;
            string payload = Path.Combine(folder, "p.exe"), target = Path.Combine(folder, "t.exe"), backup = Path.Combine(folder, "b.exe");
            File.WriteAllText(target, "old"); File.WriteAllText(payload, "new");
            // On success the launch callback already sees the new content in place. Afterwards
            // neither the backup nor the payload file remains.
            PortableUpdate.ReplaceAndLaunch(payload, target, backup, () => Assert.Equal("new", File.ReadAllText(target)));
            Assert.Equal("new", File.ReadAllText(target));
            Assert.False(File.Exists(backup) || File.Exists(payload));
            // The failing launch may leave the new target or delete it. Either way the same
            // exception must come out, the earlier content must be back, and no backup may remain.
            foreach (bool deleteNew in new[] { false, true }) {
                File.WriteAllText(payload, "newer");
                var failure = new IOException();
                Assert.Same(failure, Assert.Throws<IOException>(() => PortableUpdate.ReplaceAndLaunch(payload, target, backup, () => {
                    if (deleteNew) File.Delete(target);
                    throw failure;
                })));
                Assert.Equal("new", File.ReadAllText(target));
                Assert.False(File.Exists(backup));
            }
        }

        /// <summary>
        /// The rows vary the arguments after the mode: too few values, a second value of x or 0, a
        /// dashed identifier in place of the 32-digit one, a relative path and a non-exe name.
        /// </summary>
        [Theory]
        [InlineData(Apply, "1")]
        [InlineData(Apply, "x", G, "EvvaTra.exe", H)]
        [InlineData(Apply, "0", G, "EvvaTra.exe", H)]
        [InlineData(Apply, "1", "01234567-89ab-cdef-0123-456789abcdef", "EvvaTra.exe", H)]
        [InlineData(Apply, "1", G, "../EvvaTra.exe", H)]
        [InlineData(Apply, "1", G, "EvvaTra.dll", H)]
        [InlineData(Apply, "1", G, "EvvaTra.exe", H)]
        public async Task ApplyRefusesForeignArguments(params string[] args)
        {
            // Aside: a broken check would end in a modal MessageBox.
            var apply = Task.Run(() => PortableUpdate.Apply(args));
            // Apply runs on the thread pool and must finish within 20 seconds. Awaiting it
            // afterwards rethrows anything it threw.
            Assert.Same(apply, await Task.WhenAny(apply, Task.Delay(20000))); await apply;
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath), ".quaritia-*"));
        }
    }
}
