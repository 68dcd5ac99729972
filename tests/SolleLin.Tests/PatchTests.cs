/*
 * Integration tests that run Core's install, update, download and news calls against a PatchServer
 * serving a release of version 3.0 built by TestEnv.Release. Each fact opens the server in a using
 * block, so it is gone once the block ends, which is how the offline case is reached.
 * TestEnv.ServedManifest and TestEnv.Install lay down a full game. Core.Update and Core.Download
 * report progress through callbacks that the tests record to check which steps and requests
 * happened. The update command is also run as a separate process, and its log and exit code are
 * compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SolleLin.Tests
{
    [Collection("SolleLin")]
    public class PatchTests
    {
        /// <summary>
        /// Field initializers run for each new test instance and before the constructor body, so
        /// every fact gets a fresh release and an empty root, made before TestEnv.Init runs.
        /// </summary>
        readonly string release = TestEnv.Release("3.0", TestEnv.Pe(true)), root = TestEnv.NewFolder();

        public PatchTests() { TestEnv.Init(); }

        [Fact]
        public void InstallThenUpdateTakesTheVersionFastPath()
        {
            using (new PatchServer(release))
            {
                Manifest m = TestEnv.ServedManifest(root);
                Assert.True(TestEnv.Install(root, m, CancellationToken.None));
                // After a full install every file matches its manifest hash and the pending marker
                // is gone.
                foreach (PatchFile f in m.files) Assert.Equal(f.sha256, Core.Hash(Path.Combine(root, f.path), CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(root, Core.PendingUpdateFile)));
                Assert.True(Core.IsGame(root));
                List<string> steps = new List<string>();
                Assert.True(Core.Update(root, (key, pct) => steps.Add(key), CancellationToken.None));
                // Right after the install, Update reports only these two keys. So when the
                // installed version equals the served one, no file is checked or downloaded.
                Assert.Equal(new[] { "manifest", "updated" }, steps);
            }
        }

        [Fact]
        public void UpdateRefusesAManifestNotSignedWithTheMakersKey()
        {
            using (new PatchServer(release))
            {
                string last = null;
                // The served manifest is signed with TestEnv's key, not Core.UpdateKey, so Update
                // stops with "updateerror" before anything is written into root.
                Assert.False(Core.Update(root, (key, pct) => last = key, CancellationToken.None));
                Assert.Equal("updateerror", last);
                Assert.Empty(Directory.GetFileSystemEntries(root));
            }
        }

        [Fact]
        public void DownloadResumesAGoodPartFileAndRestartsABadOne()
        {
            using (new PatchServer(release))
            {
                // Single requires exactly one file over 131072 bytes. Its first 1000 bytes become
                // the part file.
                PatchFile large = TestEnv.ServedManifest(root).files.Single(f => f.size > 131072);
                byte[] held = File.ReadAllBytes(Path.Combine(release, "files", large.path)).Take(1000).ToArray();
                string target = Path.Combine(root, large.path);
                foreach (bool good in new[] { true, false })
                {
                    // The first pass XORs the first byte with 0, keeping a correct prefix. The
                    // second pass flips its lowest bit, so the held bytes no longer match the
                    // file.
                    held[0] ^= (byte)(good ? 0 : 1);
                    TestEnv.Write(root, large.path + ".indiriliyor", held);
                    List<string> requests = new List<string>();
                    // Fetch is wrapped so each request's offset and status are logged. With the
                    // good prefix, one resumed request at 1000 answered 206 is enough. With the
                    // bad one, the resumed copy is followed by a full request from 0 answered 200,
                    // after which the file still ends up with the right hash.
                    Core.Download(root, large, (p, o) =>
                    {
                        Transfer t = Core.Fetch(p, o, CancellationToken.None);
                        requests.Add(o + " " + t.Status);
                        return t;
                    }, n => { }, CancellationToken.None);
                    Assert.Equal(good ? new[] { "1000 206" } : new[] { "1000 206", "0 200" }, requests);
                    Assert.Equal(large.sha256, Core.Hash(target, CancellationToken.None));
                    Assert.False(File.Exists(target + ".indiriliyor"));
                }
            }
        }

        [Fact]
        public void CancelKeepsThePartFileAndThePendingMarker()
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            using (new PatchServer(release))
            {
                Manifest m = TestEnv.ServedManifest(root);
                // Cancelling at the first download progress above zero makes Install throw
                // OperationCanceledException. The large file's part file is left with data, and
                // the pending marker still blocks launching.
                Assert.Throws<OperationCanceledException>(() => TestEnv.Install(root, m, cancel.Token, (key, pct) => { if (key == "downloading" && pct > 0) cancel.Cancel(); }));
                Assert.True(new FileInfo(Path.Combine(root, "Resource/buyuk dosya.bin.indiriliyor")).Length > 0);
                string reason;
                Assert.False(Core.CanLaunch(root, out reason));
                Assert.Equal("pendingupdate", reason);
            }
        }

        [Fact]
        public void NewsIsServedAndAStoppedServerIsOffline()
        {
            // While the server runs, News returns the release's text. Once it is disposed, Update
            // reports "offline" and News returns an empty string instead of throwing.
            using (new PatchServer(release)) Assert.Equal("Sezon 3.0 başladı.", Core.News(CancellationToken.None));
            string last = null;
            Assert.False(Core.Update(root, (key, pct) => last = key, CancellationToken.None));
            Assert.Equal("offline", last);
            Assert.Equal("", Core.News(CancellationToken.None));
        }

        [Fact]
        public void UpdateCommandLogsTheResultAndExitsWithIt()
        {
            string empty = TestEnv.NewFolder(), log = Path.Combine(TestEnv.NewFolder(), "guncelleme.log");
            using (new PatchServer(release))
            {
                Assert.True(TestEnv.Install(root, TestEnv.ServedManifest(root), CancellationToken.None));
                // Over the installed root the command exits with 0 and ends its log with "SONUC
                // True". Over an empty folder it exits with 1 and logs "SONUC False", appending to
                // the same log.
                Assert.Equal(0, TestEnv.Run("SolleLin.exe", "--update", root, log));
                Assert.EndsWith(" s SONUC True", File.ReadAllLines(log).Last());
                Assert.Equal(1, TestEnv.Run("SolleLin.exe", "--update", empty, log));
                Assert.EndsWith(" s SONUC False", File.ReadAllLines(log).Last());
            }
        }
    }
}
