/*
 * Runs Updater.Check against a feed folder reached by a file URI and signed with a fresh RSA key,
 * through three cases in turn: same version, newer but altered installer, newer and intact. The
 * second test records an expected version with UpdateOutcome and checks what the next read
 * reports.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EZmic.Tests
{
    public class UpdaterTests
    {
        // The engine in place: any versioned assembly under that name (here the program, 1.0.0).
        private static void PlaceEngine()
        {
            // Overwrites any earlier copy so each test starts from the same engine version.
            File.Copy(typeof(Updater).Assembly.Location, Path.Combine(Updater.AppDir, "EZMicServer.exe"), true);
        }

        [Fact]
        public void FetchesOnlyANewerVersion()
        {
            PlaceEngine();
            string feed = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(feed);
            var maker = new RSACryptoServiceProvider(2048);
            // Passing false exports only the public RSAKeyValue XML, which Check loads with
            // FromXmlString.
            string key = maker.ToXmlString(false);
            // The signature covers the bytes of "installer", so only a setup file with exactly
            // that content passes VerifyData.
            File.WriteAllBytes(Path.Combine(feed, "EZMicSetup.exe.sig"), maker.SignData(Encoding.UTF8.GetBytes("installer"), "SHA256"));
            int changed = 0;
            Updater.Changed += () => changed++;

            File.WriteAllText(Path.Combine(feed, "version.txt"), "1.0.0\n");
            // Offered 1.0.0 is not above installed 1.0.0, so Check returns before downloading the
            // installer and Changed is not raised.
            Updater.Check(new Uri(feed).AbsoluteUri, key);
            Assert.Null(Updater.ReadyVersion);
            Assert.Equal(0, changed);

            File.WriteAllText(Path.Combine(feed, "version.txt"), "1.2.0\n");
            // An installer that is not the one signed is not kept.
            File.WriteAllText(Path.Combine(feed, "EZMicSetup.exe"), "installer, altered");
            // 1.2.0 is newer, so the installer is fetched, but VerifyData fails; the thrown
            // exception is caught and logged, leaving ReadyVersion null.
            Updater.Check(new Uri(feed).AbsoluteUri, key);
            Assert.Null(Updater.ReadyVersion);
            Assert.Equal(0, changed);

            File.WriteAllText(Path.Combine(feed, "EZMicSetup.exe"), "installer");
            // Now the signature matches: the installer is written to InstallerPath, ReadyVersion
            // becomes "1.2.0" and Changed fires once.
            Updater.Check(new Uri(feed).AbsoluteUri, key);
            Assert.Equal("1.2.0", Updater.ReadyVersion);
            Assert.Equal(1, changed);
            Assert.Equal("installer", File.ReadAllText(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic", "update", "EZMicSetup.exe")));
        }

        [Fact]
        public void NextStartReportsTheOutcome()
        {
            PlaceEngine();
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic"));

            // Expecting 1.3.0 while 1.0.0 is in place reads as a failure; expecting 1.0.0 then
            // reads as updated, and a further Read returns false.
            UpdateOutcome.Expect("1.3.0");
            Assert.True(UpdateOutcome.Read());
            Assert.Equal("1.3.0", UpdateOutcome.Failed);
            Assert.Equal("1.0.0", UpdateOutcome.InstalledNow);

            UpdateOutcome.Expect("1.0.0");
            Assert.True(UpdateOutcome.Read());
            Assert.Equal("1.0.0", UpdateOutcome.Updated);
            Assert.True(UpdateOutcome.Fresh);
            Assert.False(UpdateOutcome.Read());
        }
    }
}
