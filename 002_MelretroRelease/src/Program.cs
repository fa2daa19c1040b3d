/*
 * Runs an installer either headless or through a window. With exactly two arguments, "--prepare"
 * or "--check", it runs Install on the given folder without a UI, prints only throttled progress,
 * and returns Check's result as the exit code. Otherwise it suggests a folder, preferring a rooted
 * path saved under the current user's registry key, and shows SetupWindow. The window runs
 * Install.Prepare on a worker thread and marshals progress back to the UI thread. On success it
 * calls Register, which creates shortcuts and saves the chosen root, so the next run suggests that
 * root.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Melretro.Release
{
    internal static class Bootstrap
    {
        /// <summary>
        /// Main reads InstallRoot from this key and Register writes it, so both must use the same
        /// path for the saved folder to be suggested again.
        /// </summary>
        private const string SettingsKey = @"Software\Melretro\Studio";

        /// <summary>
        /// The WinForms dialogs and the late-bound COM shell object in Shortcut both need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                if (!Environment.Is64BitOperatingSystem)
                {
                    throw new InvalidOperationException("نسخة آياتي دي تحتاج ويندوز 64‑بت.");
                }
                // Any other argument count or flag falls through to the window, so "--check" with
                // no folder opens the GUI.
                if (args.Length == 2 && (args[0] == "--prepare" || args[0] == "--check"))
                {
                    var noninteractive = new Install(args[1]);
                    // "--check" only runs Check, while "--prepare" runs Prepare and then Check, so
                    // its exit code reflects the state after preparing.
                    if (args[0] == "--prepare")
                    {
                        noninteractive.Prepare((message, percent) => {
                            // Throttles console output: 25 and 50 print, 37 is dropped, and any
                            // negative (indeterminate) value always prints.
                            if (percent < 0 || percent % 25 == 0)
                            {
                                Console.WriteLine(message);
                            }
                        }, CancellationToken.None);
                    }
                    return noninteractive.Check();
                }
                // This default applies only when the registry holds no usable saved root.
                string suggested = Directory.Exists("D:\\")
                    ? @"D:\Melretro-Desktop\Windows"
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melretro Studio");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    string previous = key == null ? null : key.GetValue("InstallRoot") as string;
                    // A saved value that is blank or relative is ignored and the default above is
                    // kept.
                    if (!string.IsNullOrWhiteSpace(previous) && Path.IsPathRooted(previous))
                    {
                        suggested = previous;
                    }
                }
                using (var window = new SetupWindow(suggested))
                {
                    window.ShowDialog();
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any two-argument run counts as headless here, even with unrecognised flags. The
                // error text goes to setup-error.txt in args[1], and write failures are swallowed
                // so the exit code is still 1.
                if (args.Length == 2)
                {
                    try { File.WriteAllText(Path.Combine(args[1], "setup-error.txt"), ex.ToString(), Encoding.UTF8); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                    return 1;
                }
                MessageBox.Show(ex.Message, "آياتي — تعذّر التشغيل", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// The Start-menu shortcut is always attempted. InstallRoot is written last, so if a
        /// shortcut throws, the root is not saved.
        /// </summary>
        internal static void Register(Install app, bool desktop)
        {
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), app.ApplicationPath);
            if (desktop)
            {
                Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), app.ApplicationPath);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue("InstallRoot", app.RootPath);
            }
        }

        /// <summary>
        /// Returns silently when the special folder is empty or missing. GetTypeFromProgID with
        /// true throws if WScript.Shell is not registered. The icon is index 0 of the target file.
        /// </summary>
        internal static void Shortcut(string folder, string target)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic link = shell.CreateShortcut(Path.Combine(folder, "Melretro Studio.lnk"));
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Description = "آياتي — Quran Video Studio";
            link.IconLocation = target + ",0";
            link.Save();
        }
    }

    /// <summary>
    /// The running flag decides whether the stop button and closing the window cancel the install
    /// or just close it, and whether progress updates are still shown.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        /// <summary>
        /// A cancelled source cannot be reset. Cancelling also ends with the window closing, so a
        /// retry after an ordinary failure reuses an uncancelled token.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// True from the Start click until Prepare returns or throws; read by the stop button,
        /// FormClosing and UpdateStatus.
        /// </summary>
        private bool running;

        internal SetupWindow(string suggested)
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text = "مثبّت آياتي لويندوز";
            Width = 660; Height = 356; StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 7, ColumnCount = 1, Padding = new Padding(16)
            };
            Controls.Add(root);
            // A zero marks the row that takes all remaining height, which is row 4, the status
            // label.
            foreach (int h in new[] { 53, 58, 44, 37, 0, 26, 40 })
            {
                root.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
            }

            var head = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var badge = new PictureBox { Width = 44, Height = 44, SizeMode = PictureBoxSizeMode.Zoom, Image = Icon == null ? null : Icon.ToBitmap() };
            head.Controls.Add(badge);
            head.Controls.Add(new Label { Text = "آياتي ستوديو", Font = new Font("Segoe UI Semibold", 20), AutoSize = true });
            root.Controls.Add(head, 0, 0);
            root.Controls.Add(new Label
            {
                Text = "آياتي هينزّل حوالي 2 جيجابايت تلقائيًا أثناء التثبيت. بعده، التفريغ والتصدير يشتغلوا من غير نت ومن غير ما تثبّت أي مكوّن بإيدك.",
                Dock = DockStyle.Fill
            }, 0, 1);

            var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            TextBox path = new TextBox { Text = suggested, Dock = DockStyle.Fill, RightToLeft = RightToLeft.No };
            Button browse = new Button { Text = "تغيير…", Dock = DockStyle.Fill };
            pathRow.Controls.Add(path, 0, 0); pathRow.Controls.Add(browse, 1, 0);
            root.Controls.Add(pathRow, 0, 2);

            var options = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            var shortcut = new CheckBox { Text = "اختصار على سطح المكتب", AutoSize = true, Checked = true };
            var open = new CheckBox { Text = "فتح آياتي بعد التثبيت", AutoSize = true, Checked = true };
            options.Controls.Add(shortcut); options.Controls.Add(open);
            root.Controls.Add(options, 0, 3);

            status.Text = "اضغط تثبيت. لو التحميل اتوقف، هتقدر تكمّله."; status.Dock = DockStyle.Fill;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            root.Controls.Add(status, 0, 4);
            progress.Dock = DockStyle.Top; root.Controls.Add(progress, 0, 5);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            Button start = new Button { Text = "تثبيت", Width = 105, Height = 32 };
            Button stopButton = new Button { Text = "إلغاء", Width = 105, Height = 32 };
            buttons.Controls.Add(start); buttons.Controls.Add(stopButton);
            root.Controls.Add(buttons, 0, 6);

            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // A subfolder is appended, so choosing a drive root still installs into
                        // its own folder.
                        path.Text = Path.Combine(dialog.SelectedPath, "Melretro Studio");
                    }
                }
            };
            stopButton.Click += (s, e) => {
                if (running)
                {
                    stop.Cancel(); stopButton.Enabled = false;
                    status.Text = "جاري الإيقاف…";
                }
                else Close();
            };
            // Closing during an install only requests cancellation and keeps the window open; the
            // cancel handler below closes it once running is false.
            FormClosing += (s, e) => { if (running) { stop.Cancel(); e.Cancel = true; } };
            start.Click += async (s, e) => {
                // Control values are read on the UI thread before the await, so the worker never
                // touches the controls.
                string effectivePath = path.Text;
                bool addDesktopShortcut = shortcut.Checked;
                bool openAfterInstall = open.Checked;
                running = true;
                start.Enabled = false; path.Enabled = false; browse.Enabled = false;
                stopButton.Text = "إيقاف مؤقت";
                try
                {
                    var app = new Install(effectivePath);
                    // Prepare runs off the UI thread and reports through UpdateStatus, which posts
                    // each update back with BeginInvoke.
                    await Task.Run(() => app.Prepare(UpdateStatus, stop.Token));
                    running = false;
                    try { Bootstrap.Register(app, addDesktopShortcut); }
                    catch (Exception) { MessageBox.Show(this, "آياتي اتثبت، لكن الاختصار ما اتعملش. افتح الملف من هنا:\n" + app.ApplicationPath, Text); }
                    if (openAfterInstall) app.Open();
                    else MessageBox.Show(this, "تم التثبيت. افتح Melretro Studio من قائمة Start.", Text);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (OperationCanceledException) { running = false; Close(); }
                catch (Exception ex)
                {
                    // Restores the controls so the user can retry; the token was not cancelled on
                    // this path, so it stays usable.
                    running = false; start.Enabled = true; path.Enabled = true; browse.Enabled = true; stopButton.Text = "إلغاء";
                    progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
                    status.Text = "التثبيت ما كملش. الملفات اللي اتنزّلت هتفضل موجودة للمحاولة الجاية.";
                    MessageBox.Show(this, ex.Message, "آياتي — تعذّر التثبيت", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            // Releases the token source and the bitmap that was made from the window icon.
            FormClosed += (s, e) => { stop.Dispose(); if (badge.Image != null) badge.Image.Dispose(); };
        }

        /// <summary>
        /// Callable from the worker thread: BeginInvoke queues the update without blocking. Updates
        /// that arrive after a stop or after completion are dropped. A negative percent switches
        /// the bar to marquee and leaves Value unchanged. Values above 100 are clamped, so 130
        /// shows as 100.
        /// </summary>
        private void UpdateStatus(string message, int percent)
        {
            BeginInvoke(new Action(() => {
                if (!running || stop.IsCancellationRequested) return;
                status.Text = message;
                progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (percent >= 0) progress.Value = Math.Min(100, percent);
            }));
        }
    }
}
