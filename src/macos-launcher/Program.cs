/*
 * Runs a tray-resident launcher that opens a configured web address in an app-style browser window
 * and keeps that window watched. Main resolves the address, takes a named mutex so only one
 * launcher runs, and hands control to LauncherContext, which owns the tray icon and menu. Each
 * launch shows a SplashForm, then starts the browser through Program.OpenBrowser. Browser exit
 * events are posted back to the UI thread, where a setting read from NeonCordLauncher.ini decides
 * between reopening after a delay and showing a notice. The same ini file, created with defaults
 * on first run, also supplies the address and an optional browser path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NeonCord
{
    internal static class Program
    {
        private const string AppName = "NeonCord";
        private const string DefaultUrl = "https://chat-app.example";
        /// <summary>
        /// Kept in a static field so the mutex object stays reachable, and the instance keeps
        /// holding it, for the whole process lifetime.
        /// </summary>
        private static Mutex mutex;
        private static LauncherContext context;

        [STAThread]
        private static void Main(string[] args)
        {
            // The address is resolved before the mutex check, so a second instance can still open
            // the requested address.
            string url = ReadUrl(args);
            bool createdNew;
            mutex = new Mutex(true, "NeonCordLauncher.SingleInstance", out createdNew);

            // Another process already owns the mutex: this instance only opens a window and exits
            // without creating a second tray icon.
            if (!createdNew)
            {
                OpenBrowser(url);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            context = new LauncherContext(url);
            // Blocks until LauncherContext.ExitLauncher calls ExitThread.
            Application.Run(context);
        }

        internal static string BaseDirectory
        {
            get
            {
                // Location can be empty, for example when the assembly was not loaded from a file;
                // the working directory is used instead.
                string location = Assembly.GetExecutingAssembly().Location;
                return string.IsNullOrEmpty(location) ? Environment.CurrentDirectory : Path.GetDirectoryName(location);
            }
        }

        /// <summary>
        /// Sources in priority order: the last --url= argument, the NEONCORD_URL environment
        /// variable, the last Url key in the ini file, then DefaultUrl. An empty value at any step
        /// falls through to the next.
        /// </summary>
        private static string ReadUrl(string[] args)
        {
            string url = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i] ?? string.Empty;
                    // Substring(6) drops the six characters of the "--url=" prefix; later
                    // arguments overwrite earlier ones.
                    if (arg.StartsWith("--url=", StringComparison.OrdinalIgnoreCase)) url = arg.Substring(6).Trim();
                }
            }

            if (!string.IsNullOrEmpty(url)) return NormalizeUrl(url);

            string env = Environment.GetEnvironmentVariable("NEONCORD_URL");
            if (!string.IsNullOrEmpty(env)) return NormalizeUrl(env.Trim());

            string iniPath = Path.Combine(BaseDirectory, "NeonCordLauncher.ini");
            if (!File.Exists(iniPath))
            {
                // Writes a template without a byte order mark; a failed write, such as a read-only
                // folder, is ignored and the read below then fails into the default.
                try { File.WriteAllText(iniPath, "[NeonCord]\r\n; Yayındaki NeonCord adresinizi buraya yazın.\r\nUrl=" + DefaultUrl + "\r\nAutoRestart=false\r\nBrowser=\r\n", new System.Text.UTF8Encoding(false)); }
                catch { }
            }

            string iniUrl = null;
            try
            {
                string[] lines = File.ReadAllLines(iniPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    // Skips blank lines, comment lines and section headers, so a Url key is found
                    // whatever section it sits in.
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                    int sep = line.IndexOf('=');
                    // sep < 1 rejects lines without '=' and lines with an empty key, such as
                    // "=value".
                    if (sep < 1) continue;
                    string key = line.Substring(0, sep).Trim();
                    string value = line.Substring(sep + 1).Trim();
                    if (key.Equals("Url", StringComparison.OrdinalIgnoreCase)) iniUrl = value;
                }
            }
            catch { }

            return NormalizeUrl(string.IsNullOrEmpty(iniUrl) ? DefaultUrl : iniUrl);
        }

        private static string NormalizeUrl(string value)
        {
            string url = string.IsNullOrEmpty(value) ? DefaultUrl : value.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Reads the file on every call, so an edited AutoRestart value applies at the next browser
        /// exit without restarting the launcher. The first AutoRestart key decides; only "true" or
        /// "1", in any case, enable it, and a missing file or read error means false.
        /// </summary>
        internal static bool ReadAutoRestart()
        {
            try
            {
                string path = Path.Combine(BaseDirectory, "NeonCordLauncher.ini");
                if (!File.Exists(path)) return false;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    int sep = line.IndexOf('=');
                    if (sep < 1) continue;
                    string key = line.Substring(0, sep).Trim();
                    string value = line.Substring(sep + 1).Trim();
                    if (key.Equals("AutoRestart", StringComparison.OrdinalIgnoreCase))
                        return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("1", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the first Browser key with a non-empty value, so the empty "Browser=" line in
        /// the template is passed over; null when nothing is set or the file can't be read.
        /// </summary>
        private static string ReadBrowserOverride()
        {
            try
            {
                string path = Path.Combine(BaseDirectory, "NeonCordLauncher.ini");
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    int sep = line.IndexOf('=');
                    if (sep < 1) continue;
                    string key = line.Substring(0, sep).Trim();
                    string value = line.Substring(sep + 1).Trim();
                    if (key.Equals("Browser", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                        return value;
                }
            }
            catch { }
            return null;
        }

        internal static string FindBrowser()
        {
            string overridePath = ReadBrowserOverride();
            // An override path is used only if the file exists; otherwise the fixed candidates are
            // tried.
            if (!string.IsNullOrEmpty(overridePath) && File.Exists(overridePath)) return overridePath;

            string[] candidates = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google\\Chrome\\Application\\chrome.exe")
            };

            // Candidates are checked in array order and the first existing executable wins; null
            // means none was found.
            foreach (string candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Returns the started process for LauncherContext to watch, or null when nothing could be
        /// started, including after the error message box.
        /// </summary>
        internal static Process OpenBrowser(string url)
        {
            try
            {
                string browser = FindBrowser();
                if (browser != null)
                {
                    // A dedicated profile directory under LocalApplicationData keeps this window
                    // apart from the user's normal browser profile; CreateDirectory does nothing
                    // if it already exists.
                    string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "browser");
                    Directory.CreateDirectory(profile);
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = browser;
                    info.Arguments = "--app=\"" + url + "\" --user-data-dir=\"" + profile + "\" --no-first-run --disable-features=msEdgeSidebarV2";
                    // The browser executable is started directly with its arguments rather than
                    // through the shell.
                    info.UseShellExecute = false;
                    return Process.Start(info);
                }

                // With no browser found, the address is handed to the shell's default handler;
                // Process.Start may return null in that case, so the window may not be watched.
                ProcessStartInfo fallback = new ProcessStartInfo(url);
                fallback.UseShellExecute = true;
                return Process.Start(fallback);
            }
            catch
            {
                MessageBox.Show("NeonCord açılamadı. NeonCordLauncher.ini içindeki Url değerini kontrol edin.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Adds or removes a value named AppName under the current user's Run key, holding the
        /// quoted path of this executable. DeleteValue with false does not throw when the value is
        /// absent, and any registry error is ignored.
        /// </summary>
        internal static void SetStartup(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key == null) return;
                    if (enabled) key.SetValue(AppName, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                    else key.DeleteValue(AppName, false);
                }
            }
            catch { }
        }

        internal static bool IsStartupEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                {
                    // Only the presence of the value is checked, not the path it holds.
                    return key != null && key.GetValue(AppName) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Draws a 32x32 icon: dark background, filled circle and a centred bold "N". Any drawing
        /// failure falls back to the system application icon.
        /// </summary>
        internal static Icon CreateTrayIcon()
        {
            try
            {
                Bitmap bmp = new Bitmap(32, 32);
                using (Graphics g = Graphics.FromImage(bmp))
                using (Brush gold = new SolidBrush(Color.FromArgb(255, 210, 63)))
                using (Font font = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel))
                using (Brush text = new SolidBrush(Color.FromArgb(8, 10, 18)))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.FromArgb(8, 10, 18));
                    g.FillEllipse(gold, 2, 2, 28, 28);
                    using (StringFormat format = new StringFormat()) { format.Alignment = StringAlignment.Center; format.LineAlignment = StringAlignment.Center; g.DrawString("N", font, text, new RectangleF(0, 0, 32, 32), format); }
                }
                // GetHicon creates a native icon handle from the bitmap, which Icon.FromHandle
                // wraps.
                return Icon.FromHandle(bmp.GetHicon());
            }
            catch { return SystemIcons.Application; }
        }
    }

    /// <summary>
    /// Runs the message loop without a main form; its lifetime is the tray icon's, and it ends only
    /// through ExitLauncher.
    /// </summary>
    internal sealed class LauncherContext : ApplicationContext
    {
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem startupItem;
        private readonly string url;
        /// <summary>
        /// The most recently started browser process; exit events from any other process are
        /// ignored by comparing against this field.
        /// </summary>
        private Process browser;
        /// <summary>
        /// Set for good by ExitLauncher, and briefly by Restart around its Kill call.
        /// </summary>
        private bool exiting;
        private SplashForm splash;
        /// <summary>
        /// UI-thread context that Exited handlers post to, since Process raises Exited on a
        /// thread-pool thread.
        /// </summary>
        private readonly SynchronizationContext ui;

        public LauncherContext(string url)
        {
            this.url = url;
            ContextMenuStrip menu = new ContextMenuStrip();
            // Read after the ContextMenuStrip is created, because creating the first WinForms
            // control installs the UI-thread context; read before any control exists it could be
            // null.
            ui = SynchronizationContext.Current;
            menu.Items.Add(new ToolStripMenuItem("NeonCord'u Aç", null, delegate { Launch(); }));
            menu.Items.Add(new ToolStripMenuItem("Yeniden Başlat", null, delegate { Restart(); }));
            menu.Items.Add(new ToolStripSeparator());
            startupItem = new ToolStripMenuItem("Windows ile başlat", null, delegate { ToggleStartup(); });
            // The checkmark starts from the registry state, not from a stored setting.
            startupItem.Checked = Program.IsStartupEnabled();
            menu.Items.Add(startupItem);
            menu.Items.Add(new ToolStripMenuItem("Site adresini kopyala", null, delegate { CopyUrl(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Çıkış", null, delegate { ExitLauncher(); }));

            tray = new NotifyIcon();
            tray.Icon = Program.CreateTrayIcon();
            tray.Text = "NeonCord";
            tray.Visible = true;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Launch(); };
            tray.BalloonTipTitle = "NeonCord";
            tray.BalloonTipText = "NeonCord arka planda çalışıyor. Açmak için simgeye çift tıklayın.";
            tray.ShowBalloonTip(2500);
            // The first window opens immediately on startup, not only on double-click.
            Launch();
        }

        private void Launch()
        {
            // Aynı adresin ikinci pencere olarak açılmasını önlemek için önceki pencere açıksa onu temiz kapat.
            if (browser != null && !browser.HasExited)
            {
                // CloseMainWindow only asks the window to close and is not waited on; the new
                // launch starts right away.
                try { browser.CloseMainWindow(); } catch { }
            }
            ShowSplash();
            browser = Program.OpenBrowser(url);
            if (browser != null)
            {
                // Exited is raised only when EnableRaisingEvents is set before the process ends.
                browser.EnableRaisingEvents = true;
                // The handler posts to the UI thread so OnBrowserExited reads browser and uses the
                // tray on the thread that owns them.
                browser.Exited += delegate(object sender, EventArgs e) { ui.Post(delegate { OnBrowserExited(sender); }, null); };
            }
        }

        private void ShowSplash()
        {
            // Closes any earlier splash first so at most one is showing; a failed splash leaves
            // the field null and the launch continues.
            try { if (splash != null && !splash.IsDisposed) splash.Close(); } catch { }
            try { splash = new SplashForm(url); splash.Show(); }
            catch { splash = null; }
        }

        private void OnBrowserExited(object exited)
        {
            // Launcher'ın kendi kapattığı pencerenin (Yeniden Başlat, Aç, Çıkış) geç gelen çıkışı sayılmaz.
            if (exiting || exited != browser) return;
            // Auto-restart waits 1500 ms on a pool thread, then checks exiting again so an exit
            // chosen during the wait cancels the relaunch. This path calls OpenBrowser directly
            // and shows no splash.
            if (Program.ReadAutoRestart())
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Thread.Sleep(1500);
                    if (!exiting)
                    {
                        try
                        {
                            browser = Program.OpenBrowser(url);
                            if (browser != null)
                            {
                                browser.EnableRaisingEvents = true;
                                browser.Exited += delegate(object sender, EventArgs e) { ui.Post(delegate { OnBrowserExited(sender); }, null); };
                            }
                        }
                        catch { }
                    }
                });
            }
            else
            {
                // Without auto-restart the launcher stays in the tray and only shows a notice.
                tray.ShowBalloonTip(1800, "NeonCord", "Pencere kapandı. Yeniden açmak için simgeye çift tıklayın.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Kills the current window rather than asking it to close, then launches anew. Launch
        /// replaces the browser field, so the killed process's late Exited event fails the identity
        /// check in OnBrowserExited.
        /// </summary>
        private void Restart()
        {
            if (browser != null && !browser.HasExited)
            {
                exiting = true;
                try { browser.Kill(); } catch { }
                exiting = false;
            }
            Launch();
        }

        private void ToggleStartup()
        {
            // The new state comes from the registry rather than the checkmark, so a change made
            // outside the launcher is respected.
            bool enabled = !Program.IsStartupEnabled();
            Program.SetStartup(enabled);
            startupItem.Checked = enabled;
        }

        private void CopyUrl()
        {
            // Copies the normalized address; clipboard errors, such as another program holding the
            // clipboard, are ignored.
            try { Clipboard.SetText(url); } catch { }
        }

        private void ExitLauncher()
        {
            // Set first so Exited events caused by the kill below are ignored and a pending
            // auto-restart delay gives up.
            exiting = true;
            try { if (splash != null && !splash.IsDisposed) splash.Close(); } catch { }
            if (browser != null && !browser.HasExited)
            {
                try { browser.Kill(); } catch { }
            }
            // Hiding the icon before disposing removes it from the notification area immediately.
            tray.Visible = false;
            tray.Dispose();
            // Ends Application.Run in Main, which then returns and ends the process.
            ExitThread();
        }
    }

    // Tray ikonuna çift tıklanınca ya da ilk açılışta görünen küçük, topmost "NeonCord" ekranı.
    // Ağ isteği atmaz; yalnızca beklerken görünen bir açılış göstergesidir.
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread and Close needs no marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer;
        private readonly string url;

        /// <summary>
        /// The address is kept only for the link, which opens it through the shell's default
        /// handler regardless of which browser FindBrowser would choose.
        /// </summary>
        public SplashForm(string url)
        {
            this.url = url;
            this.Text = "NeonCord";
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(380, 148);
            // Borderless, centred, topmost and listed in the taskbar, so it stays visible while
            // the browser window is still starting.
            this.ShowInTaskbar = true;
            this.TopMost = true;
            this.BackColor = Color.FromArgb(10, 12, 20);
            this.DoubleBuffered = true;

            Label title = new Label();
            title.Text = "NEONCORD";
            title.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(255, 210, 63);
            title.BackColor = Color.Transparent;
            title.SetBounds(24, 18, 332, 26);
            this.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "Uygulama açılıyor…";
            sub.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            sub.ForeColor = Color.FromArgb(214, 219, 233);
            sub.BackColor = Color.Transparent;
            sub.SetBounds(24, 50, 332, 20);
            this.Controls.Add(sub);

            Label note = new Label();
            note.Text = "İlk açılışta sunucunun uyanması 30-60 sn sürebilir.";
            note.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            note.ForeColor = Color.FromArgb(150, 156, 176);
            note.BackColor = Color.Transparent;
            note.SetBounds(24, 74, 332, 18);
            this.Controls.Add(note);

            LinkLabel link = new LinkLabel();
            link.Text = "Pencere açılmazsa buraya tıkla";
            link.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            link.LinkColor = Color.FromArgb(124, 92, 255);
            link.ActiveLinkColor = Color.FromArgb(255, 210, 63);
            link.BackColor = Color.Transparent;
            link.SetBounds(24, 104, 332, 20);
            link.LinkClicked += delegate
            {
                try { Process.Start(new ProcessStartInfo(this.url) { UseShellExecute = true }); } catch { }
                // Closing the splash after the link click leaves the opened window in front.
                Close();
            };
            this.Controls.Add(link);

            // 2.8 sn sonra otomatik kapanır.
            timer = new System.Windows.Forms.Timer();
            // 2800 ms, counted from when the form is shown, since the timer starts in OnShown.
            timer.Interval = 2800;
            timer.Tick += delegate { timer.Stop(); Close(); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor keeps the countdown from running before
            // the form is on screen.
            timer.Start();
        }

        /// <summary>
        /// With FormBorderStyle.None the form has no frame, so a one-pixel outline is painted on
        /// every repaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the right and bottom edges of the rectangle inside the
            // drawable area.
            using (Pen border = new Pen(Color.FromArgb(64, 70, 96), 1))
                e.Graphics.DrawRectangle(border, 0, 0, this.Width - 1, this.Height - 1);
        }
    }
}
