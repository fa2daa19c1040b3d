/*
 * Runs a right-to-left Windows Forms editing studio that pairs a recitation file with a chosen
 * surah. A local Python engine transcribes and times each verse; the verses are previewed over an
 * optional background with MCI audio playback, and MP4 or SRT files are exported through the same
 * engine. Each engine call goes through Work, which starts one Python process, writes the request
 * as JSON to its stdin and reads JSON lines back from stdout. Only one call runs at a time,
 * tracked by current. Preview media comes from short ffmpeg jobs writing into the scratch folder.
 * In check mode the window stays invisible, loads the library once and reports readiness through
 * CheckSummary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Melretro.Release {
/// <summary>
/// Both entry points show the same window modally; the last constructor argument chooses between
/// the interactive editor and the hidden readiness probe.
/// </summary>
internal static class Studio {
    internal static void Open(string payloadRoot, string dataRoot, string python, string ffmpeg, string ffprobe) {
        using (StudioWindow window = new StudioWindow(payloadRoot, dataRoot, python, ffmpeg, ffprobe, false)) window.ShowDialog();
    }

    /// <summary>
    /// Returns 1 whenever the probe left CheckSummary null: an incomplete library, an engine that
    /// is not ready, a worker failure or the 35-second timeout. Otherwise it prints the summary and
    /// returns 0.
    /// </summary>
    internal static int Check(string payloadRoot, string dataRoot, string python, string ffmpeg, string ffprobe) {
        using (StudioWindow window = new StudioWindow(payloadRoot, dataRoot, python, ffmpeg, ffprobe, true)) {
            window.ShowDialog();
            if (window.CheckSummary == null) return 1;
            Console.WriteLine(window.CheckSummary);
            return 0;
        }
    }

    private sealed class StudioWindow : Form {
        /// <summary>
        /// Passed to ffmpeg as -format_whitelist in StartPreviewJob, so preview jobs only demux
        /// these container and image formats.
        /// </summary>
        private const string PreviewFormats = "mp3,wav,flac,ogg,aac,mov,mp4,m4a,3gp,3g2,mj2,matroska,webm,image2,jpeg_pipe,png_pipe,webp_pipe,bmp_pipe";
        private static readonly Color Background = Color.FromArgb(8, 21, 40);
        private static readonly Color PanelColor = Color.FromArgb(17, 34, 54);
        private static readonly Color Accent = Color.FromArgb(53, 219, 237);
        /// <summary>
        /// Writes no byte-order mark, and the second argument makes decoding throw on invalid UTF-8
        /// rather than substitute characters; used for the engine pipes and for translation files.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Sends textual commands to the Windows multimedia (MCI) layer; it is only called through
        /// SendMci, and a return value of 0 means success.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
        private static extern int MciSendString(string command, StringBuilder result, int capacity,
            IntPtr hwnd);

        private readonly string worker;
        private readonly string data;
        private readonly string model;
        private readonly string scratch;
        private readonly string python;
        private readonly string ffmpeg;
        private readonly string ffprobe;
        private readonly bool check;
        /// <summary>
        /// Serves as the JSON codec for the engine pipe and for translation files; MaxJsonLength
        /// (12 MiB) also caps the stdout line length that Receive will parse.
        /// </summary>
        private readonly JavaScriptSerializer wire = new JavaScriptSerializer {
            MaxJsonLength = 12 * 1024 * 1024, RecursionLimit = 40
        };
        private readonly TableLayoutPanel layout = new TableLayoutPanel();
        private readonly ComboBox surah = new ComboBox();
        private readonly ComboBox edition = new ComboBox();
        private readonly ComboBox aspect = new ComboBox();
        private readonly Label audioInfo = new Label();
        private readonly Label backgroundInfo = new Label();
        private readonly Label status = new Label();
        private readonly ListView view = new ListView();
        private readonly PreviewSurface preview = new PreviewSurface();
        private readonly EditTimeline timeline = new EditTimeline();
        private readonly Label clock = new Label();
        private readonly Label previewNote = new Label();
        private readonly NumericUpDown cueStart = TimeInput();
        private readonly NumericUpDown cueEnd = TimeInput();
        private readonly Button play;
        private readonly Button editTiming;
        private readonly Timer playerClock;
        /// <summary>
        /// Unique per window, so the MCI device this window opens cannot clash with another alias
        /// in the process.
        /// </summary>
        private readonly string audioAlias = "melretro" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Holds the timing cues drawn by the preview and the timeline. They stay index-aligned
        /// with rows and with the list view items, and ApplyTimingEdit updates all three at the
        /// same index.
        /// </summary>
        private readonly List<VerseCue> cues = new List<VerseCue>();
        /// <summary>
        /// Holds the selected translation's text for the selected surah, keyed by ayah number; when
        /// it is empty, captions fall back to the cue's own text.
        /// </summary>
        private readonly Dictionary<int, string> previewTranslation = new Dictionary<int, string>();
        private string currentTranslation = "arabic";
        private bool translationRtl = true;
        /// <summary>
        /// Tracks the ffmpeg job that is preparing audio (and, below, the background still).
        /// Completion callbacks compare against these fields and drop results from jobs that have
        /// since been replaced.
        /// </summary>
        private PreviewJob audioJob;
        private PreviewJob imageJob;
        /// <summary>
        /// The WAV file currently open in MCI; ClosePreviewAudio deletes it.
        /// </summary>
        private string preparedAudio;
        private bool audioOpened;
        private bool playing;
        /// <summary>
        /// Set while RefreshPreviewAt recolours list rows, so SelectCueFromList ignores any
        /// selection event that change raises.
        /// </summary>
        private bool selectFromPlayback;
        /// <summary>
        /// Index into cues of the row being edited, or -1 when no row is selected.
        /// </summary>
        private int selectedCue = -1;
        private double playhead;
        /// <summary>
        /// Length of the audio in seconds. It is taken from the transcription result when that
        /// value lies in (0, 10800], otherwise from the length MCI measures. Seeks and timing edits
        /// are clamped to it.
        /// </summary>
        private double sourceDuration;
        private Icon studioIcon;
        private readonly Button chooseAudio;
        private readonly Button chooseBackground;
        private readonly Button resetBackground;
        private readonly Button transcribe;
        private readonly Button import;
        private readonly Button render;
        private readonly Button arabicSrt;
        private readonly Button translationSrt;
        private readonly Button cancel;
        private readonly Timer checkTimeout;
        /// <summary>
        /// The running engine call. While it is non-null, Work refuses to start another call and
        /// RefreshControls disables most inputs.
        /// </summary>
        private Child current;
        private string audioPath;
        private string backgroundPath;
        /// <summary>
        /// Verse rows exactly as the engine returned them, except for start/end values changed by
        /// ApplyTimingEdit; they are sent back in render and subtitle requests.
        /// </summary>
        private object[] rows = new object[0];
        /// <summary>
        /// True only when the engine reported every expected verse and no need for review; it gates
        /// all three export buttons.
        /// </summary>
        private bool complete;
        /// <summary>
        /// True while LoadLibrary repopulates the combos, so the surah change handler keeps the
        /// existing verses.
        /// </summary>
        private bool reloading;
        private bool libraryReady;
        private bool closing;

        /// <summary>
        /// Set only in check mode, and only when the library lists 114 surahs and at least 77
        /// editions and the engine reports ready; Check treats null as failure.
        /// </summary>
        internal string CheckSummary { get; private set; }

        internal StudioWindow(string payloadRoot, string dataRoot, string python, string ffmpeg,
            string ffprobe, bool check) {
            // The engine script runs through Work, and the data, model and scratch paths derived
            // here are handed to it as command-line options.
            worker = Path.Combine(payloadRoot, "engine", "desktop_engine.py");
            data = Path.Combine(dataRoot, "data");
            model = Path.Combine(dataRoot, "models", "turbo");
            scratch = Path.Combine(dataRoot, "scratch");
            this.python = python;
            this.ffmpeg = ffmpeg;
            this.ffprobe = ffprobe;
            this.check = check;
            Text = "آياتي | استوديو المونتاج";
            // If the icon cannot be extracted, the form keeps its default icon; studioIcon is
            // disposed in OnClosing.
            try { studioIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); if (studioIcon != null) Icon = studioIcon; }
            catch (ArgumentException) { } catch (IOException) { }
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 815);
            MinimumSize = new Size(880, 660);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Segoe UI", 11F);
            BackColor = Background;
            ForeColor = Color.WhiteSmoke;

            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 1;
            layout.RowCount = 7;
            layout.Padding = new Padding(16);
            // Pixel heights for the seven layout rows. The 0 entry becomes a 100% row, so row 3
            // (the work area) takes all remaining height; rows 0–2 are the title, actions and
            // media labels, and rows 4–6 are playback controls, timeline and status.
            foreach (int h in new int[] { 57, 44, 36, 0, 41, 132, 36 }) {
                layout.RowStyles.Add(h == 0
                    ? new RowStyle(SizeType.Percent, 100)
                    : new RowStyle(SizeType.Absolute, h));
            }
            Controls.Add(layout);

            FlowLayoutPanel top = Bar(0);
            if (studioIcon != null) {
                PictureBox tile = new PictureBox { Width = 40, Height = 40, SizeMode = PictureBoxSizeMode.Zoom,
                    Image = studioIcon.ToBitmap(), Margin = new Padding(7) };
                // The bitmap made by ToBitmap belongs to this picture box and is freed together
                // with it.
                tile.Disposed += delegate { if (tile.Image != null) tile.Image.Dispose(); };
                top.Controls.Add(tile);
            }
            top.Controls.Add(new Label { Text = "آياتي   |   استوديو المونتاج", AutoSize = true,
                Font = new Font("Segoe UI Semibold", 21F), Margin = new Padding(5, 6, 8, 0) });
            top.Controls.Add(new Label { Text = "ملفاتك بتفضل على جهازك", ForeColor = Accent,
                AutoSize = true, Margin = new Padding(7, 18, 8, 0) });
            FlowLayoutPanel actions = Bar(1);
            chooseAudio = AddButton(actions, "١  اختار التلاوة", delegate { PickMedia(true); });
            chooseBackground = AddButton(actions, "٢  اختار الخلفية",
                delegate { PickMedia(false); });
            resetBackground = AddButton(actions, "بدون خلفية",
                delegate { SetBackground(null); });
            import = AddButton(actions, "استيراد ترجمة JSON", Import);
            render = AddButton(actions, "تصدير MP4", delegate { Save(true, false); });
            cancel = AddButton(actions, "إلغاء العملية", Cancel);
            FlowLayoutPanel media = Bar(2);
            MediaLabel(media, audioInfo, "التلاوة: ما اخترتش ملف لسه");
            MediaLabel(media, backgroundInfo, "الخلفية: لون ثابت");

            TableLayoutPanel workArea = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                Margin = new Padding(0, 3, 0, 1)
            };
            workArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61F));
            workArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39F));
            workArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Splits the flexible row between the preview panel (61%) and the verse side panel
            // (39%).
            layout.Controls.Add(workArea, 0, 3);

            TableLayoutPanel previewPanel = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                BackColor = PanelColor, Margin = new Padding(3)
            };
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            previewPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workArea.Controls.Add(previewPanel, 0, 0);
            FlowLayoutPanel previewBar = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            previewBar.Controls.Add(new Label { Text = "معاينة الفيديو",
                ForeColor = Accent, AutoSize = true, Margin = new Padding(8, 8, 15, 0) });
            AddCombo(previewBar, aspect, 67, "المقاس");
            previewPanel.Controls.Add(previewBar, 0, 0);
            preview.Dock = DockStyle.Fill;
            previewPanel.Controls.Add(preview, 0, 1);
            LabelStyle(previewNote, "اختار التلاوة والسورة عشان تشوف الآيات مع الصوت.");
            previewNote.ForeColor = Color.Silver;
            previewPanel.Controls.Add(previewNote, 0, 2);

            TableLayoutPanel side = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6,
                BackColor = PanelColor, Margin = new Padding(3)
            };
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The list view in side row 3 gets the 100% row; the other rows hold the title,
            // surah/transcribe, language, timing inputs and SRT buttons.
            foreach (int h in new int[] { 34, 39, 38, 0, 40, 40 })
                side.RowStyles.Add(h == 0
                    ? new RowStyle(SizeType.Percent, 100)
                    : new RowStyle(SizeType.Absolute, h));
            workArea.Controls.Add(side, 1, 0);
            Label rowsTitle = new Label();
            LabelStyle(rowsTitle, "الآيات والتوقيت");
            rowsTitle.ForeColor = Accent;
            side.Controls.Add(rowsTitle, 0, 0);
            FlowLayoutPanel controls = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            side.Controls.Add(controls, 0, 1);
            AddCombo(controls, surah, 150, "السورة");
            transcribe = AddButton(controls, "٣  فرّغ التلاوة", BeginTranscription);
            FlowLayoutPanel options = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            side.Controls.Add(options, 0, 2);
            AddCombo(options, edition, 208, "اللغة");
            // Changing the language reloads the preview translation from disk and re-evaluates
            // whether the translation SRT button is allowed.
            edition.SelectedIndexChanged += delegate {
                LoadPreviewTranslation();
                RefreshControls();
            };
            aspect.Items.Add("9:16");
            aspect.Items.Add("16:9");
            aspect.SelectedIndex = 0;
            // Only the preview orientation changes here; the selected aspect text is sent to the
            // engine at export time.
            aspect.SelectedIndexChanged += delegate {
                preview.Landscape = aspect.SelectedIndex == 1;
                preview.Invalidate();
            };
            // Any surah change made by the user discards the verses, because they were timed
            // against the previous surah.
            surah.SelectedIndexChanged += delegate {
                // A library reload restores the same surah, so its verses stay.
                if (!reloading) InvalidateRows();
                RefreshControls();
            };
            view.Dock = DockStyle.Fill;
            view.View = View.Details;
            view.FullRowSelect = true;
            view.GridLines = true;
            view.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            view.BackColor = PanelColor;
            view.ForeColor = Color.WhiteSmoke;
            view.Font = new Font("Segoe UI", 9F);
            view.Columns.Add("الآية", 38);
            view.Columns.Add("البداية", 71);
            view.Columns.Add("النهاية", 71);
            view.Columns.Add("نص المصحف", 200);
            // Keeps the text column filling the rest of the list: a client width of 400 gives it
            // 211 pixels, and it never drops below 70.
            view.Resize += delegate { view.Columns[3].Width = Math.Max(70, view.ClientSize.Width - 189); };
            view.SelectedIndexChanged += SelectCueFromList;
            side.Controls.Add(view, 0, 3);
            FlowLayoutPanel timing = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            timing.Controls.Add(new Label { Text = "بداية", AutoSize = true,
                Margin = new Padding(4, 9, 3, 0) });
            timing.Controls.Add(cueStart);
            timing.Controls.Add(new Label { Text = "نهاية", AutoSize = true,
                Margin = new Padding(4, 9, 3, 0) });
            timing.Controls.Add(cueEnd);
            editTiming = AddButton(timing, "طبّق", ApplyTimingEdit);
            side.Controls.Add(timing, 0, 4);
            FlowLayoutPanel finish = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            arabicSrt = AddButton(finish, "SRT عربي", delegate { Save(false, true); });
            translationSrt = AddButton(finish, "SRT الترجمة",
                delegate { Save(false, false); });
            side.Controls.Add(finish, 0, 5);

            FlowLayoutPanel editControls = Bar(4);
            editControls.Controls.Add(new Label { Text = "الخط الزمني", ForeColor = Accent,
                AutoSize = true, Margin = new Padding(8, 9, 8, 0) });
            play = AddButton(editControls, "▶ تشغيل", PlayPause);
            // Skip buttons move five seconds either way; Seek clamps the target to
            // 0..sourceDuration.
            AddButton(editControls, "−٥ ث", delegate { Seek(playhead - 5.0); });
            AddButton(editControls, "+٥ ث", delegate { Seek(playhead + 5.0); });
            MediaLabel(editControls, clock, "00:00 / 00:00");
            clock.RightToLeft = RightToLeft.No;
            timeline.Dock = DockStyle.Fill;
            // Clicks on the timeline seek. The timeline shares the same cues list instance, so
            // timing edits appear without copying.
            timeline.SeekRequested += Seek;
            timeline.Cues = cues;
            layout.Controls.Add(timeline, 0, 5);
            LabelStyle(status, "جاري قراءة المصحف والترجمات…");
            layout.Controls.Add(status, 0, 6);

            // Polls MCI roughly eleven times a second while audio is playing.
            playerClock = new Timer { Interval = 88 };
            playerClock.Tick += delegate { UpdatePlayer(); };
            FormClosing += OnClosing;
            // Loading starts once the window is shown, when its handle exists for the BeginInvoke
            // calls that deliver engine output.
            Shown += delegate { LoadLibrary(); };
            // Check mode hides the window and keeps it out of the taskbar. The timer closes it
            // after 35 seconds if no library result arrives, which leaves CheckSummary null.
            if (check) {
                ShowInTaskbar = false;
                Opacity = 0;
                checkTimeout = new Timer { Interval = 35000 };
                checkTimeout.Tick += delegate { checkTimeout.Stop(); Close(); };
                // Registered after the LoadLibrary handler, so it runs second; if that call
                // already closed the window, the timeout is never started.
                Shown += delegate { if (!closing) checkTimeout.Start(); };
            }
            RefreshControls();
        }

        private static void LabelStyle(Label label, string title) {
            label.Text = title;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.AutoEllipsis = true;
            label.ForeColor = Color.WhiteSmoke;
            label.Padding = new Padding(4, 0, 4, 0);
        }

        private static void MediaLabel(FlowLayoutPanel panel, Label label, string title) {
            LabelStyle(label, title);
            label.Dock = DockStyle.None;
            label.Size = new Size(352, 31);
            label.Margin = new Padding(4, 3, 12, 3);
            panel.Controls.Add(label);
        }

        /// <summary>
        /// Adds a non-wrapping left-to-right flow panel to the given row of the main layout and
        /// returns it for filling.
        /// </summary>
        private FlowLayoutPanel Bar(int row) {
            FlowLayoutPanel panel = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            layout.Controls.Add(panel, 0, row);
            return panel;
        }

        /// <summary>
        /// Wraps the Action in the Click handler, so callers pass parameterless lambdas or method
        /// groups.
        /// </summary>
        private static Button AddButton(FlowLayoutPanel panel, string title, Action handler) {
            Button button = new Button {
                Text = title, AutoSize = true, MinimumSize = new Size(75, 35),
                FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Background,
                UseVisualStyleBackColor = false, Margin = new Padding(4, 4, 4, 3)
            };
            button.Click += delegate { handler(); };
            panel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Combos are drop-down lists only, with a drop-down at least 360 pixels wide so long
        /// edition labels fit.
        /// </summary>
        private static void AddCombo(FlowLayoutPanel panel, ComboBox combo, int width, string label) {
            Label caption = new Label { Text = label, AutoSize = true,
                Margin = new Padding(3, 11, 3, 0) };
            panel.Controls.Add(caption);
            combo.AccessibleName = label;
            combo.Width = width;
            combo.DropDownWidth = Math.Max(width, 360);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Margin = new Padding(5, 6, 8, 0);
            combo.BackColor = Background;
            combo.ForeColor = Color.WhiteSmoke;
            combo.FlatStyle = FlatStyle.Flat;
            panel.Controls.Add(combo);
        }

        /// <summary>
        /// Seconds with millisecond precision, from 0 to 10800 (three hours), the same ceiling used
        /// for durations elsewhere.
        /// </summary>
        private static NumericUpDown TimeInput() {
            return new NumericUpDown {
                DecimalPlaces = 3, Increment = 0.05M, Minimum = 0, Maximum = 10800,
                Width = 82, Margin = new Padding(3, 7, 5, 0), Font = new Font("Segoe UI", 10F),
                BackColor = Background, ForeColor = Color.WhiteSmoke, RightToLeft = RightToLeft.No
            };
        }

        /// <summary>
        /// Recomputes every control's Enabled state from the current fields and is called after any
        /// change. "ready" means no engine call is running and the window is not closing.
        /// Transcription also needs a loaded library, audio and a surah. Exports need complete, and
        /// the translation SRT also needs an edition other than index 0, which is the Arabic entry.
        /// </summary>
        private void RefreshControls() {
            bool ready = current == null && !closing;
            surah.Enabled = ready && libraryReady;
            edition.Enabled = ready && libraryReady;
            aspect.Enabled = ready;
            chooseAudio.Enabled = chooseBackground.Enabled = resetBackground.Enabled = ready;
            transcribe.Enabled = ready && libraryReady && audioPath != null && surah.SelectedIndex >= 0;
            import.Enabled = ready && libraryReady;
            render.Enabled = arabicSrt.Enabled = ready && complete;
            translationSrt.Enabled = ready && complete && edition.SelectedIndex > 0;
            cancel.Enabled = current != null && !current.Canceled && !closing;
            // Play depends only on an open MCI device, so preview playback stays usable while an
            // engine call runs.
            play.Enabled = !closing && audioOpened;
            editTiming.Enabled = cueStart.Enabled = cueEnd.Enabled =
                ready && selectedCue >= 0 && selectedCue < cues.Count;
        }

        /// <summary>
        /// Asks the engine for surahs, editions and engine readiness, then refills both combos and
        /// restores the prior selections by Id; it runs at startup and again after an import.
        /// </summary>
        private void LoadLibrary() {
            Choice oldSurah = surah.SelectedItem as Choice;
            Choice oldEdition = edition.SelectedItem as Choice;
            Work("libraries", new Dictionary<string, object> { }, delegate(Dictionary<string, object> result) {
                object[] surahs = Items(Get(result, "surahs"));
                object[] editions = Items(Get(result, "editions"));
                bool ready = Equals(Get(Mapping(Get(result, "engine")), "ready"), true);
                // In check mode the result is only evaluated and the window closes either way. For
                // example, 114 surahs, 80 editions and a ready engine give "MELRETRO_WINDOWS_READY
                // 114 80 TURBO".
                if (check) {
                    if (surahs.Length == 114 && editions.Length >= 77 && ready)
                        CheckSummary = "MELRETRO_WINDOWS_READY 114 " +
                            editions.Length.ToString(CultureInfo.InvariantCulture) + " TURBO";
                    Close();
                    return;
                }
                // With 114 surahs but an engine that is not ready, the combos are still filled,
                // but libraryReady stays false, which keeps transcription and import disabled.
                libraryReady = ready && surahs.Length == 114;
                if (surahs.Length != 114) {
                    status.Text = "مكتبة المصحف مش كاملة. أعد فتح الإعداد للتحقق منها.";
                    return;
                }
                surah.BeginUpdate();
                edition.BeginUpdate();
                reloading = true;
                try {
                    surah.Items.Clear();
                    edition.Items.Clear();
                    foreach (object value in surahs) {
                        Dictionary<string, object> item = Mapping(value);
                        surah.Items.Add(new Choice(Get(item, "id"), StringValue(item, "name")));
                    }
                    // The Arabic source text is inserted first, at index 0, which RefreshControls
                    // relies on when it enables the translation SRT button.
                    edition.Items.Add(new Choice("arabic", "العربية — نص المصحف"));
                    foreach (object value in editions) {
                        Dictionary<string, object> item = Mapping(value);
                        edition.Items.Add(new Choice(Get(item, "id"),
                            StringValue(item, "language") + " · " + StringValue(item, "name")));
                    }
                    // With no previous surah, nothing is selected. If the old Id is no longer
                    // listed, SelectChoice clears the selection.
                    if (oldSurah == null) surah.SelectedIndex = -1;
                    else SelectChoice(surah, oldSurah.Id);
                    SelectChoice(edition, oldEdition == null ? "arabic" : oldEdition.Id);
                } finally {
                    reloading = false;
                    surah.EndUpdate();
                    edition.EndUpdate();
                }
                status.Text = ready
                    ? "جاهز · " + editions.Length +
                        " إصدار ترجمة. اختار ملف الصوت والسورة."
                    : "ملفات Turbo لسه مش جاهزة. شغّل الإعداد قبل التفريغ.";
            });
        }

        /// <summary>
        /// Selects the first item whose Id is equal by object.Equals, or clears the selection when
        /// no item matches.
        /// </summary>
        private static void SelectChoice(ComboBox combo, object id) {
            for (int i = 0; i < combo.Items.Count; i++) {
                if (Equals(((Choice)combo.Items[i]).Id, id)) {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = -1;
        }

        /// <summary>
        /// Does nothing while an engine call runs and rejects network paths through IsLocal.
        /// Choosing new audio drops existing verses, because their timing belongs to the old file.
        /// </summary>
        private void PickMedia(bool isAudio) {
            if (current != null) return;
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Filter = isAudio
                    ? "الصوت أو الفيديو|*.mp3;*.wav;*.m4a;*.flac;*.ogg;*.opus;*.aac;*.mp4;*.mov;*.webm;*.mkv"
                    : "صورة أو فيديو|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp4;*.mov;*.webm;*.mkv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!IsLocal(dialog.FileName)) {
                    status.Text = "اختار ملف من جهازك، مش من مسار شبكة.";
                    return;
                }
                if (isAudio) {
                    audioPath = dialog.FileName;
                    audioInfo.Text = "التلاوة: " + Path.GetFileName(audioPath);
                    InvalidateRows();
                    PrepareAudioPreview(audioPath);
                    status.Text = "اختار السورة وابدأ التفريغ.";
                } else {
                    SetBackground(dialog.FileName);
                }
                RefreshControls();
            }
        }

        /// <summary>
        /// Clears every piece of verse state and redraws the preview at the current playhead, where
        /// no cue is active any more.
        /// </summary>
        private void InvalidateRows() {
            rows = new object[0];
            cues.Clear();
            selectedCue = -1;
            complete = false;
            view.Items.Clear();
            RefreshPreviewAt(playhead);
        }

        /// <summary>
        /// Needs a surah and audio and no running call. The result callback rebuilds rows, cues and
        /// list items together, decides complete and seeks to the first verse.
        /// </summary>
        private void BeginTranscription() {
            Choice item = surah.SelectedItem as Choice;
            if (current != null || item == null || audioPath == null) return;
            InvalidateRows();
            status.Text = "جاري التفريغ على جهازك…";
            Work("transcribe", new Dictionary<string, object> {
                { "audioPath", audioPath }, { "surah", item.Id }
            }, delegate(Dictionary<string, object> value) {
                rows = Items(Get(value, "rows"));
                double loadedDuration = Number(Get(value, "duration"));
                // The engine's duration replaces the MCI-measured one only when it lies in (0,
                // 10800] seconds.
                if (loadedDuration > 0 && loadedDuration <= 10800) sourceDuration = loadedDuration;
                Dictionary<string, object> summary = Mapping(Get(value, "summary"));
                // Example: with expected 7, seven rows and needsReview false, complete is true;
                // with six rows, export stays disabled.
                complete = rows.Length > 0 &&
                    Equals(Get(summary, "needsReview"), false) &&
                    Equals(Get(summary, "expected"), rows.Length);
                view.BeginUpdate();
                try {
                    foreach (object row in rows) {
                        Dictionary<string, object> verse = Mapping(row);
                        // Cues and list items are added in the same loop order, which keeps their
                        // indexes aligned with rows.
                        cues.Add(new VerseCue(Number(Get(verse, "start")), Number(Get(verse, "end")),
                            Convert.ToInt32(Get(verse, "ayah"), CultureInfo.InvariantCulture),
                            StringValue(verse, "text")));
                        view.Items.Add(new ListViewItem(new string[] {
                            StringValue(verse, "ayah"), DisplayTime(Get(verse, "start")),
                            DisplayTime(Get(verse, "end")), StringValue(verse, "text")
                        }));
                    }
                } finally { view.EndUpdate(); }
                // The translation load requires cues to exist, so it is repeated here after they
                // are built.
                LoadPreviewTranslation();
                if (cues.Count > 0) Seek(cues[0].Start);
                else RefreshPreviewAt(playhead);
                status.Text = "تأكدت " + StringValue(summary, "matched") + " من " +
                    StringValue(summary, "expected") + " آية";
                if (!complete) status.Text +=
                    " · التصدير متوقف لحد ما الآيات تكتمل. راجع السورة والصوت وجرب تاني.";
            });
        }

        /// <summary>
        /// Parses the value's invariant string form; null, non-numeric text, NaN and infinity all
        /// yield 0. Example: "12.5" gives 12.5, and "abc" gives 0.
        /// </summary>
        private static double Number(object value) {
            double number;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number) ? number : 0;
        }

        private void SelectCueFromList(object sender, EventArgs args) {
            // Ignores selection changes caused by playback highlighting; a user selection loads
            // that cue's times into the inputs and seeks to its start.
            if (selectFromPlayback) return;
            selectedCue = view.SelectedIndices.Count > 0 ? view.SelectedIndices[0] : -1;
            if (selectedCue >= 0 && selectedCue < cues.Count) {
                VerseCue cue = cues[selectedCue];
                cueStart.Value = LimitTime(cue.Start);
                cueEnd.Value = LimitTime(cue.End);
                Seek(cue.Start);
            }
            RefreshControls();
        }

        /// <summary>
        /// Clamps to the NumericUpDown range, so assigning Value cannot throw for times outside
        /// 0..10800.
        /// </summary>
        private static decimal LimitTime(double value) {
            return (decimal)Math.Max(0, Math.Min(10800, value));
        }

        /// <summary>
        /// Edits the selected cue in place. The new times must satisfy 0 ≤ start &lt; end ≤
        /// sourceDuration and must not overlap the previous or next cue.
        /// </summary>
        private void ApplyTimingEdit() {
            if (current != null || selectedCue < 0 || selectedCue >= cues.Count) return;
            double start = (double)cueStart.Value;
            double end = (double)cueEnd.Value;
            int index = selectedCue;
            // The 1e-7 second tolerance lets an edge meet its neighbour exactly after
            // decimal-to-double conversion. Example: previous ends at 12.0 and next starts at
            // 15.0, so 12.0–15.0 is accepted and 11.9–15.0 is rejected.
            if (start < 0 || end <= start || end > sourceDuration ||
                index > 0 && start < cues[index - 1].End - 0.0000001 ||
                index + 1 < cues.Count && end > cues[index + 1].Start + 0.0000001) {
                status.Text = "التوقيت لازم يكون جوه مدة الصوت، من غير تداخل مع آية قبلها أو بعدها.";
                return;
            }
            cues[index].Start = start;
            cues[index].End = end;
            // Writes into the raw row dictionary, so later render and subtitle requests carry the
            // edited times.
            Dictionary<string, object> row = Mapping(rows[index]);
            row["start"] = start;
            row["end"] = end;
            view.Items[index].SubItems[1].Text = DisplayTime(start);
            view.Items[index].SubItems[2].Text = DisplayTime(end);
            Seek(start);
            status.Text = "اتحفظ توقيت الآية " + cues[index].Ayah + " في المشروع الحالي.";
        }

        /// <summary>
        /// Resets to Arabic right-to-left captions, then tries to load the chosen edition's verses
        /// for the selected surah from data/translations/&lt;id&gt;.json.
        /// </summary>
        private void LoadPreviewTranslation() {
            Choice item = edition.SelectedItem as Choice;
            string id = item == null ? "arabic" : Convert.ToString(item.Id, CultureInfo.InvariantCulture);
            previewTranslation.Clear();
            currentTranslation = "arabic";
            translationRtl = true;
            Choice selectedSurah = surah.SelectedItem as Choice;
            if (id != "arabic" && selectedSurah != null && cues.Count > 0 &&
                Regex.IsMatch(id, "\\A[a-z0-9][a-z0-9_-]{0,79}\\z")) {
                try {
                    string path = Path.Combine(data, "translations", id + ".json");
                    FileInfo file = new FileInfo(path);
                    // Files over 8 MiB and reparse points (symbolic links, junctions) are skipped,
                    // leaving Arabic captions.
                    if (file.Exists && file.Length <= 8388608 &&
                        (file.Attributes & FileAttributes.ReparsePoint) == 0) {
                        Dictionary<string, object> book = wire.Deserialize<Dictionary<string, object>>(
                            File.ReadAllText(path, Utf8));
                        int selected = Convert.ToInt32(selectedSurah.Id, CultureInfo.InvariantCulture);
                        foreach (object value in Items(Get(book, "verses"))) {
                            Dictionary<string, object> verse = Mapping(value);
                            // Entries for other surahs are ignored, and a later entry for the same
                            // ayah overwrites an earlier one.
                            if (Number(Get(verse, "surah")) == selected)
                                previewTranslation[(int)Number(Get(verse, "ayah"))] =
                                    StringValue(verse, "text");
                        }
                        // The edition and its direction are adopted only if at least one verse
                        // matched; otherwise the reset values stay.
                        if (previewTranslation.Count > 0) {
                            currentTranslation = id;
                            translationRtl = StringValue(book, "direction") == "rtl";
                        }
                    }
                } catch (IOException) {
                    // Any read or parse failure empties the map, and captions stay on Arabic text
                    // because currentTranslation is only set after success.
                    previewTranslation.Clear();
                } catch (UnauthorizedAccessException) {
                    previewTranslation.Clear();
                } catch (InvalidOperationException) {
                    previewTranslation.Clear();
                } catch (ArgumentException) {
                    previewTranslation.Clear();
                }
            }
            RefreshPreviewAt(playhead);
        }

        /// <summary>
        /// Null selects a plain colour background. A file starts an ffmpeg job that extracts one
        /// still for the preview; the full background is only used at export.
        /// </summary>
        private void SetBackground(string file) {
            backgroundPath = file;
            backgroundInfo.Text = file == null
                ? "الخلفية: لون ثابت" : "الخلفية: " + Path.GetFileName(file);
            // Cancels any pending still job first; its Stopped flag and the identity check in the
            // callback both keep its result from being shown.
            StopPreviewJob(imageJob);
            imageJob = null;
            preview.SetImage(null);
            timeline.HasBackground = file != null;
            timeline.Invalidate();
            if (file == null) {
                previewNote.Text = "الخلفية لون ثابت. اختار صورة أو فيديو لو حابب.";
                return;
            }
            string extension = Path.GetExtension(file).ToLowerInvariant();
            bool movie = extension == ".mp4" || extension == ".mov" || extension == ".webm" ||
                extension == ".mkv";
            previewNote.Text = "جاري تجهيز صورة المعاينة…";
            string still = Path.Combine(scratch, "preview-" + Guid.NewGuid().ToString("N") + ".png");
            // Takes the first video stream, drops audio, scales to fit within 820×820 while
            // keeping the aspect ratio, and writes exactly one PNG frame.
            imageJob = StartPreviewJob(file, still, new string[] {
                "-map", "0:v:0", "-an", "-vf", "scale=820:820:force_original_aspect_ratio=decrease",
                "-threads", "1", "-frames:v", "1", "-f", "image2", "-update", "1", still
            }, delegate(PreviewJob job, bool success) {
                // A result from a job that has since been replaced or cleared is ignored.
                if (imageJob != job) return;
                imageJob = null;
                if (success) {
                    try {
                        // Copying into a new Bitmap lets the stream and file close;
                        // StartPreviewJob then deletes the PNG after this callback because Keep is
                        // not set.
                        using (FileStream stream = File.OpenRead(still))
                        using (Image loaded = Image.FromStream(stream)) preview.SetImage(new Bitmap(loaded));
                    } catch (IOException) {
                        success = false;
                    } catch (ArgumentException) {
                        success = false;
                    } catch (UnauthorizedAccessException) {
                        success = false;
                    }
                }
                previewNote.Text = !success
                    ? "ما قدرناش نعرض الخلفية. جرّب ملف مختلف لو التصدير فشل."
                    : movie ? "دي لقطة ثابتة للمعاينة؛ فيديو الخلفية الكامل بيظهر في التصدير."
                    : "معاينة الصورة والنص مع توقيت التلاوة.";
            });
            // A null job means ffmpeg could not be started at all.
            if (imageJob == null) previewNote.Text = "ما قدرناش نشغّل معاينة الخلفية.";
        }

        /// <summary>
        /// Closes any previous preview audio, resets duration and playhead, then converts the file
        /// to a WAV that MCI can open.
        /// </summary>
        private void PrepareAudioPreview(string file) {
            ClosePreviewAudio();
            sourceDuration = playhead = 0;
            timeline.HasAudio = true;
            RefreshPreviewAt(0);
            play.Text = "جاري تجهيز الصوت…";
            string wav = Path.Combine(scratch, "preview-" + Guid.NewGuid().ToString("N") + ".wav");
            // Takes the first audio stream only and produces mono 22.05 kHz 16-bit PCM WAV, capped
            // at 10800 seconds.
            audioJob = StartPreviewJob(file, wav, new string[] {
                "-map", "0:a:0", "-vn", "-sn", "-dn", "-threads", "2", "-t", "10800",
                "-ac", "1", "-ar", "22050", "-c:a", "pcm_s16le", "-f", "wav", wav
            }, delegate(PreviewJob job, bool success) {
                if (audioJob != job) return;
                audioJob = null;
                // Opens the WAV, switches MCI to millisecond time and reads its length; if any
                // step fails or the length is zero, the device is closed again.
                if (success && SendMci("open \"" + wav + "\" type waveaudio alias " +
                    audioAlias, null) == 0) {
                    audioOpened = true;
                    if (SendMci("set " + audioAlias + " time format milliseconds", null) == 0) {
                        StringBuilder result = new StringBuilder(80);
                        if (SendMci("status " + audioAlias + " length", result) == 0) {
                            double measured = Number(result.ToString()) / 1000.0;
                            if (measured > 0) {
                                // Keep stops StartPreviewJob from deleting the WAV after the
                                // callback; ClosePreviewAudio deletes it instead.
                                job.Keep = true;
                                preparedAudio = wav;
                                // The measured length is only used when the engine has not already
                                // supplied a duration.
                                if (sourceDuration == 0) sourceDuration = measured;
                                play.Text = "▶ تشغيل";
                                Seek(playhead);
                                RefreshControls();
                                return;
                            }
                        }
                    }
                    SendMci("close " + audioAlias, null);
                    audioOpened = false;
                }
                play.Text = "المعاينة الصوتية مش متاحة";
                RefreshControls();
            });
            if (audioJob == null) play.Text = "المعاينة الصوتية مش متاحة";
        }

        /// <summary>
        /// Starts ffmpeg asynchronously and returns a job, or null if the start fails. The finished
        /// callback runs on the UI thread only when the window is not closing and the job was not
        /// stopped; the output file is deleted afterwards unless the callback set Keep.
        /// </summary>
        private PreviewJob StartPreviewJob(string input, string output, string[] outputs,
            Action<PreviewJob, bool> finished) {
            // "-n" makes ffmpeg refuse to overwrite, and the protocol whitelist limits inputs to
            // local files and pipes.
            List<string> args = new List<string> {
                "-nostdin", "-v", "error", "-n",
                "-protocol_whitelist", "file,pipe", "-format_whitelist", PreviewFormats,
                "-i", input
            };
            args.AddRange(outputs);
            Process process = new Process {
                StartInfo = new ProcessStartInfo {
                    FileName = ffmpeg, Arguments = Arguments(args.ToArray()),
                    WorkingDirectory = scratch,
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true
                }, EnableRaisingEvents = true
            };
            PreviewJob job = new PreviewJob(process, output);
            // Standard error is read and discarded, which keeps ffmpeg from blocking on a full
            // pipe.
            process.ErrorDataReceived += delegate { };
            // Exited fires on a worker thread, so handling is moved to the UI thread. The finally
            // block disposes the process and removes the output even when the callback is skipped.
            process.Exited += delegate {
                try {
                    BeginInvoke(new Action(delegate {
                        try {
                            if (!closing && !job.Stopped)
                                finished(job, process.ExitCode == 0 && File.Exists(output));
                        } finally {
                            process.Dispose();
                            if (!job.Keep) DeletePreviewFile(output);
                        }
                    }));
                } catch (InvalidOperationException) {
                    // BeginInvoke throws InvalidOperationException once the window handle is gone,
                    // so cleanup runs here directly.
                    process.Dispose();
                    DeletePreviewFile(output);
                }
            };
            // Any start failure disposes the process, removes a possible partial output and
            // reports null to the caller.
            try {
                process.Start();
                process.BeginErrorReadLine();
                return job;
            } catch (InvalidOperationException) {
                process.Dispose();
                DeletePreviewFile(output);
                return null;
            } catch (Win32Exception) {
                process.Dispose();
                DeletePreviewFile(output);
                return null;
            } catch (IOException) {
                process.Dispose();
                DeletePreviewFile(output);
                return null;
            }
        }

        /// <summary>
        /// Marks the job so its callback is suppressed, then kills ffmpeg if it is still running; a
        /// process that has already exited is tolerated.
        /// </summary>
        private static void StopPreviewJob(PreviewJob job) {
            if (job == null) return;
            job.Stopped = true;
            try { if (!job.Process.HasExited) job.Process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }

        /// <summary>
        /// A missing or locked file is ignored and is simply left behind.
        /// </summary>
        private static void DeletePreviewFile(string file) {
            if (file == null) return;
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Stops playback and any pending audio job, closes the MCI device and deletes the prepared
        /// WAV.
        /// </summary>
        private void ClosePreviewAudio() {
            playerClock.Stop();
            playing = false;
            StopPreviewJob(audioJob);
            audioJob = null;
            if (audioOpened) {
                SendMci("close " + audioAlias, null);
                audioOpened = false;
            }
            DeletePreviewFile(preparedAudio);
            preparedAudio = null;
        }

        /// <summary>
        /// Returns the MCI error code, or -1 when winmm.dll or its entry point is unavailable;
        /// capacity 0 is passed when no result buffer is wanted.
        /// </summary>
        private static int SendMci(string command, StringBuilder result) {
            try { return MciSendString(command, result, result == null ? 0 : result.Capacity,
                IntPtr.Zero); }
            catch (DllNotFoundException) { return -1; }
            catch (EntryPointNotFoundException) { return -1; }
        }

        /// <summary>
        /// Pausing reads the position first, so the playhead matches where audio stopped.
        /// </summary>
        private void PlayPause() {
            if (!audioOpened) return;
            if (playing) {
                UpdatePlayer();
                SendMci("stop " + audioAlias, null);
                playing = false;
                playerClock.Stop();
                play.Text = "▶ تشغيل";
            } else {
                // Within 25 ms of the end, playback restarts from the beginning.
                if (playhead >= sourceDuration - 0.025) playhead = 0;
                StartPlayback();
            }
        }

        /// <summary>
        /// MCI takes whole milliseconds, so 12.3456 seconds becomes "from 12346". A failed play
        /// command leaves playback stopped and shows a note.
        /// </summary>
        private void StartPlayback() {
            int milliseconds = (int)Math.Round(playhead * 1000);
            playing = SendMci("play " + audioAlias + " from " +
                milliseconds.ToString(CultureInfo.InvariantCulture), null) == 0;
            if (playing) {
                play.Text = "⏸ إيقاف مؤقت";
                playerClock.Start();
            } else {
                play.Text = "▶ تشغيل";
                playerClock.Stop();
                previewNote.Text = "تعذر تشغيل الصوت للمعاينة.";
            }
        }

        /// <summary>
        /// Clamps the target to 0..sourceDuration. Playing audio is stopped and restarted at the
        /// new position, but a target within 5 ms of the end stops playback instead.
        /// </summary>
        private void Seek(double value) {
            double target = Math.Max(0, Math.Min(sourceDuration, value));
            if (playing) {
                SendMci("stop " + audioAlias, null);
                if (target >= sourceDuration - 0.005) {
                    playing = false;
                    playerClock.Stop();
                    play.Text = "▶ تشغيل";
                }
            }
            playhead = target;
            RefreshPreviewAt(playhead);
            if (playing) StartPlayback();
        }

        /// <summary>
        /// Called by the timer. It converts MCI's millisecond position to seconds, capped at the
        /// duration, and ends playback at the end or once MCI reports "stopped".
        /// </summary>
        private void UpdatePlayer() {
            if (!playing || !audioOpened) return;
            StringBuilder result = new StringBuilder(80);
            if (SendMci("status " + audioAlias + " position", result) == 0) {
                playhead = Math.Min(sourceDuration, Number(result.ToString()) / 1000.0);
                RefreshPreviewAt(playhead);
            }
            result.Clear();
            if (playhead >= sourceDuration - 0.001 ||
                SendMci("status " + audioAlias + " mode", result) == 0 &&
                result.ToString().Equals("stopped", StringComparison.OrdinalIgnoreCase)) {
                playing = false;
                playerClock.Stop();
                play.Text = "▶ تشغيل";
            }
        }

        /// <summary>
        /// Syncs timeline, caption, clock and list highlight to the given time. The active cue is
        /// the first with Start ≤ time &lt; End, and the scan stops at the first cue starting after
        /// time, which assumes cues are ordered by start. Example: with cues [0,4) and [4,9), time
        /// 4 gives index 1 and time 9.5 gives no caption.
        /// </summary>
        private void RefreshPreviewAt(double time) {
            timeline.Duration = sourceDuration;
            timeline.Head = time;
            int active = -1;
            for (int index = 0; index < cues.Count && cues[index].Start <= time; index++) {
                if (time < cues[index].End) {
                    active = index;
                    break;
                }
            }
            timeline.Active = active;
            string caption = "";
            if (active >= 0) {
                VerseCue cue = cues[active];
                // A non-empty translation for the ayah wins; otherwise the cue's Arabic text is
                // shown.
                if (!previewTranslation.TryGetValue(cue.Ayah, out caption) || String.IsNullOrEmpty(caption))
                    caption = cue.Text;
            }
            // Right-aligned text is used for Arabic and for editions whose file declares "rtl".
            preview.RightText = currentTranslation == "arabic" || translationRtl;
            preview.Caption = caption;
            preview.Invalidate();
            timeline.Invalidate();
            clock.Text = CompactTime(time) + " / " + CompactTime(sourceDuration);
            // Rows are recoloured only when the active row is not already highlighted, which
            // avoids repainting on every tick.
            if (active >= 0 && view.Items.Count > active) {
                selectFromPlayback = true;
                try {
                    if (view.Items[active].BackColor != Color.FromArgb(19, 80, 100)) {
                        foreach (ListViewItem item in view.Items) item.BackColor = PanelColor;
                        view.Items[active].BackColor = Color.FromArgb(19, 80, 100);
                    }
                } finally {
                    selectFromPlayback = false;
                }
            }
        }

        /// <summary>
        /// Hours appear only from one hour up: 65 seconds gives "1:05", and 3725 seconds gives
        /// "1:02:05".
        /// </summary>
        private static string CompactTime(double time) {
            TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, time));
            return span.TotalHours >= 1
                ? span.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture)
                : span.ToString("m\\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts engine seconds to a fixed-width time; 65.25 gives "00:01:05.250".
        /// </summary>
        private static string DisplayTime(object value) {
            return TimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture))
                .ToString("hh\\:mm\\:ss\\.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Exports MP4 or SRT through the engine; it only runs when complete is set and no call is
        /// active.
        /// </summary>
        private void Save(bool video, bool forceArabic) {
            if (current != null || !complete) return;
            Choice item = edition.SelectedItem as Choice;
            // The Arabic SRT button forces the Arabic text; otherwise the selected edition's Id is
            // sent.
            object id = forceArabic || item == null ? "arabic" : item.Id;
            string extension = video ? "mp4" : "srt";
            using (SaveFileDialog dialog = new SaveFileDialog {
                Filter = extension.ToUpperInvariant() + "|*." + extension,
                DefaultExt = extension, AddExtension = true, OverwritePrompt = false,
                FileName = video ? "melretro.mp4" : Equals(id, "arabic") ? "melretro-ar.srt" : "melretro-translation.srt"
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (!IsLocal(dialog.FileName)) {
                    status.Text = "اختار مكان حفظ على جهازك، مش على شبكة.";
                    return;
                }
                // Existing files are never overwritten: both the target and its sidecar (out.mp4
                // becomes out.source.json) must be absent.
                if (File.Exists(dialog.FileName) ||
                    File.Exists(Path.ChangeExtension(dialog.FileName, ".source.json"))) {
                    status.Text = "الملف أو بيانات مصدره موجودين. اختار اسم جديد للحفظ.";
                    return;
                }
                status.Text = video ? "جاري تصدير الفيديو على جهازك…" : "جاري تجهيز ملف SRT…";
                // The request carries rows including any timing edits, plus media paths, the
                // aspect text and the destination; the engine's reply names the written file.
                Work(video ? "render" : "subtitles", new Dictionary<string, object> {
                    { "edition", id }, { "rows", rows }, { "audioPath", audioPath },
                    { "backgroundPath", backgroundPath }, { "aspect", aspect.SelectedItem },
                    { "destination", dialog.FileName }
                }, delegate(Dictionary<string, object> value) {
                    status.Text = "تم الحفظ: " + Path.GetFileName(StringValue(value, "path"));
                });
            }
        }

        /// <summary>
        /// Sends selected JSON translation files to the engine for validation, then shows what was
        /// added, skipped or rejected.
        /// </summary>
        private void Import() {
            if (current != null) return;
            using (OpenFileDialog dialog = new OpenFileDialog {
                Filter = "ملف ترجمة JSON|*.json", Multiselect = true
            }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A single network path aborts the whole import before the engine is called.
                foreach (string path in dialog.FileNames) {
                    if (!IsLocal(path)) {
                        status.Text = "اختار ملف ترجمة من جهازك، مش من مسار شبكة.";
                        return;
                    }
                }
                status.Text = "جاري التحقق من ملفات الترجمة…";
                Work("import", new Dictionary<string, object> { { "paths", dialog.FileNames } },
                    delegate(Dictionary<string, object> value) {
                    StringBuilder message = new StringBuilder(
                        "اتضافت " + Items(Get(value, "added")).Length + " ترجمة.");
                    foreach (string field in new string[] { "skipped", "errors" }) {
                        foreach (object entry in Items(Get(value, field))) {
                            // Entries stop being appended once the message reaches 1700
                            // characters, so the dialog stays readable.
                            if (message.Length < 1700) message.AppendLine().Append(entry);
                        }
                    }
                    MessageBox.Show(this, message.ToString(), "آياتي",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // Reloading makes newly added editions appear in the language list.
                    LoadLibrary();
                });
            }
        }

        /// <summary>
        /// Runs one engine action: it starts Python, sends input as JSON on stdin, and routes
        /// stdout lines through Dispatch and Receive until a result or the end of output.
        /// </summary>
        private void Work(string action, Dictionary<string, object> input,
            Action<Dictionary<string, object>> onResult) {
            if (current != null || closing) return;
            // "-I" runs Python isolated and "-B" skips bytecode files. The -c snippet pops the
            // script path from argv, puts its folder first on sys.path and runs it as __main__, so
            // the script sees the action and options as its own arguments.
            ProcessStartInfo info = new ProcessStartInfo {
                FileName = python, WorkingDirectory = Path.GetDirectoryName(worker),
                Arguments = Arguments(new string[] {
                    "-I", "-B", "-c",
                    "import os,runpy,sys; p=sys.argv.pop(1); " +
                        "sys.path.insert(0,os.path.dirname(p)); sys.argv[0]=p; " +
                        "runpy.run_path(p,run_name='__main__')",
                    worker, action, "--data", data,
                    "--model", model, "--scratch", scratch,
                    "--ffmpeg", ffmpeg, "--ffprobe", ffprobe
                }), UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Utf8, StandardErrorEncoding = Utf8
            };
            // Keeps Hugging Face libraries offline and their telemetry disabled for the engine
            // process.
            foreach (string name in new string[] {
                "HF_HUB_OFFLINE", "TRANSFORMERS_OFFLINE", "HF_HUB_DISABLE_TELEMETRY"
            }) info.EnvironmentVariables[name] = "1";
            // current is set before starting, so RefreshControls disables inputs for the whole
            // call.
            Child operation = new Child(new Process { StartInfo = info }, onResult);
            current = operation;
            RefreshControls();
            try {
                operation.Process.OutputDataReceived += delegate(object sender,
                    DataReceivedEventArgs args) { Dispatch(operation, args.Data); };
                operation.Process.ErrorDataReceived += delegate { };
                operation.Process.Start();
                operation.Process.BeginOutputReadLine();
                operation.Process.BeginErrorReadLine();
                // The whole request goes as one JSON document, and closing stdin ends the input.
                byte[] payload = Utf8.GetBytes(wire.Serialize(input));
                Stream stream = operation.Process.StandardInput.BaseStream;
                stream.Write(payload, 0, payload.Length);
                stream.Close();
            } catch (Exception exception) {
                // Any start or write failure kills whatever started, clears current and, in check
                // mode, reports and closes.
                Stop(operation);
                Release(operation);
                status.Text = "تعذّر تشغيل المعالج المحلي: " + exception.Message;
                if (check) { Console.Error.WriteLine(status.Text); Close(); }
            }
        }

        /// <summary>
        /// Output lines arrive on a worker thread and are moved to the UI thread; if the window
        /// handle is gone, the line is dropped.
        /// </summary>
        private void Dispatch(Child operation, string line) {
            try { BeginInvoke(new Action(delegate { Receive(operation, line); })); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Each stdout line is expected to be a JSON object whose "type" is progress, error or
        /// result. A null line means stdout ended.
        /// </summary>
        private void Receive(Child operation, string line) {
            // Lines from an operation that is no longer current, such as a cancelled one, are
            // ignored.
            if (closing || !ReferenceEquals(current, operation)) return;
            if (line == null) {
                // The end of output without a result releases the call. An engine error message
                // already on screen is left in place.
                if (operation.Canceled) status.Text = "اتلغت العملية.";
                else if (!operation.ReportedError)
                    status.Text = "المعالج توقف من غير نتيجة. افتح الإعداد وتأكد من اكتمال الملفات.";
                Release(operation);
                if (check) { Console.Error.WriteLine(status.Text); Close(); }
                return;
            }
            // After a cancel, lines are ignored; over-long lines and unparsable JSON are dropped
            // silently.
            if (operation.Canceled || line.Length > wire.MaxJsonLength) return;
            Dictionary<string, object> message;
            try { message = wire.Deserialize<Dictionary<string, object>>(line); }
            catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
            switch (StringValue(message, "type")) {
                case "progress":
                    status.Text = StringValue(message, "progress") + "% · " +
                        StringValue(message, "message");
                    break;
                case "error":
                    operation.ReportedError = true;
                    status.Text = StringValue(message, "message");
                    break;
                case "result":
                    // Released before the callback runs, so the callback may start another Work
                    // call, as Import does through LoadLibrary.
                    Release(operation);
                    try {
                        operation.OnResult(Mapping(Get(message, "data")));
                    } catch (Exception exception) {
                        status.Text = "النتيجة المحلية ما اتقرتش: " + exception.Message;
                        if (check) { Console.Error.WriteLine(status.Text); Close(); }
                    }
                    RefreshControls();
                    break;
            }
        }

        /// <summary>
        /// Marks the call cancelled and kills it; the final null line then releases it in Receive.
        /// </summary>
        private void Cancel() {
            if (current == null || current.Canceled) return;
            current.Canceled = true;
            status.Text = "جاري إلغاء العملية…";
            RefreshControls();
            Stop(current);
        }

        /// <summary>
        /// taskkill with /T /F ends the whole process tree, including children the engine started.
        /// If that fails, only the main process is killed.
        /// </summary>
        private static void Stop(Child operation) {
            try {
                if (operation.Process.HasExited) return;
                ProcessStartInfo cleanup = new ProcessStartInfo {
                    FileName = Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                    Arguments = "/PID " +
                        operation.Process.Id.ToString(CultureInfo.InvariantCulture) + " /T /F",
                    UseShellExecute = false, CreateNoWindow = true
                };
                using (Process.Start(cleanup)) { }
            } catch {
                try { if (!operation.Process.HasExited) operation.Process.Kill(); }
                catch { }
            }
        }

        /// <summary>
        /// Clears current only if it is still this operation, then disposes the process.
        /// </summary>
        private void Release(Child operation) {
            if (ReferenceEquals(current, operation)) current = null;
            operation.Process.Dispose();
            RefreshControls();
        }

        /// <summary>
        /// While the user closes with a running, uncancelled call, a confirmation is asked first.
        /// Otherwise closing sets the flag, kills the engine, and releases audio, timers, the still
        /// job and the icon.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs args) {
            if (!check && current != null && !current.Canceled &&
                args.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "فيه عملية شغالة. تلغيها وتقفل آياتي؟",
                    "آياتي", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                args.Cancel = true;
            } else {
                closing = true;
                if (checkTimeout != null) { checkTimeout.Stop(); checkTimeout.Dispose(); }
                if (current != null) {
                    Stop(current);
                    Release(current);
                }
                ClosePreviewAudio();
                playerClock.Dispose();
                StopPreviewJob(imageJob);
                imageJob = null;
                if (studioIcon != null) {
                    Icon = null;
                    studioIcon.Dispose();
                    studioIcon = null;
                }
            }
        }

        /// <summary>
        /// Rejects empty, UNC-style and forward-slash network paths and drives reported as network
        /// drives; paths without a usable root end in the ArgumentException branch.
        /// </summary>
        private static bool IsLocal(string path) {
            if (String.IsNullOrEmpty(path) || path.StartsWith("\\\\", StringComparison.Ordinal) ||
                path.StartsWith("//", StringComparison.Ordinal)) return false;
            try {
                return new DriveInfo(Path.GetPathRoot(path)).DriveType != DriveType.Network;
            } catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Quotes each argument by the Windows command-line rules: backslashes are doubled only
        /// before a quote or at the end. Example: C:\x y\ becomes "C:\x y\\", and a"b becomes
        /// "a\"b".
        /// </summary>
        private static string Arguments(params string[] args) {
            StringBuilder builder = new StringBuilder();
            foreach (string arg in args) {
                if (builder.Length > 0) builder.Append(' ');
                builder.Append('"');
                int slashes = 0;
                foreach (char character in arg) {
                    if (character == '\\') { slashes++; continue; }
                    if (character == '"') builder.Append('\\', slashes + 1);
                    builder.Append('\\', slashes).Append(character);
                    slashes = 0;
                }
                builder.Append('\\', slashes * 2).Append('"');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Non-dictionary values become an empty dictionary, so lookups on malformed JSON yield
        /// null instead of throwing.
        /// </summary>
        private static Dictionary<string, object> Mapping(object value) {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns null for a null map or a missing key.
        /// </summary>
        private static object Get(Dictionary<string, object> map, string key) {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Null becomes an empty string; numbers are formatted with the invariant culture.
        /// </summary>
        private static string StringValue(Dictionary<string, object> map, string key) {
            return Convert.ToString(Get(map, key), CultureInfo.InvariantCulture) ?? String.Empty;
        }

        /// <summary>
        /// Accepts an array or any IList and copies the list; anything else yields an empty array.
        /// </summary>
        private static object[] Items(object value) {
            object[] direct = value as object[];
            if (direct != null) return direct;
            IList list = value as IList;
            if (list == null) return new object[0];
            direct = new object[list.Count];
            list.CopyTo(direct, 0);
            return direct;
        }

        /// <summary>
        /// Pairs an engine Id with the label the combo box shows through ToString.
        /// </summary>
        private sealed class Choice {
            internal readonly object Id;
            private readonly string label;
            internal Choice(object id, string label) { Id = id; this.label = label; }
            public override string ToString() { return label; }
        }

        /// <summary>
        /// One engine call: Canceled is set by Cancel, and ReportedError is set when the engine
        /// sends an error message.
        /// </summary>
        private sealed class Child {
            internal readonly Process Process;
            internal readonly Action<Dictionary<string, object>> OnResult;
            internal bool Canceled, ReportedError;
            internal Child(Process process, Action<Dictionary<string, object>> onResult) {
                Process = process;
                OnResult = onResult;
            }
        }
    }
}
}
