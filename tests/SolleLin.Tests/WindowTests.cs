/*
 * The constructor starts a server for a 4.0 release, installs it into a new folder, saves
 * preferences pointing there in Turkish, and then creates the form on the UI thread. It waits
 * until the startup check reports up to date and enables Play, so every fact starts from that
 * state. The tests never touch controls directly: On and Do marshal work onto the UI thread with
 * Invoke, Field reads private Launcher fields by reflection, and Until polls a condition there.
 * Dispose closes the form unless a test already did, waits for the message loop to end, and stops
 * the server last.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SolleLin.Tests
{
    /// <summary>The real Launcher, run by Application.Run on the tests' STA thread under Xvfb, against the patch stand-in and an installed release holding the stand-in game.</summary>
    [Collection("SolleLin")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Exact status texts expected while the saved language is "tr"; the settings test switches
        /// to English and checks the English text.
        /// </summary>
        const string UpToDate = "Oyun dosyaları güncel.", Ready = "Oynamaya hazır. Hesabınla giriş yap.";
        readonly string game = TestEnv.NewFolder();
        readonly PatchServer server;
        /// <summary>
        /// Set only after Application.Run returns, meaning the form's message loop has ended.
        /// </summary>
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        Launcher form;

        public WindowTests()
        {
            TestEnv.Init();
            // This release carries SahteOyun.exe from the test output as the game. Play therefore
            // starts a real process, which leaves its arguments one per line in the --netlog file
            // that the play test reads back.
            server = new PatchServer(TestEnv.Release("4.0", File.ReadAllBytes(Path.Combine(TestEnv.Bin, "SahteOyun.exe"))));
            Assert.True(TestEnv.Install(game, TestEnv.ServedManifest(game), CancellationToken.None));
            // Saved before the form exists, so the form starts on this game folder in Turkish.
            Core.Save(new Preferences { GameDir = game, Language = "tr" });
            using (ManualResetEventSlim created = new ManualResetEventSlim())
            {
                // created is set before Application.Run blocks, so the wait covers only
                // construction of the form.
                TestEnv.OnUi(() => { form = new Launcher(false); created.Set(); Application.Run(form); closed.Set(); });
                Assert.True(created.Wait(20000));
            }
            // If the constructor throws, xUnit has no instance to dispose. The form and the server
            // are therefore released here before the exception is rethrown.
            try { Until(() => Field<Label>("status").Text == UpToDate && Field<Button>("play").Enabled); }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            try
            {
                // Close has to run on the UI thread. BeginInvoke posts it without waiting, and the
                // wait below then covers the loop ending. This is skipped when a test already
                // closed the form.
                if (!closed.IsSet) form.BeginInvoke((Action)form.Close);
                Assert.True(closed.Wait(20000));
            }
            finally { server.Dispose(); }
        }

        /// <summary>
        /// Reads a private instance field by name, so renaming a Launcher field breaks these tests
        /// only when they run.
        /// </summary>
        T Field<T>(string name) { return (T)typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        /// <summary>
        /// Invoke runs the delegate on the UI thread and waits, returning the result as object,
        /// hence the cast.
        /// </summary>
        T On<T>(Func<T> action) { return (T)form.Invoke(action); }

        void Do(Action action) { form.Invoke(action); }

        void Until(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. The final assert shows the
            // current status text as its failure message.
            for (int i = 0; i < 300 && !On(condition); i++) Thread.Sleep(100);
            Assert.True(On(condition), On(() => Field<Label>("status").Text));
        }

        static void Raise(Control control, string method, EventArgs e)
        {
            // Calls a protected On... method by reflection to raise the event as user input would.
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        [Fact]
        public void OpenChecksTheGameAndShowsTheNews()
        {
            Label news = Field<Label>("newsText");
            // The news appears after the startup check, with the 4.0 release's text.
            Until(() => news.Visible && news.Text == "Sezon 4.0 başladı.");
        }

        [Fact]
        public void PlayStartsTheGameAndComesBack()
        {
            // Counts the log files so the test can prove that refused input starts no game.
            Func<int> logs = () => Directory.Exists(Core.LogDir) ? Directory.GetFiles(Core.LogDir).Length : 0;
            int before = logs();
            TextBox user = Field<TextBox>("user"), pass = Field<TextBox>("pass");
            // The name "ab" is too short, so the status shows the name rule and no log file
            // appears.
            Do(() => { user.Text = "ab"; pass.Text = "gizli1"; Field<Button>("play").PerformClick(); });
            Assert.StartsWith("Ad: 3–16", On(() => Field<Label>("status").Text));
            Assert.Equal(before, logs());
            bool hidden = false;
            // The handler records any moment the form was hidden. Play must hide the form while
            // the game runs and then show it again with the Ready status.
            Do(() => { form.VisibleChanged += (s, e) => hidden |= !form.Visible; user.Text = "oyuncu"; pass.Text = "gizli1"; Field<Button>("play").PerformClick(); });
            Until(() => form.Visible && Field<Label>("status").Text == Ready);
            Assert.True(hidden);
            // The newest file in LogDir is the one passed as --netlog, and the game wrote its
            // arguments there.
            string log = new DirectoryInfo(Core.LogDir).GetFiles().OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            string resource = Path.Combine(game, "Resource");
            Assert.Equal(new[] { "--res", resource, "--datadir", resource, "--login", "127.0.0.1", "oyuncu", "gizli1", "--lobbyui", "--roommap", "421", "--netlog", log }, File.ReadAllLines(log));
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // Before the start, the fullscreen ini received the primary screen's size with \r\n
            // endings.
            Assert.Equal("display_mode=1\r\nwidth=" + screen.Width + "\r\nheight=" + screen.Height + "\r\n", File.ReadAllText(Path.Combine(game, "ayarlar.ini")));
        }

        [Fact]
        public void SettingsSavesTheChoicesAndRelocalizes()
        {
            // Posted rather than invoked, so the test thread is not held while the click handler
            // runs. The dialog is then found by polling Application.OpenForms.
            form.BeginInvoke((Action)(() => Field<Button>("settings").PerformClick()));
            Until(() => Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible));
            Do(() =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().First(f => f != form);
                ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().ToArray();
                // The boxes are taken in the dialog's control order. Together these indices give
                // the English, 1024x768, windowed choice asserted below.
                boxes[1].SelectedIndex = 0;
                boxes[0].SelectedIndex = 3;
                boxes[2].SelectedIndex = 1;
                // The single AccentButton is clicked through the dialog's own BeginInvoke, so Do
                // returns before the dialog closes.
                dialog.BeginInvoke((Action)(() => dialog.Controls.OfType<AccentButton>().Single().PerformClick()));
            });
            // Saving re-localizes and runs the startup check again, which enables Play once more.
            Until(() => Field<Label>("status").Text == "Your game is up to date." && Field<Button>("play").Enabled && Field<Button>("play").Text == "PLAY");
            // Loaded with TestEnv.Bin as the folder argument. The game folder is unchanged, and
            // the ini is rewritten as windowed with \r\n endings.
            Preferences saved = Core.Load(TestEnv.Bin);
            Assert.Equal(new object[] { game, "en", 1024, 768, false }, new object[] { saved.GameDir, saved.Language, saved.Width, saved.Height, saved.Fullscreen });
            Assert.Equal("display_mode=0\r\nwidth=1024\r\nheight=768\r\n", File.ReadAllText(Path.Combine(game, "ayarlar.ini")));
        }

        [Fact]
        public void SignUpPointsToTheWebsite()
        {
            LinkLabel register = Field<LinkLabel>("register");
            Do(() => Raise(register, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(register.Links[0])));
            string status = On(() => Field<Label>("status").Text);
            // Either the fixed status text or one containing the registration address is accepted.
            Assert.True(status == "Kayıt yalnızca siteden yapılabilir." || status.Contains("https://sollelin.example/passport/register.php"), status);
        }

        [Fact]
        public void CaptionButtonsAndEscapeChangeTheWindow()
        {
            // Mono reads a maximized window back as Normal, so maximizing is seen in the bounds.
            Do(() => Field<Button>("maximize").PerformClick());
            // The form counts as maximized once its bounds cover the screen's working area.
            Until(() => form.Bounds.Contains(Screen.FromControl(form).WorkingArea));
            Do(() => Field<Button>("minimize").PerformClick());
            Until(() => form.WindowState == FormWindowState.Minimized);
            // Restored by setting WindowState directly, so the Escape step starts from a normal
            // window.
            Do(() => form.WindowState = FormWindowState.Normal);
            Until(() => form.WindowState == FormWindowState.Normal);
            // Escape minimizes the form rather than closing it.
            Do(() => Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
            Until(() => form.WindowState == FormWindowState.Minimized);
            // The close button ends the message loop, which sets closed; Dispose then skips its
            // own BeginInvoke.
            Do(() => Field<Button>("close").PerformClick());
            Assert.True(closed.Wait(20000));
            Assert.True(form.IsDisposed);
        }
    }
}
