/*
 * Unit tests that hold Core's input checks, argument quoting, path checks, manifest parsing,
 * download copying, installation checks and settings helpers, plus two Launcher layout helpers, to
 * fixed inputs and expected outputs. Each fact makes its own temporary folders through
 * TestEnv.NewFolder. Sample and Message build a signed manifest and then alter it, so the message
 * ParseManifest refuses it with can be compared. Copy puts a part file on disk and hands
 * CopyResponse an in-memory Transfer, so resuming is tested without a server. Only the preview
 * fact leaves the process: it measures a Launcher on the UI thread and compares that size with the
 * PNG the executable writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SolleLin.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection run one after another, not in parallel, which matters
    /// because Core.Save writes preferences that other tests read back.
    /// </summary>
    [Collection("SolleLin")]
    public class CoreTests
    {
        /// <summary>
        /// xUnit makes a new instance for every fact, so Init runs before each one.
        /// </summary>
        public CoreTests() { TestEnv.Init(); }

        [Fact]
        public void PreviewWritesThePngOfTheWindow()
        {
            Size expected = Size.Empty;
            using (ManualResetEventSlim measured = new ManualResetEventSlim())
            {
                // The form is built and sized on the UI thread. form.Size is read after ClientSize
                // is set to 1440x810, so it includes whatever frame the form adds, and the preview
                // image has to match that outer size.
                TestEnv.OnUi(() => { using (Launcher form = new Launcher(true)) { form.ClientSize = new Size(1440, 810); expected = form.Size; } measured.Set(); });
                measured.Wait();
            }
            string shot = Path.Combine(TestEnv.NewFolder(), "shot.png");
            // The preview run must exit with 0 and leave the PNG at the given path; its remaining
            // arguments are "1.5" and the language "en".
            Assert.Equal(0, TestEnv.Run("SolleLin.exe", "--preview", shot, "1.5", "en"));
            using (Bitmap image = new Bitmap(shot)) Assert.Equal(expected, image.Size);
        }

        [Fact]
        public void ValidInputChecksNameAndPassword()
        {
            // These cases fix the rules. A name must be 3 to 16 characters: "ab" is refused, the
            // 17-character name is refused and the 12-character one passes. Letters, digits, '_',
            // '.' and '-' pass, while a space or 'ü' fails. A password needs at least 4 characters
            // and may not contain a tab. Null is refused for either argument instead of throwing.
            Assert.True(Core.ValidInput("Oyuncu_1.x-y", "abcd"));
            Assert.False(Core.ValidInput("ab", "abcd"));
            Assert.False(Core.ValidInput("abcdefghijklmnopq", "abcd"));
            Assert.False(Core.ValidInput("oyun cu", "abcd"));
            Assert.False(Core.ValidInput("oyuncü", "abcd"));
            Assert.False(Core.ValidInput("oyuncu", "abc"));
            Assert.False(Core.ValidInput("oyuncu", "ab\tcd"));
            Assert.False(Core.ValidInput(null, "abcd"));
            Assert.False(Core.ValidInput("oyuncu", null));
        }

        [Fact]
        public void QuoteAndArgumentsFollowTheWindowsRules()
        {
            // Every argument is wrapped in quotes. Backslashes that come before a quote are
            // doubled and the quote is escaped, so a\"b becomes "a\\\"b". A trailing backslash is
            // doubled so it cannot escape the closing quote. Backslashes anywhere else stay as
            // they are.
            Assert.Equal("\"a\\\\\\\"b\"", Core.Quote("a\\\"b"));
            Assert.Equal("\"C:\\d\\\\\"", Core.Quote("C:\\d\\"));
            Assert.Equal("\"a b\\c\"", Core.Quote("a b\\c"));
            Assert.Equal("127.0.0.1", Core.Address);
            string resource = Path.Combine("/oyun", "Resource");
            // Both --res and --datadir point at the game's Resource folder, built with
            // Path.Combine so the separator matches the platform. They are followed by the login
            // address, the user, the password, the fixed lobby and room switches, and the log
            // path, each quoted and joined with single spaces.
            Assert.Equal(string.Join(" ", new[] { "--res", resource, "--datadir", resource, "--login", "127.0.0.1", "ad", "gizli şifre",
                "--lobbyui", "--roommap", "421", "--netlog", "/l/x.log" }.Select(Core.Quote)), Core.Arguments("/oyun", "ad", "gizli şifre", "/l/x.log"));
        }

        [Fact]
        public void SafePathKeepsPathsInsideTheRoot()
        {
            string root = TestEnv.NewFolder();
            // A relative path with forward slashes maps to platform separators under the root.
            Assert.Equal(Path.Combine(root, "data", "ui", "a.json"), Core.SafePath(root, "data/ui/a.json"));
            // Each of these throws IOException: climbing out with "..", an absolute or
            // drive-relative path, Windows reserved device names even with an extension, a segment
            // ending in a dot or a space, and the empty string.
            foreach (string bad in new[] { "../x", "a/../../x", "/etc/passwd", "c:x", "CON", "data/nul.txt", "a./b", "a /b", "" })
                Assert.Throws<IOException>(() => Core.SafePath(root, bad));
        }

        /// <summary>
        /// The hashes are 64 lowercase hex characters; the "Invalid file" case below shows that
        /// uppercase hex is refused.
        /// </summary>
        static Manifest Sample()
        {
            return new Manifest { version = "2.1", files = new[] {
                new PatchFile { path = "a.bin", size = 3, sha256 = new string('a', 64) },
                new PatchFile { path = "data/b.bin", size = 4, sha256 = new string('b', 64) } } };
        }

        /// <summary>Signs the sample, changes it afterwards, and returns why ParseManifest refuses it.</summary>
        static string Message(Action<Manifest> change)
        {
            // The sample is signed and then deserialized, so the change is applied after signing
            // and the signature no longer matches the altered content.
            Manifest changed = Core.Json.Deserialize<Manifest>(TestEnv.Sign(Sample()));
            change(changed);
            return Assert.Throws<IOException>(() => Core.ParseManifest(Core.Json.Serialize(changed), "/oyun", TestEnv.PublicKey)).Message;
        }

        [Fact]
        public void ParseManifestChecksStructureAndSignature()
        {
            Manifest good = Core.ParseManifest(TestEnv.Sign(Sample()), "/oyun", TestEnv.PublicKey);
            Assert.Equal("2.1", good.version);
            Assert.Equal("data/b.bin", good.files[1].path);
            // Changing a file size, a hash or the version each breaks the signature, so all three
            // are covered by it.
            Assert.Equal("Invalid signature", Message(m => m.files[0].size = 4));
            Assert.Equal("Invalid signature", Message(m => m.files[1].sha256 = new string('c', 64)));
            Assert.Equal("Invalid signature", Message(m => m.version = "2.2"));
            // These changes also break the signature, yet the error is about the path or the hash
            // format. This shows ParseManifest checks structure before it checks the signature. An
            // upper-case path and the pending-update marker's own name are both refused as paths.
            Assert.Equal("Invalid path", Message(m => m.files[1].path = "A.BIN"));
            Assert.Equal("Invalid path", Message(m => m.files[1].path = Core.PendingUpdateFile));
            Assert.Equal("Invalid file", Message(m => m.files[1].sha256 = new string('B', 64)));
            // The same correctly signed text fails under Core.UpdateKey. That shows TestEnv's key
            // is not the key Core trusts for updates, which is what PatchTests relies on when
            // Update refuses the served manifest.
            Assert.Equal("Invalid signature", Assert.Throws<IOException>(() => Core.ParseManifest(TestEnv.Sign(Sample()), "/oyun", Core.UpdateKey)).Message);
        }

        /// <summary>
        /// held is written as the part file already on disk, and its length is passed as the resume
        /// offset. status and range stand in for the server's answer, body is what the server
        /// sends, and size is the expected full length. The method returns the part file's bytes
        /// afterwards.
        /// </summary>
        static byte[] Copy(int status, string range, string held, string body, long size)
        {
            string part = Path.Combine(TestEnv.NewFolder(), "a.indiriliyor");
            File.WriteAllText(part, held);
            using (Transfer t = new Transfer { Stream = new MemoryStream(Encoding.ASCII.GetBytes(body)), Status = status, Range = range })
                Core.CopyResponse(t, part, held.Length, size, n => { }, CancellationToken.None);
            return File.ReadAllBytes(part);
        }

        [Fact]
        public void CopyResponseResumesOnlyAMatchingRange()
        {
            // A 206 whose range starts at the 4 bytes held is appended: "0123" plus "456789". A
            // range starting at 3 is refused. A 200 replaces what was held with the full body.
            // Relative to the size of 10, an 11-byte body is "Oversized response" and a 9-byte
            // body is "Incomplete download".
            Assert.Equal("0123456789", Encoding.ASCII.GetString(Copy(206, "bytes 4-9/10", "0123", "456789", 10)));
            Assert.Throws<IOException>(() => Copy(206, "bytes 3-9/10", "0123", "3456789", 10));
            Assert.Equal("abcdefghij", Encoding.ASCII.GetString(Copy(200, null, "0123", "abcdefghij", 10)));
            Assert.Equal("Oversized response", Assert.Throws<IOException>(() => Copy(200, null, "", "abcdefghijk", 10)).Message);
            Assert.Equal("Incomplete download", Assert.Throws<IOException>(() => Copy(200, null, "", "abcdefghi", 10)).Message);
        }

        [Fact]
        public void IsGameAndCanLaunchCheckTheInstallation()
        {
            string root = TestEnv.NewFolder(), reason;
            // WriteGame lays down a whole installation again each time, so every check below
            // starts from a launchable game and changes just one thing.
            TestEnv.WriteGame(root, TestEnv.Pe(true));
            Assert.True(Core.CanLaunch(root, out reason));
            Assert.Equal("ready", reason);
            TestEnv.Write(root, Core.GameExe, TestEnv.Pe(false));
            Assert.False(Core.CanLaunch(root, out reason));
            Assert.Equal("incomplete", reason);
            TestEnv.WriteGame(root, TestEnv.Pe(true));
            // Emptying this one UI file is enough for IsGame to reject the folder.
            TestEnv.Write(root, "data/ui/FightUINew.json", new byte[0]);
            Assert.False(Core.IsGame(root));
            TestEnv.WriteGame(root, TestEnv.Pe(true));
            // The marker blocks launching whatever it contains; here it holds only "{}".
            File.WriteAllText(Path.Combine(root, Core.PendingUpdateFile), "{}");
            Assert.False(Core.CanLaunch(root, out reason));
            Assert.Equal("pendingupdate", reason);
        }

        [Fact]
        public void GameOptionsAreEditedReadAndWritten()
        {
            Preferences windowed = new Preferences { Fullscreen = false, Width = 1280, Height = 720 };
            // The first width line is replaced in place (800 becomes 1280). The duplicate
            // width=900 is kept as it is. The blank line is dropped. The missing display_mode=0,
            // for windowed, and height are appended. The output uses \r\n.
            Assert.Equal("a=1\r\nwidth=1280\r\nwidth=900\r\ndisplay_mode=0\r\nheight=720\r\n", Core.EditIni("a=1\r\nwidth=800\r\nwidth=900\r\n\r\n", windowed));
            // With display_mode=0 nothing changes. With display_mode=1 the screen's width and
            // height are added, keeping the input's \n endings. A 320x200 screen leaves the text
            // untouched.
            Assert.Equal("display_mode=0\nwidth=800\n", Core.DisplayForStart("display_mode=0\nwidth=800\n", 1920, 1080));
            Assert.Equal("display_mode=1\nwidth=1920\nheight=1080\n", Core.DisplayForStart("display_mode=1\n", 1920, 1080));
            Assert.Equal("display_mode=1\n", Core.DisplayForStart("display_mode=1\n", 320, 200));

            Preferences p = new Preferences { GameDir = TestEnv.NewFolder() };
            string ini = Path.Combine(p.GameDir, "ayarlar.ini");
            // display_mode=2 reads as fullscreen. A width of 100 makes both sizes fall back to
            // 1280x720, even though the height of 768 was usable. In the second file,
            // display_mode=0 with 1024x768 is kept as given.
            File.WriteAllText(ini, "display_mode=2\nwidth=100\nheight=768\n");
            Core.ReadGameOptions(p);
            Assert.Equal(new object[] { true, 1280, 720 }, new object[] { p.Fullscreen, p.Width, p.Height });
            File.WriteAllText(ini, "display_mode=0\nwidth=1024\nheight=768\n");
            Core.ReadGameOptions(p);
            Assert.Equal(new object[] { false, 1024, 768 }, new object[] { p.Fullscreen, p.Width, p.Height });

            p.Width = 800; p.Height = 600;
            // The file is made read-only first; SaveGameOptions and PrepareDisplay still rewrite
            // it, and each keeps that file's existing line endings.
            File.SetAttributes(ini, FileAttributes.ReadOnly);
            Core.SaveGameOptions(p);
            Assert.Equal("display_mode=0\nwidth=800\nheight=600\n", File.ReadAllText(ini));
            File.WriteAllText(ini, "display_mode=1\r\n");
            File.SetAttributes(ini, FileAttributes.ReadOnly);
            Core.PrepareDisplay(p.GameDir, 1920, 1080);
            Assert.Equal("display_mode=1\r\nwidth=1920\r\nheight=1080\r\n", File.ReadAllText(ini));
        }

        [Fact]
        public void LoadAndSaveKeepAndNormalizeSettings()
        {
            string game = TestEnv.NewFolder(), here = TestEnv.NewFolder();
            TestEnv.WriteGame(game, TestEnv.Pe(true));
            // Save takes no folder, while Load is given one; when the saved GameDir holds a game,
            // every value comes back as saved.
            Core.Save(new Preferences { UserName = "oyuncu", GameDir = game, Language = "en", Width = 1024, Height = 768, Fullscreen = false });
            Preferences p = Core.Load(here);
            Assert.Equal(new object[] { "oyuncu", game, "en", 1024, 768, false }, new object[] { p.UserName, p.GameDir, p.Language, p.Width, p.Height, p.Fullscreen });
            // A GameDir of "oyun", which holds no game, comes back as the full path of the folder
            // given to Load. The unknown language "de" becomes "tr". A width of 100 resets the
            // size to 1280x720.
            Core.Save(new Preferences { GameDir = "oyun", Language = "de", Width = 100, Height = 768 });
            p = Core.Load(here);
            Assert.Equal(new object[] { Path.GetFullPath(here), "tr", 1280, 720 }, new object[] { p.GameDir, p.Language, p.Width, p.Height });
        }

        [Fact]
        public void WindowBoundsAndFrameHitTestFollowTheirExamples()
        {
            // A 1440x810 window that does not fit the 1366x728 area is clipped to that area. A
            // 960x540 window in a 1920x1040 area is centred at ((1920-960)/2, (1040-540)/2), which
            // is (480, 250).
            Assert.Equal(new Rectangle(0, 0, 1366, 728), Launcher.WindowBoundsForScreen(new Rectangle(0, 0, 1440, 810), new Rectangle(0, 0, 1366, 728)));
            Assert.Equal(new Rectangle(480, 250, 960, 540), Launcher.WindowBoundsForScreen(new Rectangle(0, 0, 960, 540), new Rectangle(0, 0, 1920, 1040)));
            Size size = new Size(960, 540);
            Point[] points = { new Point(0, 0), new Point(959, 0), new Point(0, 539), new Point(959, 539), new Point(0, 100), new Point(959, 100),
                new Point(100, 0), new Point(100, 539), new Point(100, 20), new Point(100, 100) };
            // With a border of 6 and a caption of 28, the corners give 13, 14, 16 and 17
            // (top-left, top-right, bottom-left, bottom-right). The left, right, top and bottom
            // edges give 10, 11, 12 and 15. A point 20 pixels down in the caption strip gives 2,
            // and the interior gives 1.
            Assert.Equal(new[] { 13, 14, 16, 17, 10, 11, 12, 15, 2, 1 }, points.Select(x => Launcher.FrameHitTest(x, size, 6, 28, false)));
            // With the last argument true, the border no longer gives its own codes. The top-left
            // corner and the top edge count as caption (2), while the left edge and the bottom
            // edge count as interior (1).
            Assert.Equal(new[] { 2, 2, 1, 1 }, new[] { points[0], points[6], points[4], points[7] }.Select(x => Launcher.FrameHitTest(x, size, 6, 28, true)));
        }
    }
}
