/*
 * Builds a borderless, self-framed login window that checks or installs game files, starts the
 * game with the entered credentials, and hides itself while the game runs. The constructor creates
 * the controls, loads images from disk or embedded resources, then calls Localize and Arrange.
 * Arrange scales every control from a 960x540 design grid, and WndProc with FrameHitTest gives the
 * frameless window resizing, dragging and maximize behavior. Play, Update, startup and saved
 * settings all lead into RunAction, which runs Core's update work on a worker thread under a
 * cancellation source linked to the form's lifetime token, and gets progress back through Report.
 * The busy, patchReady and statusKey fields are shared by these paths, and Play is enabled only
 * from patchReady.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace SolleLin {
/// <summary>
/// The whole launcher UI lives in this one form; Core does the file, network and process-argument
/// work.
/// </summary>
public sealed class Launcher : Form {
    /// <summary>
    /// Window resolutions offered in settings, smallest first; FitWindow also picks its fallback
    /// from this list, and index 4 (1280x720) is the settings default when the saved size is not
    /// listed.
    /// </summary>
    private static readonly Size[] Resolutions = {
        new Size(640,480), new Size(800,600), new Size(1024,576),
        new Size(1024,768), new Size(1280,720), new Size(1280,800),
        new Size(1366,768), new Size(1600,900), new Size(1920,1080),
        new Size(1920,1200), new Size(2560,1440), new Size(3840,2160)
    };

    /// <summary>
    /// Replaced as a whole when settings are saved; En, Localize and every action read the game
    /// folder and language from it.
    /// </summary>
    private Preferences prefs;
    /// <summary>
    /// In preview mode no preferences are loaded, and startup, actions, registration and settings
    /// all return early.
    /// </summary>
    private readonly bool preview;
    private readonly string here;
    private readonly TextBox user = new TextBox(), pass = new TextBox();
    private readonly Panel userBox = new Panel(), passBox = new Panel();
    private readonly Label userLabel = new Label(), passLabel = new Label(),
                           loginTitle = new Label(), hint = new Label(),
                           status = new Label(), newsText = new Label();
    private readonly AccentButton play = new AccentButton { Primary = true },
                           settings = new AccentButton(), update = new AccentButton(),
                           cancel = new AccentButton();
    private readonly LinkLabel register = new LinkLabel();
    private readonly PictureBox logo = new PictureBox();
    private readonly Label headerBrand = new Label();
    private readonly PictureBox headerIcon = new PictureBox();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly AccentButton close = new AccentButton();
    private readonly AccentButton minimize = new AccentButton();
    private readonly AccentButton maximize = new AccentButton();
    /// <summary>
    /// Images owned by the form and disposed in Dispose; maximizeArt and restoreArt are swapped
    /// into the maximize button by UpdateCaptionState.
    /// </summary>
    private Image artwork, titlebarArt, maximizeArt, restoreArt;
    /// <summary>
    /// Cancellation source of the running RunAction, or null; the Cancel button cancels it.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// Cancelled once by StopLifetime; each operation links to its token, so closing the form also
    /// cancels running work and the game wait.
    /// </summary>
    private readonly CancellationTokenSource life = new CancellationTokenSource();
    /// <summary>
    /// Set for the length of RunAction so a second action, AutomaticCheck or OpenRegistration
    /// cannot start meanwhile.
    /// </summary>
    private bool busy;
    private string news = "";
    /// <summary>
    /// Last key given to SetStatus, including keys Core reports through Report; Localize re-renders
    /// it and RunAction reads it after a failed update.
    /// </summary>
    private string statusKey = "ready";
    private float dpi = 96;
    private readonly CancellationToken lifetimeToken;
    /// <summary>
    /// patchReady is true only after an update check and Core.CanLaunch both succeed; forceCheck is
    /// set by the Update button and consumed once by the next RunAction.
    /// </summary>
    private bool stopping, resourcesDisposed, patchReady, forceCheck;
    /// <summary>
    /// ownedFonts are the fonts currently assigned to controls; retiredFonts were replaced by a new
    /// scale and wait for the queued cleanup.
    /// </summary>
    private List<Font> ownedFonts = new List<Font>();
    private List<Font> retiredFonts = new List<Font>();
    /// <summary>
    /// arranging stops Arrange from re-entering while setting fonts and bounds; applyingFrame stops
    /// EnsureCustomFrame from re-entering through the style change its own SetWindowLong calls
    /// cause.
    /// </summary>
    private bool arranging, fontCleanupQueued, applyingFrame;
    /// <summary>
    /// Starts at -1 so the first Arrange always creates fonts.
    /// </summary>
    private float fontScale = -1;

    private bool En { get { return prefs.Language == "en"; } }
    /// <summary>
    /// Returns the English text only when Language is exactly "en"; any other value gives the
    /// Turkish text.
    /// </summary>
    private string T(string tr, string en) { return En ? en : tr; }

    public Launcher(bool previewMode) {
        lifetimeToken = life.Token;
        preview = previewMode;
        here = AppDomain.CurrentDomain.BaseDirectory;
        // Preview uses default preferences instead of reading them from the launcher folder.
        prefs = preview ? new Preferences() : Core.Load(here);
        // When the launcher's own folder holds a game, it overrides the saved game folder.
        if (!preview && Core.IsGame(here)) prefs.GameDir = Path.GetFullPath(here);
        Text = "SOLLELIN";
        BackColor = Color.FromArgb(17, 19, 24); ForeColor = Color.White;
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = true;
        KeyPreview = true;
        // The window size is scaled from the DPI read here; at 144 DPI the 960x540 design becomes
        // 1440x810 pixels.
        using (Graphics g = CreateGraphics()) dpi = g.DpiX;
        ClientSize = new Size((int)(960 * dpi / 96), (int)(540 * dpi / 96));
        if (!preview) {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Keep the full 960x540 design usable on supported compact displays.
            MinimumSize = new Size(Math.Min(720, work.Width), Math.Min(440, work.Height));
            // Clamps the scaled size to the monitor's working area and centers it, so on a
            // 1366x728 working area the 1440x810 window becomes 1366x728.
            Bounds = WindowBoundsForScreen(new Rectangle(0, 0, Width, Height), work);
        }

        // A background image file in the launcher folder wins over the embedded one; either is
        // copied into a new Bitmap so the file or stream can be closed right away.
        string artFile = Path.Combine(here, "gorseller", "sollelin-arkaplan.png");
        if (File.Exists(artFile)) { using (Image source = Image.FromFile(artFile)) artwork = new Bitmap(source); }
        else using (var s = typeof(Launcher).Assembly.GetManifestResourceStream("SolleLin.Background"))
               if (s != null) using (var source = Image.FromStream(s)) artwork = new Bitmap(source);
        Font = new Font("Segoe UI", 10F);
        // A file icon is tried first, but an embedded icon, when present, replaces it on the next
        // line.
        try { if (File.Exists(Path.Combine(here, "ikon.ico"))) Icon = new Icon(Path.Combine(here, "ikon.ico")); } catch {}
        using (var s = typeof(Launcher).Assembly.GetManifestResourceStream("SolleLin.Icon"))
            if (s != null) Icon = new Icon(s);

        titlebarArt = LoadSkin("titlebar");
        settings.SkinImage = LoadSkin("settings");
        update.SkinImage = LoadSkin("update");
        play.SkinImage = LoadSkin("play");
        settings.TextStart = update.TextStart = .24f; settings.TextEnd = update.TextEnd = .96f;
        play.TextStart = .08f; play.TextEnd = .82f;

        headerBrand.Text = "SOLLELIN";
        headerBrand.BackColor = Color.Transparent;
        headerBrand.ForeColor = Color.FromArgb(232, 230, 225);
        headerBrand.TextAlign = ContentAlignment.MiddleLeft;
        headerBrand.TabStop = false;
        headerIcon.BackColor = Color.Transparent;
        headerIcon.SizeMode = PictureBoxSizeMode.Zoom;
        headerIcon.TabStop = false;
        headerIcon.Image = LoadSkin("emblem");
        // Pressing on the brand text or icon releases mouse capture and sends the window a message
        // with the caption hit-test code 2, the value FrameHitTest returns for the header, so
        // Windows moves the window as a caption drag.
        foreach (Control draggable in new Control[] { headerBrand, headerIcon }) {
            draggable.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } };
            draggable.DoubleClick += (s, e) => ToggleMaximize();
        }
        logo.SizeMode = PictureBoxSizeMode.Zoom; logo.BackColor = Color.Transparent;
        try {
            string file = Path.Combine(here, "gorseller", "logo.png");
            if (File.Exists(file)) using (Image source = Image.FromFile(file)) logo.Image = new Bitmap(source);
        } catch {}
        foreach (Label l in new[] { userLabel, passLabel, loginTitle, hint, status }) {
            l.BackColor = Color.Transparent; l.ForeColor = Color.FromArgb(185, 189, 197); Controls.Add(l);
        }
        user.BackColor = pass.BackColor = Color.FromArgb(31, 34, 41);
        user.ForeColor = pass.ForeColor = Color.FromArgb(242, 241, 239);
        user.BorderStyle = pass.BorderStyle = BorderStyle.None;
        pass.UseSystemPasswordChar = true; user.MaxLength = 16; pass.MaxLength = 256;
        userBox.BackColor = passBox.BackColor = Color.FromArgb(31, 34, 41);
        userBox.Controls.Add(user); passBox.Controls.Add(pass);
        user.Text = prefs.UserName;
        user.AccessibleName = "Kullanıcı adı";
        pass.AccessibleName = "Parola";
        user.TabIndex = 0; pass.TabIndex = 1; play.TabIndex = 2; register.TabIndex = 3;
        settings.TabIndex = 4; update.TabIndex = 5;
        register.LinkColor = Color.FromArgb(245, 129, 94);
        register.ActiveLinkColor = Color.White; register.BackColor = Color.Transparent;
        register.TextAlign = ContentAlignment.MiddleCenter;
        progress.Style = ProgressBarStyle.Continuous; progress.Maximum = 100; progress.Visible = false;
        cancel.Visible = false;
        close.Text = "×";
        minimize.Text = "—"; maximize.Text = "□";
        close.AccessibleName = "Kapat";
        minimize.AccessibleName = "Simge durumuna küçült";
        close.SkinImage = LoadSkin("close");
        minimize.SkinImage = LoadSkin("minimize");
        maximizeArt = LoadSkin("maximize");
        restoreArt = LoadSkin("restore");
        // The maximize button shows one of two images shared with the form, which disposes them
        // itself in Dispose.
        maximize.OwnsSkinImage = false;
        close.RenderText = minimize.RenderText = maximize.RenderText = false;
        UpdateCaptionState();
        close.Click += (s, e) => Close();
        minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
        maximize.Click += (s, e) => ToggleMaximize();
        // KeyPreview is on, so Escape minimizes the window whichever control has focus.
        KeyDown += (s, e) => {
            if (e.KeyCode == Keys.Escape) {
                WindowState = FormWindowState.Minimized;
                e.Handled = true;
            }
        };
        newsText.BackColor = Color.FromArgb(23, 24, 26);
        newsText.ForeColor = Color.FromArgb(220, 214, 204);
        newsText.Padding = new Padding(14); newsText.Visible = false;
        newsText.AutoEllipsis = true;
        Controls.AddRange(new Control[] { logo, userBox, passBox, play, settings, update, register,
            progress, cancel, newsText, headerBrand, headerIcon, close, minimize, maximize });
        // The panels take the tab order of the fields, and each text box is index 0 inside its own
        // panel.
        userBox.TabIndex = 0; passBox.TabIndex = 1; user.TabIndex = pass.TabIndex = 0;
        cancel.TabIndex = 6; close.TabStop = minimize.TabStop = maximize.TabStop = false;

        // Play only launches when a previous check set patchReady; otherwise RunAction just shows
        // the checking status.
        play.Click += async (s, e) => await RunAction(true, false);
        // The flag is read and cleared inside RunAction, so a forced check applies to this one
        // click only.
        update.Click += async (s, e) => { forceCheck = true; await RunAction(false, false); };
        register.LinkClicked += (s, e) => OpenRegistration();
        settings.Click += (s, e) => EditSettings();
        // Only requests cancellation; RunAction's catch blocks then show the canceled status and
        // reset the buttons.
        cancel.Click += (s, e) => { if (operation != null) operation.Cancel(); SetStatus("canceling"); };
        AcceptButton = play;
        // Closing cancels the lifetime token first, so any running update or game wait stops, then
        // clears the password text.
        FormClosing += (s, e) => { StopLifetime(); pass.Clear(); };
        // The first automatic check runs only once the window is visible.
        Shown += async (s, e) => await StartupAsync();
        Resize += (s, e) => { UpdateCaptionState(); Arrange(); };
        // Play stays disabled until a check sets patchReady; in preview it is enabled for display
        // only.
        play.Enabled = preview;
        Localize();
        Arrange();
    }

    /// <summary>
    /// Creates handles for top-level controls and their direct children only, two levels deep.
    /// </summary>
    public void CreateHandles() {
        foreach (Control parent in Controls) {
            parent.CreateControl();
            foreach (Control child in parent.Controls) child.CreateControl();
        }
    }
    /// <summary>
    /// Clamps to the working area and centers; for preferred 1440x810 in a working area at (0,0)
    /// sized 1920x1040 the result is (240,115,1440,810).
    /// </summary>
    public static Rectangle WindowBoundsForScreen(Rectangle preferred, Rectangle working) {
        int width = Math.Min(preferred.Width, working.Width);
        int height = Math.Min(preferred.Height, working.Height);
        return new Rectangle(
            working.Left + Math.Max(0, (working.Width - width) / 2),
            working.Top + Math.Max(0, (working.Height - height) / 2),
            width, height);
    }

    /// <summary>
    /// Returns null when the named resource is missing; otherwise the caller owns a Bitmap copy
    /// made so the resource stream can be closed.
    /// </summary>
    private static Image LoadSkin(string name) {
        using (var s = typeof(Launcher).Assembly.GetManifestResourceStream("SolleLin.Skin." + name)) {
            if (s == null) return null;
            using (var source = Image.FromStream(s)) return new Bitmap(source);
        }
    }
    /// <summary>
    /// 28 pixels at 96 DPI, 42 at 144 DPI, and never less than 22.
    /// </summary>
    private int HeaderHeight { get { return Math.Max(22, (int)(28 * dpi / 96)); } }
    private void UpdateCaptionState() {
        bool maximized = WindowState == FormWindowState.Maximized;
        maximize.Text = maximized ? "❐" : "□";
        maximize.SkinImage = maximized ? restoreArt : maximizeArt;
    }
    /// <summary>
    /// MaximizedBounds is set before the state changes; for a monitor at (1920,0) with working area
    /// (1920,0,1920,1040) it becomes (0,0,1920,1040).
    /// </summary>
    private void ToggleMaximize() {
        // Keep the taskbar visible while maximized. Windows reads the position relative to the monitor.
        Screen screen = Screen.FromControl(this);
        MaximizedBounds = new Rectangle(screen.WorkingArea.Location - (Size)screen.Bounds.Location, screen.WorkingArea.Size);
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        UpdateCaptionState();
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll", SetLastError = true)] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll", SetLastError = true)] private static extern int SetWindowLong(IntPtr window, int index, int value);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, int flags);
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    // The caption is custom-drawn; keep the resizable frame, system menu and
    // minimize/maximize styles so Windows applies its standard window behavior.
    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            // Bits cleared here are the same caption and border bits EnsureCustomFrame checks and
            // clears again on the live window.
            p.Style = (p.Style & ~0x00C00000) | 0x00040000 | 0x00020000 | 0x00010000 | 0x00080000;
            p.ExStyle &= ~0x00000301; // Remove the system's 3D non-client border.
            return p;
        }
    }
    /// <summary>
    /// Removes the caption and border bits again if they come back on the live window, and
    /// refreshes MaximizedBounds; without a handle it does nothing.
    /// </summary>
    private void EnsureCustomFrame() {
        if (!IsHandleCreated || applyingFrame) return;
        applyingFrame = true;
        try {
            int style = GetWindowLong(Handle, -16), ex = GetWindowLong(Handle, -20);
            if ((style & 0x00C00000) != 0 || (ex & 0x00000301) != 0) {
                SetWindowLong(Handle, -16, style & ~0x00C00000);
                SetWindowLong(Handle, -20, ex & ~0x00000301);
                // Refreshes the window after the style change so the removed frame stops showing.
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
            }
            // Updated only while the window is normal, so maximizing uses the working area of the
            // monitor the window was on, relative to that monitor.
            if (WindowState == FormWindowState.Normal) {
                Screen screen = Screen.FromControl(this);
                MaximizedBounds = new Rectangle(screen.WorkingArea.Location - (Size)screen.Bounds.Location, screen.WorkingArea.Size);
            }
        } finally { applyingFrame = false; }
    }
    /// <summary>
    /// Both handle creation and any later style change run EnsureCustomFrame, so the frame stays
    /// removed after Windows or WinForms reapplies styles.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); EnsureCustomFrame(); }
    protected override void OnStyleChanged(EventArgs e) { base.OnStyleChanged(e); EnsureCustomFrame(); }
    // WM_NCHITTEST: resize edges and corners, CAPTION(2) in the header, CLIENT(1) elsewhere.
    public static int FrameHitTest(Point point, Size size, int grip, int header, bool maximized) {
        if (!maximized) {
            bool left = point.X < grip, right = point.X >= size.Width - grip;
            bool top = point.Y < grip, bottom = point.Y >= size.Height - grip;
            if (top && left) return 13; if (top && right) return 14;
            if (bottom && left) return 16; if (bottom && right) return 17;
            if (left) return 10; if (right) return 11; if (top) return 12; if (bottom) return 15;
        }
        return point.Y < header ? 2 : 1;
    }
    protected override void WndProc(ref Message message) {
        // WM_SIZE is passed to the base first so WindowState is current before the button image is
        // chosen.
        if (message.Msg == 0x0005) { base.WndProc(ref message); UpdateCaptionState(); return; } // WM_SIZE: refresh the maximize button.
        if (message.Msg == 0x0083) { message.Result = IntPtr.Zero; return; } // WM_NCCALCSIZE: fully client-owned frame.
        if (message.Msg == 0x0085) { message.Result = IntPtr.Zero; return; } // WM_NCPAINT: no non-client painting.
        if (message.Msg == 0x0086) { message.Result = new IntPtr(1); return; } // WM_NCACTIVATE: the form paints the entire client.
        if (message.Msg == 0x0084) {
            long raw = message.LParam.ToInt64();
            // The screen point is packed into lParam as two 16-bit halves; casting each to short
            // keeps negative coordinates on monitors left of or above the primary one.
            Point p = PointToClient(new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF)));
            // The grip is 6 pixels at 96 DPI and never less than 5.
            message.Result = new IntPtr(FrameHitTest(p, ClientSize, Math.Max(5, (int)(6 * dpi / 96)),
                HeaderHeight, WindowState == FormWindowState.Maximized));
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Works only in preview; any value other than "en" becomes "tr".
    /// </summary>
    public void SetPreviewLanguage(string language) {
        if (!preview) return;
        prefs.Language = language == "en" ? "en" : "tr";
        Localize();
    }
    /// <summary>
    /// Scales design coordinates from the 960x540 grid on each axis separately; at 1440x810,
    /// (604,376,276,48) becomes (906,564,414,72).
    /// </summary>
    private void Place(Control c, int x, int y, int w, int h) {
        float sx = ClientSize.Width / 960F, sy = ClientSize.Height / 540F;
        c.SetBounds((int)(x * sx), (int)(y * sy), (int)(w * sx), (int)(h * sy));
    }
    /// <summary>
    /// Skips while minimized, with an empty client area, or during its own run.
    /// </summary>
    private void Arrange() {
        if (arranging || prefs == null || WindowState == FormWindowState.Minimized ||
            ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        // Uses the smaller axis so text never outgrows its box, divided by DPI/96 because point
        // sizes already grow with DPI; 1440x810 at 144 DPI gives min(1.5,1.5)*96/144 = 1.0.
        float s = Math.Min(ClientSize.Width / 960F, ClientSize.Height / 540F) * 96F / dpi;
        if (s <= .01f) return;
        arranging = true;
        try {
            // Fonts are only replaced when the scale changes; the replaced
            // fonts are disposed later, outside the current message.
            if (fontScale != s) {
                fontScale = s; List<Font> displaced = ownedFonts; ownedFonts = new List<Font>();
                foreach (Control c in Controls) {
                    // Only direct children of the form are visited, so the text boxes inside their
                    // panels get their shared font separately below.
                    float sz = c == play ? 15 : (c == loginTitle ? 20 : (c == userLabel || c == passLabel ? 8.5F : 9F));
                    c.Font = new Font("Segoe UI", sz * s, (c == play || c == loginTitle) ? FontStyle.Bold : FontStyle.Regular);
                    ownedFonts.Add(c.Font);
                }
                // Both text boxes share one Font object, so it is added to ownedFonts once.
                user.Font = pass.Font = new Font("Segoe UI", 11 * s); ownedFonts.Add(user.Font);
                retiredFonts.AddRange(displaced);
                // Disposal waits until after the current message so no control still paints with a
                // replaced font; without a handle the fonts stay in retiredFonts until a later
                // cleanup or Dispose.
                if (IsHandleCreated && !fontCleanupQueued) {
                    fontCleanupQueued = true;
                    BeginInvoke((Action)(() => {
                        fontCleanupQueued = false;
                        foreach (Font f in retiredFonts) f.Dispose();
                        retiredFonts.Clear();
                    }));
                }
            }
            Place(logo, 38, 28, 44, 44); Place(settings, 704, 40, 98, 34);
            Place(update, 812, 40, 108, 34); Place(newsText, 40, 386, 486, 76);
            int h = HeaderHeight;
            // Caption buttons are square, HeaderHeight wide, placed in pixels from the right edge
            // rather than through the design grid.
            close.SetBounds(ClientSize.Width - h, 0, h, h);
            maximize.SetBounds(ClientSize.Width - 2 * h, 0, h, h);
            minimize.SetBounds(ClientSize.Width - 3 * h, 0, h, h);
            headerIcon.SetBounds(10, 4, h - 8, h - 8);
            headerBrand.SetBounds(h + 12, 0, 190, h);
            Place(loginTitle, 604, 143, 276, 34); Place(hint, 604, 179, 276, 26);
            Place(userLabel, 604, 222, 276, 18); Place(userBox, 604, 244, 276, 39);
            Place(passLabel, 604, 300, 276, 18); Place(passBox, 604, 322, 276, 39);
            // The text box sits inside its panel with a 12-unit inset on each side and 9 units
            // from the top, leaving 8 pixels of panel height spare.
            user.SetBounds((int)(12 * ClientSize.Width / 960F), (int)(9 * ClientSize.Height / 540F), userBox.Width - (int)(24 * ClientSize.Width / 960F), userBox.Height - 8);
            pass.SetBounds((int)(12 * ClientSize.Width / 960F), (int)(9 * ClientSize.Height / 540F), passBox.Width - (int)(24 * ClientSize.Width / 960F), passBox.Height - 8);
            Place(play, 604, 376, 276, 48); Place(register, 604, 430, 276, 24);
            Place(status, 40, 489, 740, 30); Place(progress, 40, 475, 840, 4); Place(cancel, 804, 489, 116, 28);
            Invalidate();
        } finally { arranging = false; }
    }
    private void Localize() {
        user.AccessibleName = T("Kullanıcı adı", "Username");
        pass.AccessibleName = T("Parola", "Password");
        close.AccessibleName = T("Kapat", "Close");
        minimize.AccessibleName = T("Simge durumuna küçült", "Minimize");
        maximize.AccessibleName = T("Büyüt veya geri yükle", "Maximize or restore");
        loginTitle.Text = T("Sahaya dön.", "Back to the fight.");
        hint.Text = T("Hesabınla giriş yap ve oyuna katıl.", "Sign in and join the action.");
        userLabel.Text = T("KULLANICI ADI", "USERNAME"); passLabel.Text = T("PAROLA", "PASSWORD");
        play.Text = T("OYNA", "PLAY");
        settings.Text = T("Ayarlar", "Settings");
        // The update button reads Install game when the folder does not yet hold a game.
        update.Text = Core.IsGame(prefs.GameDir) ? T("Güncelle", "Update") : T("Oyunu kur", "Install game");
        cancel.Text = T("Durdur", "Cancel");
        register.Text = T("Üye ol", "Sign up");
        register.AccessibleName = register.Text;
        if (!Core.IsGame(prefs.GameDir)) hint.Text = T("İlk kurulum: Oyunu kur'a bas.", "First install: press Install game.");
        // Re-renders the last status key so the status line follows the language switch.
        SetStatus(statusKey);
        Invalidate();
    }
    /// <summary>
    /// Keys not listed below are shown as they are, so any text passed in reaches the status line
    /// unchanged.
    /// </summary>
    private void SetStatus(string key) {
        statusKey = key;
        string text = key;
        switch (key) {
            case "ready": text = Core.IsGame(prefs.GameDir)
                ? T("Oynamaya hazır. Hesabınla giriş yap.", "Ready when you are. Sign in to play.")
                : T("Oyun bu klasöre kurulacak. Oyunu kur'a bas (yaklaşık 4,6 GB).", "The game will be installed in this folder. Press Install game (about 4.6 GB)."); break;
            case "checking": text = T("Oyun dosyaları kontrol ediliyor…", "Checking game files…"); break;
            case "manifest": text = T("Güncelleme listesi alınıyor…", "Getting the update list…"); break;
            case "checkinglocal": text = T("Kurulu oyun dosyaları doğrulanıyor…", "Verifying the installed game…"); break;
            case "verifiedlocal": text = T("Kurulu sürüm doğrulandı. Oyuna bağlanılıyor…", "Installed release verified. Connecting to the game…"); break;
            case "offlineinvalid": text = T("Kurulum doğrulanamadı. SOLLELIN Setup ile onar ve tekrar dene.", "Installation verification failed. Repair using SOLLELIN Setup and retry."); break;
            case "pendingupdate": text = T("Yarım kalan güncelleme var. Güncellemeyi tamamla veya Setup ile onar.", "An update is incomplete. Finish updating or repair using Setup."); break;
            case "downloading": text = T("Güncelleme indiriliyor…", "Downloading update…"); break;
            case "updated": text = T("Oyun dosyaları güncel.", "Your game is up to date."); break;
            case "offline": text = T("Güncelleme sunucusuna ulaşılamadı. Tekrar dene; oyun başlatılmadı.", "Update server unavailable. Retry; the game was not started."); break;
            case "updateerror": text = T("Güncelleme doğrulanamadı. Tekrar dene; oyun başlatılmadı.", "Update could not be verified. Retry; the game was not started."); break;
            case "setuprequired": text = T("Tam oyun kurulumu gerekli. sollelin.example/indir/ adresinden SOLLELIN Setup'ı indirip kur; ardından tekrar dene.", "A full game installation is required. Download and install SOLLELIN Setup from sollelin.example/indir/, then retry."); break;
            case "registering": text = T("Hesap kontrol ediliyor…", "Checking your account…"); break;
            case "CLOSED": text = T("Kayıt yalnızca siteden yapılabilir.", "Registration is available only on the website."); break;
            case "launched": text = T("Oyun başlatıldı. İyi oyunlar!", "Game launched. See you in the fight!"); break;
            case "invalid": text = T("Ad: 3–16 harf/rakam, _ . -   ·   Parola: en az 4 karakter, boşluksuz.",
                "Name: 3–16 letters/numbers, _ . -   ·   Password: 4+ characters, no spaces."); break;
            case "folder": text = T("Ayarlar bölümünden oyun veya yeni kurulum klasörünü seç.", "Choose a game or new installation folder in Settings."); break;
            case "canceling": text = T("İşlem durduruluyor…", "Canceling…"); break;
            case "canceled": text = T("İşlem durduruldu. İndirme daha sonra devam edebilir.", "Canceled. Your download can resume later."); break;
            case "error": text = T("İşlem tamamlanamadı. Klasör izinlerini kontrol et ve tekrar dene.", "Could not complete. Check folder permissions and try again."); break;
        }
        status.Text = text;
    }
    /// <summary>
    /// Runs only once, whether reached from FormClosing or Dispose.
    /// </summary>
    private void StopLifetime() {
        if (stopping) return;
        stopping = true;
        life.Cancel();
    }
    /// <summary>
    /// Runs the automatic check, then loads news on a worker thread; each step rechecks that the
    /// form is still open because it may close during the awaits.
    /// </summary>
    private async Task StartupAsync() {
        if (preview || stopping || IsDisposed) return;
        try {
            await AutomaticCheck();
            if (stopping || IsDisposed || lifetimeToken.IsCancellationRequested) return;
            // Never block startup or shutdown on the news server.
            string loaded = await Task.Run(LoadNews);
            if (stopping || IsDisposed) return; news = loaded;
            newsText.Text = news; newsText.Visible = !string.IsNullOrWhiteSpace(news);
        } catch (OperationCanceledException) {} catch (Exception ex) {
            if (!stopping && !IsDisposed) status.Text = T("Haberler yüklenemedi: ", "News could not be loaded: ") + ex.Message;
        }
    }
    /// <summary>
    /// Called by Core from the worker thread; the update is posted to the UI thread, and pct is
    /// clamped, so 130 shows 100 and -5 shows 0. An InvalidOperationException from a handle lost
    /// between the check and BeginInvoke is ignored.
    /// </summary>
    private void Report(string key, int pct) {
        if (stopping || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => {
            if (stopping || IsDisposed) return;
            SetStatus(key); progress.Value = Math.Max(0, Math.Min(100, pct)); })); }
        catch (InvalidOperationException) {}
    }
    /// <summary>
    /// Clears patchReady and disables Play; a folder without a game only gets a status message,
    /// otherwise a normal non-launch check runs.
    /// </summary>
    private async Task AutomaticCheck() {
        if (preview || busy || stopping || IsDisposed || Disposing) return;
        patchReady = false; play.Enabled = false;
        if (!Core.IsGame(prefs.GameDir)) { SetStatus(Core.CanInstall(prefs.GameDir) ? "ready" : "folder"); return; }
        await RunAction(false, false);
    }
    /// <summary>
    /// Runs a check or update and, when launch is true, starts the game; all shared state is reset
    /// in the finally block.
    /// </summary>
    private async Task RunAction(bool launch, bool registrationOnly) {
        if (busy || preview || stopping || IsDisposed || Disposing) return;
        string account = user.Text.Trim(), password = pass.Text;
        if (registrationOnly) { SetStatus("CLOSED"); return; }
        // Launching checks the name and password format before anything else runs.
        if ((launch || registrationOnly) && !Core.ValidInput(account, password)) { SetStatus("invalid"); return; }
        if (launch && !patchReady) { SetStatus("checking"); return; }
        // An unusable folder clears readiness and opens the settings dialog instead of running.
        if (!registrationOnly && !Core.CanInstall(prefs.GameDir)) {
            patchReady = false; play.Enabled = false; SetStatus("folder");
            EditSettings(); return;
        }
        if (!registrationOnly) patchReady = false;
        busy = true;
        // Linked to the lifetime token, so either the Cancel button or closing the form cancels
        // this operation.
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        operation = cts; CancellationToken token = cts.Token;
        play.Enabled = settings.Enabled = update.Enabled = register.Enabled = user.Enabled = pass.Enabled = false;
        cancel.Visible = true;
        progress.Visible = !registrationOnly;
        // The user name is saved before the check starts.
        try { prefs.UserName = account; Core.Save(prefs); if (!registrationOnly) {
            SetStatus("checking");
            // The force flag is consumed here even if the check later fails.
            bool force = forceCheck;
            forceCheck = false;
            bool ready = await Task.Run(() => launch ? Core.UpdateForPlay(prefs.GameDir, Report, token)
                : Core.Update(prefs.GameDir, Report, token, force));
            token.ThrowIfCancellationRequested();
            if (!ready) {
                // When Core already reported one of these specific keys it stays; an "offline" key
                // stays offline, and every other failure becomes updateerror.
                if (statusKey != "offlineinvalid" && statusKey != "pendingupdate" && statusKey != "setuprequired")
                    SetStatus(statusKey == "offline" ? "offline" : "updateerror");
                return;
            }
            string installationError;
            // Even after a successful update the game does not start unless Core.CanLaunch
            // confirms the installation.
            if (!Core.CanLaunch(prefs.GameDir, out installationError)) {
                status.Text = T("Tam oyun kurulumu henüz doğrulanamadı. Oyunu kur / Güncelle ile tamamla; oyun başlatılmadı.",
                    "A complete game installation could not be verified. Finish Install game / Update; the game was not started.");
                return;
            }
            patchReady = true;
        }
            if (launch) {
                Core.Save(prefs);
                token.ThrowIfCancellationRequested();
                try {
                    // Display preparation errors are ignored and the launch goes on.
                    Rectangle b = Screen.FromControl(this).Bounds;
                    Core.PrepareDisplay(prefs.GameDir, b.Width, b.Height);
                } catch {}
                string exe = Path.Combine(prefs.GameDir, Core.GameExe);
                string logFile = Core.NewLogFile();
                var startupInfo = new ProcessStartInfo {
                    FileName = exe, WorkingDirectory = prefs.GameDir,
                    Arguments = Core.Arguments(prefs.GameDir, account, password, logFile),
                    UseShellExecute = false
                };
                using (var child = Process.Start(startupInfo)) {
                    try {
                        // Clears the argument string, which holds the password, once the process
                        // has started.
                        startupInfo.Arguments = "";
                        if (child == null) throw new InvalidOperationException();
                        pass.Clear(); password = null;
                        // The window hides and the wait polls every 500 ms so cancellation can end
                        // it; cancellation ends only the wait, and the code here does not stop the
                        // game.
                        SetStatus("launched"); Hide(); await Task.Run(() => { while (!child.WaitForExit(500)) token.ThrowIfCancellationRequested(); });
                        if (!IsDisposed && !token.IsCancellationRequested) {
                            if (child.ExitCode != 0) status.Text = T("Oyun kapandı. Çıkış kodu: ", "Game exited. Exit code: ") + child.ExitCode;
                            else SetStatus("ready");
                        }
                    }
                    finally {
                        // The window comes back after the game exits unless the form is closing.
                        if (!stopping && !IsDisposed && !Disposing && !lifetimeToken.IsCancellationRequested) {
                            WindowState = FormWindowState.Normal; Show(); Activate();
                        }
                    }
                }
            }
        } catch (OperationCanceledException) {
            patchReady = false;
            if (!stopping && !IsDisposed) SetStatus("canceled");
        } catch (Exception ex) {
            patchReady = false;
            if (stopping || IsDisposed) return;
            // Other errors raised after cancellation are reported as canceled rather than shown in
            // a message box.
            if (token.IsCancellationRequested) SetStatus("canceled");
            else { status.Text = T("İşlem tamamlanamadı: ", "Could not complete: ") + ex.Message;
                   MessageBox.Show(this, status.Text, "SOLLELIN", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        } finally {
            password = null;
            // Inputs are re-enabled, but Play follows patchReady, so it stays off after any
            // failure or cancellation.
            if (!stopping && !IsDisposed) { pass.Clear(); settings.Enabled = update.Enabled = register.Enabled = user.Enabled = pass.Enabled = true;
            play.Enabled = patchReady;
            cancel.Visible = false; progress.Visible = false; }
            busy = false;
            // Cleared only when it still refers to this run's source.
            if (ReferenceEquals(operation, cts)) operation = null;
            cts.Dispose();
        }
    }
    /// <summary>
    /// Sets the status first, then asks Core to open the sign-up page; if that throws, the status
    /// line shows the page address instead.
    /// </summary>
    private void OpenRegistration() {
        if (preview || busy || stopping || IsDisposed || Disposing) return;
        SetStatus("CLOSED");
        try { Core.OpenRegistrationPage(); } catch (Exception) {
            status.Text = T("Kayıt sayfası açılamadı. https://sollelin.example/passport/register.php adresini ziyaret et.", "Could not open the sign-up page. Visit https://sollelin.example/passport/register.php.");
        }
    }
    /// <summary>
    /// Fullscreen takes the monitor size; windowed mode is limited by the smaller of the current
    /// and primary working areas minus frame and caption. When Core.WindowFits rejects the size,
    /// the largest listed resolution by area that fits is used; for a limit of 1350x690 that is
    /// 1024x576. Throws when none fit.
    /// </summary>
    private void FitWindow(Preferences p) {
        if (p.Fullscreen) {
            Rectangle screen = Screen.FromControl(this).Bounds;
            p.Width = screen.Width; p.Height = screen.Height; return;
        }
        Rectangle work = Screen.FromControl(this).WorkingArea;
        Rectangle primary = Screen.PrimaryScreen.WorkingArea;
        int maxWidth = Math.Min(work.Width, primary.Width) - 2 * SystemInformation.FrameBorderSize.Width;
        int maxHeight = Math.Min(work.Height, primary.Height) - SystemInformation.CaptionHeight -
            2 * SystemInformation.FrameBorderSize.Height;
        if (Core.WindowFits(p, maxWidth, maxHeight)) return;
        // Never persist a window-mode size the visible display cannot contain.
        Size[] compatible = Resolutions.Where(x => x.Width <= maxWidth && x.Height <= maxHeight)
            .OrderByDescending(x => (long)x.Width * x.Height).ToArray();
        if (compatible.Length == 0) throw new InvalidOperationException();
        p.Width = compatible[0].Width; p.Height = compatible[0].Height;
    }

    private bool MatchesSavedResolution(Size r) { return r.Width == prefs.Width && r.Height == prefs.Height; }
    private string LoadNews() { return Core.News(lifetimeToken); }
    /// <summary>
    /// Opens the modal settings dialog; saving replaces prefs and then runs a new automatic check.
    /// </summary>
    private async void EditSettings() {
        if (preview) return;
        Core.ReadGameOptions(prefs);
        Form d = new Form { Text = T("SOLLELIN · Ayarlar", "SOLLELIN · Settings"),
            ClientSize = new Size(580,340), BackColor = Color.FromArgb(23,26,32), ForeColor = Color.White,
            Font = new Font("Segoe UI",10F), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false,
            AutoScaleDimensions = new SizeF(96,96), AutoScaleMode = AutoScaleMode.Dpi };
        // The dialog and its font are both disposed when the block ends.
        using (d.Font) using (d) {
        Action<string,int,int> label = (text,x,y)=>d.Controls.Add(new Label {Text=text,Location=new Point(x,y),Size=new Size(270,24),ForeColor=Color.FromArgb(190,195,204)});
        TextBox folder = new TextBox { Text = prefs.GameDir, Location = new Point(24,52), Size = new Size(432,27) };
        Button browse = new Button { Text = "…", Location = new Point(466,51), Size = new Size(84,29) };
        ComboBox resolution = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(24,139), Size = new Size(230,28) };
        foreach (Size r in Resolutions) resolution.Items.Add(r.Width + " × " + r.Height);
        // Falls back to index 4 when the saved size is not in the list.
        resolution.SelectedIndex = Array.FindIndex(Resolutions, MatchesSavedResolution); if (resolution.SelectedIndex < 0) resolution.SelectedIndex = 4;
        ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(280,139), Size = new Size(270,28) };
        mode.Items.AddRange(new object[] { T("Pencere", "Windowed"), T("Tam ekran", "Fullscreen") });
        mode.SelectedIndex = prefs.Fullscreen ? 1 : 0;
        // Resolution is editable only in windowed mode, since fullscreen takes the monitor size.
        resolution.Enabled = mode.SelectedIndex == 0;
        mode.SelectedIndexChanged += (s,e) => resolution.Enabled = mode.SelectedIndex == 0;
        ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(24,218), Size = new Size(230,28) };
        language.Items.AddRange(new object[] { "Türkçe", "English" });
        language.SelectedIndex = En ? 1 : 0;
        label(T("Oyun klasörü", "Game folder"), 24,22); label(T("Çözünürlük", "Resolution"), 24,110);
        label(T("Görüntü modu", "Display mode"), 280,110); label(T("Başlatıcı dili", "Launcher language"), 24,189);
        AccentButton save = new AccentButton { Text = T("Kaydet", "Save"), Primary = true, Location = new Point(398,284), Size = new Size(152,36) };
        Label note = new Label { Text = T("Tam ekran: ekran çözünürlüğü otomatik. Pencere: seçilen çözünürlük.", "Fullscreen: automatic display resolution. Windowed: selected resolution."), Location = new Point(24,270), Size = new Size(350,50), ForeColor = Color.FromArgb(155,162,175) };
        browse.Click += (s,e) => { using (var f = new FolderBrowserDialog { SelectedPath = folder.Text, Description = T("Oyun ana klasörünü seç", "Choose the game root folder") })
            if (f.ShowDialog(d) == DialogResult.OK) folder.Text = f.SelectedPath; };
        // Checks the folder, builds new preferences, fits the window size, then writes game
        // options and preferences; any exception keeps the dialog open with a message.
        save.Click += (s,e) => {
            if (!Core.CanInstall(folder.Text)) { MessageBox.Show(d, T("Geçerli bir oyun veya yeni kurulum klasörü seç.", "Choose a valid game or new installation folder."), "SOLLELIN"); return; }
            Size chosen = Resolutions[resolution.SelectedIndex];
            // The user name is taken from the main form, not from the dialog.
            Preferences p = new Preferences { UserName = user.Text.Trim(), GameDir = Path.GetFullPath(folder.Text),
                Width = chosen.Width, Height = chosen.Height, Fullscreen = mode.SelectedIndex == 1,
                Language = language.SelectedIndex == 1 ? "en" : "tr" };
            try {
                FitWindow(p);
                // When FitWindow had to shrink a windowed size, the save is refused instead of
                // storing a different size than chosen.
                if (!p.Fullscreen && (p.Width != chosen.Width || p.Height != chosen.Height)) {
                    MessageBox.Show(d, T("Seçilen çözünürlük pencereye sığmıyor. Daha küçük bir çözünürlük seç.", "Selected resolution does not fit. Choose a smaller window resolution."), "SOLLELIN");
                    return;
                }
                // Game options are written only into a folder that already holds a game with no
                // pending update.
                if (Core.IsGame(p.GameDir) && !Core.HasPendingUpdate(p.GameDir)) Core.SaveGameOptions(p);
                // New preferences clear patchReady, so Play stays off until the check run after
                // the dialog closes.
                Core.Save(p); prefs = p; patchReady = false; play.Enabled = false; Localize(); d.DialogResult = DialogResult.OK; d.Close();
            } catch { MessageBox.Show(d, T("Ayarlar kaydedilemedi. Oyun klasörünün yazma izinlerini kontrol et.", "Could not save settings. Check folder permissions."), "SOLLELIN"); }
        };
        d.Controls.AddRange(new Control[] { folder, browse, resolution, mode, language, save, note });
        d.AcceptButton = save; if (d.ShowDialog(this) == DialogResult.OK) await AutomaticCheck();
        }
    }
    /// <summary>
    /// The background is stretched over the whole client area and the title bar image over the
    /// header strip.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (artwork != null) { e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; e.Graphics.DrawImage(artwork, ClientRectangle); }
        if (titlebarArt != null) e.Graphics.DrawImage(titlebarArt, new Rectangle(0, 0, ClientSize.Width, HeaderHeight));
    }
    /// <summary>
    /// Frees images and fonts only once, after cancelling the lifetime token so running work stops
    /// first.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !resourcesDisposed) {
            resourcesDisposed = true; StopLifetime();
            if (logo.Image != null) logo.Image.Dispose();
            if (headerIcon.Image != null) headerIcon.Image.Dispose();
            if (titlebarArt != null) titlebarArt.Dispose(); if (maximizeArt != null) maximizeArt.Dispose();
            if (restoreArt != null) restoreArt.Dispose();
            if (artwork != null) artwork.Dispose(); foreach (Font f in ownedFonts) f.Dispose();
            ownedFonts.Clear(); foreach (Font f in retiredFonts) f.Dispose(); retiredFonts.Clear();
            life.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
