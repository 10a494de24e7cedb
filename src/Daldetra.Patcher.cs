/*
 * Runs a Windows Forms launcher that checks game files against hash manifests from the update
 * server, installs changed files, edits the display and language config files, and starts the
 * game. Main finds the game folder, or in --verify mode only reports whether updates are pending.
 * PatchAsync runs FindUpdates and then InstallUpdates on worker threads, while the busy flag
 * blocks closing the window and Play stays disabled until a pass succeeds. LoadSettings fills the
 * controls from the config files, and SaveSettings writes them back just before the game is
 * launched. ArtworkButton paints the custom buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The form keeps the game folder chosen in Main, and every file it reads or writes is resolved
/// against that folder.
/// </summary>
sealed class Launcher : Form {
    /// <summary>
    /// The executable name is used to detect the game folder and to launch the game. Without its
    /// extension, it is also used to find a running game process before installing.
    /// </summary>
    const string Game = "Metin2Distribute-MobPass.exe";
    // PATCHER_UPDATE_URL, when set, takes the place of the fixed update address.
    static readonly string UpdateUrl = Environment.GetEnvironmentVariable("PATCHER_UPDATE_URL") ?? "https://203.0.113.10/updates/";
    const string ThemeImage = "daldetra-theme.jpg";
    /// <summary>
    /// Each manifest must list exactly these paths, in this order, or ReadManifest rejects it.
    /// Paths use forward slashes and LocalPath converts them.
    /// </summary>
    static readonly string[] UpdatePaths = { "pack/root.eix", "pack/root.epk", "lib/metinpro_credentials.pyd" };
    static readonly string[] ClientUpdatePaths = { "Metin2Distribute-MobPass.exe", "daldetra_boss.tga" };
    /// <summary>
    /// Entries are matched to the language combo box by index, so the item list in the constructor
    /// must keep the same order. LoadSettings picks an entry by its trailing two-letter field, and
    /// SaveSettings writes the selected entry as the whole of locale.cfg.
    /// </summary>
    static readonly string[] LanguageConfigs = { "10019 1250 cz", "10013 1252 dk", "10000 1252 en", "10000 1252 fr", "10000 1252 de", "10021 1250 hu", "10006 1252 it", "10012 1250 pl", "10010 1252 pt", "10022 1250 ro", "10004 1252 es", "10012 1254 tr" };
    readonly Panel hero = new Panel();
    readonly ComboBox resolution = new ComboBox(), language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Limba jocului" };
    readonly RadioButton fullscreen = new RadioButton { Appearance = Appearance.Button };
    readonly Button update = new ArtworkButton(false, "refresh") { Text = "Verifică din nou", Enabled = false };
    readonly Button play = new ArtworkButton(true, "") { Text = "Joacă", Enabled = false };
    readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(450, 0) };
    readonly ProgressBar progress = new ProgressBar();
    readonly string folder;
    /// <summary>
    /// True while PatchAsync runs. FormClosing cancels every close request meanwhile, so the window
    /// cannot close in the middle of a download or install.
    /// </summary>
    bool busy;

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    /// <summary>
    /// Mirrors the Win32 DEVMODE layout far enough to read the size field and the pixel width and
    /// height. 220 bytes is the full wide-character structure, and Size must be set to it before
    /// the call.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)] struct DisplayMode { [FieldOffset(68)] internal ushort Size; [FieldOffset(172)] internal int Width; [FieldOffset(176)] internal int Height; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int mode, ref DisplayMode settings);
    /// <summary>
    /// Asks for the display mode of the primary screen stored in the registry (mode -2). Falls back
    /// to the screen bounds when the call fails or reports a zero size. The result limits the
    /// resolution list and the windowed size check.
    /// </summary>
    static Size DesktopResolution() {
        var screen = Screen.PrimaryScreen;
        DisplayMode settings = new DisplayMode { Size = (ushort)Marshal.SizeOf(typeof(DisplayMode)) };
        return EnumDisplaySettings(screen.DeviceName, -2, ref settings) && settings.Width > 0 && settings.Height > 0 ? new Size(settings.Width, settings.Height) : screen.Bounds.Size;
    }

    /// <summary>
    /// Exit codes: 0 for a normal run or a cancelled folder prompt, 1 after an error message. In
    /// --verify mode, 0 when every file matches and 2 when updates are pending.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        // TLS 1.2 is set before any request, including the --verify path, which never creates a
        // window.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Length == 2 && args[0] == "--verify") return FindUpdates(Path.GetFullPath(args[1])).Count == 0 ? 0 : 2;
        // DPI awareness has to be set before any window exists, so that screen sizes and the form
        // layout are in physical pixels.
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            // When the launcher is not next to the game executable, the user picks the folder. A
            // folder that still lacks the executable ends in the catch below with a message box.
            if (!File.Exists(Path.Combine(folder, Game))) {
                using (var dialog = new FolderBrowserDialog { Description = "Alege folderul Daldetra în care se află executabilul jocului.", ShowNewFolderButton = false }) {
                    if (dialog.ShowDialog() != DialogResult.OK) return 0;
                    folder = dialog.SelectedPath;
                }
                if (!File.Exists(Path.Combine(folder, Game))) throw new InvalidOperationException("Folderul ales nu conține clientul Daldetra.");
            }
            Application.Run(new Launcher(folder));
            return 0;
        } catch (Exception exception) {
            MessageBox.Show(exception.Message, "Daldetra");
            return 1;
        }
    }

    Launcher(string folder) {
        this.folder = folder;
        Text = "Daldetra Patcher";
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The client area keeps a 16:9 ratio, at most 1120 wide, leaving 36 px of the working area
        // horizontally and 72 px vertically. For a 1280 × 680 working area: (680 − 72) × 16 / 9 =
        // 1080 and 1280 − 36 = 1244, so the client area is 1080 × 607.
        int width = Math.Min(1120, Math.Min(work.Width - 36, (work.Height - 72) * 16 / 9));
        ClientSize = new Size(width, width * 9 / 16);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F); ForeColor = Color.FromArgb(245, 225, 194);
        hero.Dock = DockStyle.Fill; hero.BackColor = Color.FromArgb(28, 23, 20); hero.BackgroundImageLayout = ImageLayout.Stretch;
        Controls.Add(hero); LoadTheme();
        var settings = new Panel { BackColor = Color.FromArgb(34, 28, 25), Visible = false };
        // The settings panel starts hidden under the gear button at the top right, and each gear
        // click toggles it.
        settings.SetBounds(width - 298, 52, 282, 132);
        var settingsButton = new ArtworkButton(false, "gear") { AccessibleName = "Setări joc" };
        settingsButton.Bounds = new Rectangle(width - 58, 14, 42, 32);
        settingsButton.Click += delegate { settings.Visible = !settings.Visible; };
        AddSetting(settings, "Limbă", language, 14);
        // Item order must match LanguageConfigs, because the selected index is used directly into
        // that array.
        language.Items.AddRange(new object[] { "Čeština", "Dansk", "English", "Français", "Deutsch", "Magyar", "Italiano", "Polski", "Português", "Română", "Español", "Türkçe" });
        AddSetting(settings, "Rezoluție", resolution, 51);
        fullscreen.Text = "Ecran complet";
        var windowed = new RadioButton { Appearance = Appearance.Button, Text = "Fereastră" };
        windowed.SetBounds(14, 90, 127, 30);
        fullscreen.SetBounds(141, 90, 127, 30);
        foreach (RadioButton mode in new[] { windowed, fullscreen }) {
            mode.TextAlign = ContentAlignment.MiddleCenter; mode.FlatStyle = FlatStyle.Flat;
            mode.FlatAppearance.BorderColor = Color.FromArgb(157, 111, 67); mode.FlatAppearance.CheckedBackColor = Color.FromArgb(122, 61, 25);
        }
        // LoadSettings needs the combo boxes and radio buttons built first. It only sets
        // fullscreen, so windowed is set afterwards. Both radios share one parent, so WinForms
        // keeps them mutually exclusive.
        settings.Controls.AddRange(new Control[] { windowed, fullscreen }); LoadSettings(); windowed.Checked = !fullscreen.Checked;

        // Fullscreen uses the desktop size, so the resolution box is disabled while it is checked.
        // The handler keeps this in step later, and the next line applies it to the loaded state.
        fullscreen.CheckedChanged += delegate { resolution.Enabled = !fullscreen.Checked; };
        resolution.Enabled = !fullscreen.Checked;
        // A patch pass runs once when the window first appears, and again on each click of the
        // update button.
        Shown += async delegate { await PatchAsync(); };
        update.Click += async delegate { await PatchAsync(); };
        // Settings are written before launch. If SaveSettings throws, for example on an invalid or
        // oversized resolution, the game is not started and the message appears in the status
        // label.
        play.Click += delegate {
            try { SaveSettings(); Process.Start(new ProcessStartInfo(Path.Combine(folder, Game)) { WorkingDirectory = folder }); }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = busy; };
        // The footer sits 90 px above the bottom edge and 18 px in from each side. The status
        // label leaves 306 px on the right for the two buttons.
        int bottom = ClientSize.Height, panelWidth = width - 36;
        var footer = new Panel { BackColor = Color.Transparent };
        footer.SetBounds(18, bottom - 90, panelWidth, 74);
        status.SetBounds(0, 12, panelWidth - 306, 41); status.AutoSize = false; status.MaximumSize = Size.Empty; status.BackColor = Color.Transparent;
        progress.SetBounds(0, 63, panelWidth, 7);
        update.Text = "Actualizează"; update.Bounds = new Rectangle(panelWidth - 296, 15, 128, 37);
        play.Bounds = new Rectangle(panelWidth - 156, 4, 156, 48);
        play.Font = new Font("Georgia", 17F, FontStyle.Bold);
        footer.Controls.AddRange(new Control[] { status, progress, update, play });
        // BringToFront keeps the settings panel above the footer in z-order whenever it is shown.
        hero.Controls.AddRange(new Control[] { footer, settings, settingsButton }); settings.BringToFront();
    }

    /// <summary>
    /// Places a label and its combo box on one row at the given top offset, and reuses the label
    /// text as the field's accessible name.
    /// </summary>
    static void AddSetting(Panel panel, string name, ComboBox field, int top) {
        var label = new Label { Text = name, AutoSize = true, Location = new Point(14, top + 4) };
        field.SetBounds(107, top, 161, 28); field.AccessibleName = name;
        panel.Controls.AddRange(new Control[] { label, field });
    }
    void LoadTheme() {
        Image image = null;
        string candidate = Path.Combine(folder, ThemeImage);
        // The image is copied into a new Bitmap so that the source is disposed and the file is not
        // kept locked while an update replaces it. An unreadable or corrupt file (GDI+ reports an
        // unknown format as OutOfMemoryException) falls back to the embedded art.
        if (File.Exists(candidate)) { try { using (var source = Image.FromFile(candidate)) image = new Bitmap(source); } catch (ArgumentException) { } catch (IOException) { } catch (OutOfMemoryException) { } }
        // The embedded art is used whenever the folder has no usable theme image.
        if (image == null) using (Stream stream = typeof(Launcher).Assembly.GetManifestResourceStream("Daldetra.Patcher.Art")) using (var source = Image.FromStream(stream)) image = new Bitmap(source);
        // The old image is disposed only after the new one is assigned, so the panel never holds a
        // disposed image. LoadTheme runs again after every successful patch pass.
        Image previous = hero.BackgroundImage; hero.BackgroundImage = image; if (previous != null) previous.Dispose();
    }
    void LoadSettings() {
        string localeFile = Path.Combine(folder, "locale.cfg");
        string locale = File.Exists(localeFile) ? File.ReadAllText(localeFile).Trim() : "";
        // Takes the last whitespace-separated two-letter code in locale.cfg, so "10022 1250 ro"
        // yields "ro", which matches entry 9. A missing file or an unknown code gives -1, and the
        // selection falls back to index 9, Română.
        string code = Regex.Match(locale, @"\s([a-z]{2})$", RegexOptions.IgnoreCase).Groups[1].Value;
        int selected = Array.FindIndex(LanguageConfigs, entry => entry.EndsWith(" " + code, StringComparison.OrdinalIgnoreCase));
        language.SelectedIndex = selected >= 0 ? selected : 9;
        Size desktop = DesktopResolution();
        // Only sizes that fit the desktop are offered; on a 1920 × 1080 desktop, 1920 × 1200 and
        // larger are left out. The box stays editable, so other sizes can be typed.
        foreach (string option in new[] { "800 × 600", "1024 × 600", "1024 × 768", "1152 × 864", "1280 × 720", "1280 × 800", "1280 × 960", "1280 × 1024", "1360 × 768", "1366 × 768", "1440 × 900", "1600 × 900", "1600 × 1200", "1680 × 1050", "1920 × 1080", "1920 × 1200", "2560 × 1440", "3840 × 2160" }) {
            Size size = ParseResolution(option);
            if (size.Width <= desktop.Width && size.Height <= desktop.Height) resolution.Items.Add(option);
        }
        string metinFile = Path.Combine(folder, "metin2.cfg"), daldetraFile = Path.Combine(folder, "daldetra-display.cfg");
        string[] metinSettings = File.Exists(metinFile) ? File.ReadAllLines(metinFile) : new string[0];
        // daldetra-display.cfg takes priority. metin2.cfg is used when it is absent, and WINDOWED
        // falls back through metin2.cfg to "1", which means windowed.
        string[] settings = File.Exists(daldetraFile) ? File.ReadAllLines(daldetraFile) : metinSettings;
        fullscreen.Checked = Setting(settings, "WINDOWED", Setting(metinSettings, "WINDOWED", "1")) == "0";
        // The stored size is shown as text even when it is not in the list.
        resolution.Text = Setting(settings, "WIDTH", "800") + " × " + Setting(settings, "HEIGHT", "600");
    }
    /// <summary>
    /// Returns the digits from the first line of the form NAME value, ignoring case, or the
    /// fallback. The name goes into the pattern unescaped, so it must hold no regex metacharacters.
    /// A match only ever returns a string of digits.
    /// </summary>
    static string Setting(IEnumerable<string> settings, string name, string fallback) {
        foreach (string line in settings) { Match match = Regex.Match(line, @"^\s*" + name + @"\s+(\d+)\s*$", RegexOptions.IgnoreCase); if (match.Success) return match.Groups[1].Value; }
        return fallback;
    }
    /// <summary>
    /// Accepts a 3- or 4-digit width and height separated by x, X or ×, with optional spaces, as in
    /// "1280×720" or "1280 x 720". Anything else throws with a message meant for the status label.
    /// </summary>
    static Size ParseResolution(string text) {
        Match match = Regex.Match(text, @"^\s*(\d{3,4})\s*[xX×]\s*(\d{3,4})\s*$");
        if (!match.Success) throw new InvalidOperationException("Alege o rezoluție sau scrie lățimea × înălțimea.");
        return new Size(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Writes three files: the launcher's display file with the windowed size and mode, metin2.cfg
    /// with its size and mode lines replaced, and locale.cfg with the chosen entry. Example:
    /// fullscreen on a 1920 × 1080 desktop with a saved 1280 × 720 writes WIDTH 1280, HEIGHT 720,
    /// WINDOWED 0 to the display file and WIDTH 1920, HEIGHT 1080, WINDOWED 0 to metin2.cfg.
    /// </summary>
    void SaveSettings() {
        Size desktop = DesktopResolution(); Size chosen = desktop;
        string daldetraFile = Path.Combine(folder, "daldetra-display.cfg"), metinFile = Path.Combine(folder, "metin2.cfg");
        List<string> metinSettings = new List<string>(File.Exists(metinFile) ? File.ReadAllLines(metinFile, Encoding.Default) : new string[0]);
        string[] settings = File.Exists(daldetraFile) ? File.ReadAllLines(daldetraFile) : metinSettings.ToArray();
        // In fullscreen the previous windowed size is kept in daldetra-display.cfg, so switching
        // back restores it.
        string currentWidth = Setting(settings, "WIDTH", "800"), currentHeight = Setting(settings, "HEIGHT", "600");
        if (!fullscreen.Checked) {
            chosen = ParseResolution(resolution.Text);
            // A windowed size must be at least 800 × 600 and fit the desktop. This exception is
            // thrown before any file is written.
            if (chosen.Width < 800 || chosen.Height < 600 || chosen.Width > desktop.Width || chosen.Height > desktop.Height) throw new InvalidOperationException("Alege o rezoluție de cel puțin 800 × 600, care încape pe ecran.");
            currentWidth = chosen.Width.ToString(CultureInfo.InvariantCulture); currentHeight = chosen.Height.ToString(CultureInfo.InvariantCulture);
        }
        string windowed = fullscreen.Checked ? "0" : "1";
        WriteSettings(daldetraFile, new[] { "WIDTH " + currentWidth, "HEIGHT " + currentHeight, "WINDOWED " + windowed });
        // Old size and mode lines and blank lines are dropped. All other lines keep their order
        // below the three new lines inserted at the top.
        metinSettings.RemoveAll(line => string.IsNullOrWhiteSpace(line) || Regex.IsMatch(line, @"^\s*(WIDTH|HEIGHT|WINDOWED)\s+", RegexOptions.IgnoreCase));
        // metin2.cfg receives the desktop size in fullscreen, but daldetra-display.cfg keeps the
        // windowed size.
        metinSettings.InsertRange(0, new[] { "WIDTH " + chosen.Width, "HEIGHT " + chosen.Height, "WINDOWED " + windowed });
        WriteSettings(metinFile, metinSettings);
        WriteSettings(Path.Combine(folder, "locale.cfg"), new[] { LanguageConfigs[language.SelectedIndex] });
    }
    /// <summary>
    /// Writes the full content to a side file first, then swaps it in with File.Replace, or moves
    /// it when the target does not exist yet, so a failed write leaves the old file as it was. The
    /// side file name is fixed per target, so a leftover one is overwritten.
    /// </summary>
    static void WriteSettings(string path, IEnumerable<string> lines) {
        string temporary = path + ".daldetra-new";
        File.WriteAllLines(temporary, lines, Encoding.Default);
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }

    /// <summary>
    /// Runs on the UI thread; file checks and downloads run on the thread pool, and each await
    /// returns here, so controls are only touched on the UI thread. Play is enabled only after a
    /// pass completes without error. The update button is re-enabled in every case.
    /// </summary>
    async Task PatchAsync() {
        busy = true; update.Enabled = false; play.Enabled = false; progress.Style = ProgressBarStyle.Marquee; status.Text = "Verific fișierele jocului…";
        try {
            var pending = await Task.Run(() => FindUpdates(folder));
            progress.Style = ProgressBarStyle.Blocks; progress.Value = 0;
            if (pending.Count > 0) {
                // Installing is skipped while a process named like the game executable is running.
                // The early return still runs the finally block.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Game)).Length > 0) { status.Text = "Închide jocul și apasă «Verifică din nou»."; return; }
                status.Text = "Descarc și verific fișierele actualizate…";
                // The Progress object is created on the UI thread, so reports from the worker are
                // posted back there before they set the bar.
                var report = new Progress<int>(value => progress.Value = value);
                await Task.Run(() => InstallUpdates(folder, pending, report));
            }
            // Reloaded because the theme image may just have been replaced.
            LoadTheme();
            progress.Value = 100; status.Text = pending.Count == 0 ? "Clientul este la zi." : "Actualizare instalată. Poți intra în joc."; play.Enabled = true;
        } catch (Exception exception) { progress.Style = ProgressBarStyle.Blocks; progress.Value = progress.Minimum; status.Text = "Actualizarea a eșuat: " + exception.Message; }
        finally { busy = false; update.Enabled = true; }
    }

    /// <summary>
    /// One manifest item: its relative path and expected SHA-256, plus the staged download, the
    /// backup name and whether the file is new. InstallUpdates needs these for rollback.
    /// </summary>
    sealed class Entry { internal string Path, Hash, Staged, Backup; internal bool Created; }
    /// <summary>
    /// Owner-drawn button. A primary button paints an octagonal gold plate and the others a rounded
    /// dark plate. The symbol selects the gear icon, a refresh icon before the text, or text only.
    /// </summary>
    sealed class ArtworkButton : Button {
        readonly bool primary; readonly string symbol; bool hovered;
        internal ArtworkButton(bool primary, string symbol) {
            this.primary = primary; this.symbol = symbol;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0;
            // The gear button is opaque and paints the parent's background itself; the others rely
            // on a transparent back color.
            if (symbol == "gear") { SetStyle(ControlStyles.Opaque, true); BackColor = Color.FromArgb(28, 23, 20); } else BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color border = Enabled ? Color.FromArgb(255, 199, 107) : Color.FromArgb(152, 130, 100);
            using (var pen = new Pen(border, 1.6F)) {
                if (symbol == "gear") {
                    // The parent's background image is drawn shifted by the button's own position,
                    // so the slice shown lines up with the image behind it.
                    graphics.Clear(BackColor); if (Parent != null && Parent.BackgroundImage != null) graphics.DrawImage(Parent.BackgroundImage, new Rectangle(-Left, -Top, Parent.ClientSize.Width, Parent.ClientSize.Height));
                    float center = Width / 2F, middle = Height / 2F;
                    // 32 points, π/16 apart, alternate in pairs between radius 8 (i % 4 of 0 or 3)
                    // and radius 11 (1 or 2). This gives eight teeth around a hole of radius 4.
                    PointF[] teeth = new PointF[32]; for (int i = 0; i < teeth.Length; i++) { double angle = i * Math.PI / 16; float radius = i % 4 == 0 || i % 4 == 3 ? 8F : 11F; teeth[i] = new PointF(center + radius * (float)Math.Cos(angle), middle + radius * (float)Math.Sin(angle)); }
                    graphics.DrawPolygon(pen, teeth); graphics.DrawEllipse(pen, center - 4, middle - 4, 8, 8);
                } else {
                    Rectangle bounds = new Rectangle(2, 2, Width - 5, Height - 5);
                    using (var path = new GraphicsPath()) {
                        if (primary) {
                            int left = bounds.X, top = bounds.Y, right = bounds.Right, bottom = bounds.Bottom;
                            // An octagon with 9-pixel corner cuts inside a 2-pixel inset.
                            path.AddPolygon(new[] { new Point(left + 9, top), new Point(right - 9, top), new Point(right, top + 9), new Point(right, bottom - 9), new Point(right - 9, bottom), new Point(left + 9, bottom), new Point(left, bottom - 9), new Point(left, top + 9) });
                        } else { path.AddArc(bounds.X, bounds.Y, 12, 12, 180, 90); path.AddArc(bounds.Right - 12, bounds.Y, 12, 12, 270, 90); path.AddArc(bounds.Right - 12, bounds.Bottom - 12, 12, 12, 0, 90); path.AddArc(bounds.X, bounds.Bottom - 12, 12, 12, 90, 90); path.CloseFigure(); }
                        // Only an enabled primary button gets gold colors, lighter while hovered;
                        // every other state uses the dark pair.
                        Color gold = primary && Enabled ? hovered ? Color.FromArgb(255, 234, 158) : Color.FromArgb(255, 208, 102) : Color.FromArgb(51, 39, 30), deep = primary && Enabled ? Color.FromArgb(190, 111, 24) : Color.FromArgb(27, 23, 20);
                        using (var brush = new LinearGradientBrush(bounds, gold, deep, 90F)) graphics.FillPath(brush, path);
                        graphics.DrawPath(pen, path);
                        if (primary) using (var innerLine = new Pen(Color.FromArgb(135, 86, 43, 12))) graphics.DrawRectangle(innerLine, Rectangle.Inflate(bounds, -5, -5));
                    }
                    int x = 0;
                    if (symbol == "refresh") {
                        float middle = Height / 2F;
                        // The refresh arc leaves a gap at the top right, where the small arrow
                        // head is drawn. The text then starts 21 px in.
                        graphics.DrawArc(pen, 10, middle - 6, 12, 12, 47, 292);
                        graphics.DrawLines(pen, new[] { new PointF(22, middle - 7), new PointF(22, middle - 2), new PointF(17, middle - 2) });
                        x = 21;
                    }
                    TextRenderer.DrawText(graphics, Text, Font, new Rectangle(x, 0, Width - x, Height), primary && Enabled ? Color.FromArgb(54, 29, 12) : border, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                // A focus rectangle is drawn inside the border for keyboard focus; the gear button
                // never shows one.
                if (symbol != "gear" && Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, new Rectangle(4, 4, Width - 8, Height - 8));
            }
        }
    }

    /// <summary>
    /// Reads all three manifests, then keeps entries whose local file is missing or whose SHA-256
    /// differs. The theme manifest is optional: a 404 adds no theme entry, while any other web
    /// error is rethrown after its response is disposed. Main's --verify mode calls this directly.
    /// </summary>
    static List<Entry> FindUpdates(string folder) {
        List<Entry> entries = new List<Entry>(); ReadManifest("manifest.txt", UpdatePaths, entries); ReadManifest("client-manifest.txt", ClientUpdatePaths, entries); try { ReadManifest("theme-manifest.txt", new[] { ThemeImage }, entries); } catch (WebException exception) { HttpWebResponse response = exception.Response as HttpWebResponse; try { if (response == null || response.StatusCode != HttpStatusCode.NotFound) throw; } finally { if (response != null) response.Dispose(); } }
        return entries.Where(item => { string file = LocalPath(folder, item); return !File.Exists(file) || Hash(file) != item.Hash; }).ToList();
    }
    /// <summary>
    /// Expects one line per expected path, in the same order, each as 64 lowercase hex digits, one
    /// space and the path, with no further line. Any deviation, including a short file, throws
    /// IOException.
    /// </summary>
    static void ReadManifest(string manifestName, string[] paths, List<Entry> entries) {
        using (HttpWebResponse response = Request(manifestName)) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.ASCII)) {
            foreach (string path in paths) { string line = reader.ReadLine(); string[] parts = line == null ? new string[0] : line.Split(' '); if (parts.Length != 2 || parts[1] != path || !Regex.IsMatch(parts[0], "^[0-9a-f]{64}$")) throw new IOException("Lista de actualizări este invalidă."); entries.Add(new Entry { Path = parts[1], Hash = parts[0] }); }
            if (reader.ReadLine() != null) throw new IOException("Lista de actualizări este invalidă.");
        }
    }
    /// <summary>
    /// Redirects are not followed and caching is off. A returned status other than 200 disposes the
    /// response and throws, so callers receive only OK responses, which they must dispose. Getting
    /// the response times out after 12 s and each read after 20 s.
    /// </summary>
    static HttpWebResponse Request(string path) {
        var request = (HttpWebRequest)WebRequest.Create(UpdateUrl + path);
        request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 20000; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Răspuns neașteptat de la serverul de actualizare."); }
        return response;
    }
    /// <summary>
    /// Manifest paths use '/', which is converted to the local separator under the game folder.
    /// </summary>
    static string LocalPath(string folder, Entry item) { return Path.Combine(folder, item.Path.Replace('/', Path.DirectorySeparatorChar)); }
    /// <summary>
    /// Lowercase hex without dashes, the same form the manifest pattern accepts.
    /// </summary>
    static string Hash(string file) { using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Works in two phases: every file is downloaded to a uniquely named staged file and checked
    /// against its hash, and only then are all of them swapped in. If any step fails, committed
    /// files are undone in reverse order and the error is rethrown. Staged files are always
    /// removed; backups are removed only after full success.
    /// </summary>
    static void InstallUpdates(string folder, List<Entry> entries, IProgress<int> progress) {
        var committed = new List<Entry>();
        try {
            for (int i = 0; i < entries.Count; i++) {
                Entry item = entries[i]; string local = LocalPath(folder, item); Directory.CreateDirectory(Path.GetDirectoryName(local)); item.Staged = local + "." + Guid.NewGuid().ToString("N") + ".new";
                // Files are fetched by their hash under files/, so the download address depends
                // only on the expected content.
                using (HttpWebResponse response = Request("files/" + item.Hash)) using (Stream source = response.GetResponseStream()) using (FileStream target = File.Create(item.Staged)) {
                    byte[] buffer = new byte[65536]; long total = 0; int read;
                    // Downloads fill 0 to 95 percent, with an equal share for each file. With 3
                    // files and the second half done: 95 × (1 + 0.5) / 3 = 47.5, reported as 47.
                    // Nothing is reported without a Content-Length.
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { target.Write(buffer, 0, read); total += read; if (response.ContentLength > 0) progress.Report((int)(95 * (i + Math.Min(1D, (double)total / response.ContentLength)) / entries.Count)); }
                }
                if (Hash(item.Staged) != item.Hash) throw new IOException("Fișierul descărcat nu a trecut verificarea.");
            }
            foreach (Entry item in entries) {
                string local = LocalPath(folder, item); item.Backup = item.Staged + ".backup"; item.Created = !File.Exists(local);
                // File.Replace keeps the old file under the backup name for rollback, while a new
                // file is simply moved into place.
                if (item.Created) File.Move(item.Staged, local); else File.Replace(item.Staged, local, item.Backup); committed.Add(item);
            }
        } catch {
            // New files are deleted and replaced ones are restored from their backups, newest
            // first.
            foreach (Entry item in committed.AsEnumerable().Reverse()) { string local = LocalPath(folder, item); if (item.Created) File.Delete(local); else File.Replace(item.Backup, local, null); }
            throw;
        }
        finally { foreach (Entry item in entries) if (item.Staged != null) File.Delete(item.Staged); }
        // Reached only after every file was committed. The finally block has already cleared the
        // staged names, which File.Delete ignores once a file has been moved into place.
        foreach (Entry item in committed) File.Delete(item.Backup);
    }
}
