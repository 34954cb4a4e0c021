/*
 * Builds the launcher window where the player picks a game folder, language, resolution and
 * rendering scale, then prepares and starts the game. Play gathers the choices into a Settings
 * object and hands it to a BackgroundWorker. Prepare runs on that worker: it validates the folder,
 * prepares a copy for English, builds a launch plan and saves the settings. Finished runs back on
 * the UI thread and starts the game from that plan. A one-second timer then polls the game process
 * and unlocks the controls when it exits. BrandHeader paints the artwork banner at the top.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ProSpi3Launcher
{
    sealed class LauncherForm : Form
    {
        readonly ComboBox language = new ComboBox();
        readonly ComboBox resolution = new ComboBox();
        readonly ComboBox scale = new ComboBox();
        readonly TextBox gameFolder = new TextBox();
        readonly Button browse = new Button();
        readonly Button play = new Button();
        readonly Button cancel = new Button();
        readonly Button logs = new Button();
        readonly Label status = new Label();
        readonly ProgressBar progress = new ProgressBar();
        readonly LinkLabel runtimeHelp = new LinkLabel();
        readonly System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
        readonly Timer timer = new Timer();
        /// <summary>
        /// The process started by Finished, or null when no launched game is being tracked; the
        /// timer clears it once the process exits.
        /// </summary>
        Process game;
        /// <summary>
        /// Set when the user closes the window during setup, so that Finished closes the form
        /// instead of starting the game.
        /// </summary>
        bool closeAfterWork;

        public LauncherForm()
        {
            Text = "ProSpi3 Launcher";
            ClientSize = new Size(880, 620);
            MinimumSize = new Size(840, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(248, 249, 252);
            ForeColor = Color.FromArgb(24, 40, 63);
            AutoScaleMode = AutoScaleMode.Font;
            DoubleBuffered = true;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            var header = new BrandHeader();
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                Padding = new Padding(26, 14, 26, 14),
                BackColor = Color.White,
            };
            play.Text = "▶  PLAY";
            play.Size = new Size(145, 44);
            play.Margin = new Padding(0);
            play.BackColor = Color.FromArgb(224, 177, 79);
            play.FlatStyle = FlatStyle.Flat;
            play.FlatAppearance.BorderSize = 0;
            play.Font = new Font(Font, FontStyle.Bold);
            play.Click += Play;
            cancel.Text = "Cancel setup";
            cancel.Size = new Size(125, 44);
            cancel.Margin = new Padding(0, 0, 10, 0);
            cancel.Visible = false;
            // CancelAsync only raises CancellationPending; setup stops when Prepare or the
            // ReleaseFiles calls next check the cancelled delegate they were given.
            cancel.Click += delegate { worker.CancelAsync(); status.Text = "Stopping setup..."; };
            logs.Text = "Open logs";
            logs.Size = new Size(110, 38);
            logs.Location = new Point(26, 19);
            // The folder is created first so that opening it through the shell cannot fail on a
            // first run before anything has been logged.
            logs.Click += delegate { Directory.CreateDirectory(ReleaseFiles.Local);
                Process.Start(new ProcessStartInfo(ReleaseFiles.Local) { UseShellExecute = true }); };
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 290,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = new Padding(0),
            };
            actions.Controls.AddRange(new Control[] { play, cancel });
            footer.Controls.Add(actions);
            footer.Controls.Add(logs);
            runtimeHelp.Text = "Install required runtime";
            runtimeHelp.AutoSize = true;
            runtimeHelp.Location = new Point(150, 30);
            runtimeHelp.Visible = false;
            runtimeHelp.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://aka.ms/vc14/vc_redist.x64.exe") { UseShellExecute = true }); };
            footer.Controls.Add(runtimeHelp);

            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(30, 17, 30, 12),
                ColumnCount = 3,
                RowCount = 8,
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102));
            // Eight rows: language, folder, folder note, resolution, scale, save note, a thin
            // progress row and the status line.
            foreach (var h in new[] { 43, 43, 35, 43, 43, 41, 10, 55 })
                main.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            AddLabel(main, "Language", 0);
            language.Items.AddRange(new object[] { "English", "Japanese / 日本語" });
            AddCombo(main, language, 1, 0, 2);
            AddLabel(main, "Game folder", 1);
            gameFolder.AutoSize = false;
            gameFolder.Height = 31;
            gameFolder.BorderStyle = BorderStyle.FixedSingle;
            gameFolder.Dock = DockStyle.Top;
            gameFolder.Margin = new Padding(0, 3, 8, 0);
            main.Controls.Add(gameFolder, 1, 1);
            browse.Text = "Browse...";
            browse.Dock = DockStyle.Top;
            browse.Height = 31;
            browse.Margin = new Padding(0, 3, 0, 0);
            browse.Click += Browse;
            main.Controls.Add(browse, 2, 1);
            var note = new Label
            {
                Text = "Select the extracted folder containing default.xex.",
                ForeColor = Color.DimGray,
                AutoSize = true,
                Dock = DockStyle.Fill,
            };
            main.Controls.Add(note, 1, 2);
            main.SetColumnSpan(note, 2);
            AddLabel(main, "Resolution", 3);
            resolution.Items.AddRange(new object[] { "720p", "1080p", "1440p", "2160p" });
            AddCombo(main, resolution, 1, 3, 2);
            AddLabel(main, "Rendering scale", 4);
            scale.Items.AddRange(new object[] { "Native (recommended)", "2× (experimental)", "3× (experimental)" });
            AddCombo(main, scale, 1, 4, 2);
            var saveNote = new Label
            {
                Text = "Original files stay unchanged. Saves are separate for each language.",
                ForeColor = Color.DimGray,
                AutoSize = true,
                Dock = DockStyle.Fill,
            };
            main.Controls.Add(saveNote, 0, 5);
            main.SetColumnSpan(saveNote, 3);
            progress.Dock = DockStyle.Fill;
            progress.Margin = new Padding(0);
            main.Controls.Add(progress, 0, 6);
            main.SetColumnSpan(progress, 3);
            status.Text = "Choose your game folder, then select Play.";
            status.Dock = DockStyle.Fill;
            status.Margin = new Padding(0, 9, 0, 0);
            status.AutoEllipsis = true;
            status.UseMnemonic = false;
            main.Controls.Add(status, 0, 7);
            main.SetColumnSpan(status, 3);

            // The Fill panel is added first, so it sits at the front of the z-order and is docked
            // last; it takes only the space the footer and header leave.
            Controls.Add(main);
            Controls.Add(footer);
            Controls.Add(header);
            // Pressing Enter anywhere in the form runs Play.
            AcceptButton = play;
            foreach (var b in new[] { browse, logs, cancel })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = Color.FromArgb(204, 213, 224);
                b.BackColor = Color.White;
            }

            var settings = LoadSettings();
            gameFolder.Text = settings.GameFolder;
            // Any stored language other than "Japanese", including null, selects English.
            language.SelectedIndex = settings.Language == "Japanese" ? 1 : 0;
            resolution.SelectedItem = settings.Resolution;
            // A saved resolution that is not in the list leaves SelectedIndex at -1, so it falls
            // back to the first entry, 720p.
            if (resolution.SelectedIndex < 0) resolution.SelectedIndex = 0;
            // RenderScale is 1-based and the list is 0-based, so the value is shifted and clamped:
            // 3 gives index 2, 0 gives 0 and 5 gives 2.
            scale.SelectedIndex = Math.Max(0, Math.Min(2, settings.RenderScale - 1));
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            // The worker raises ProgressChanged on the UI thread that started it, so this handler
            // may update the controls directly.
            worker.ProgressChanged += delegate(object sender, System.ComponentModel.ProgressChangedEventArgs e)
            {
                progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                status.Text = (string)e.UserState;
            };
            worker.DoWork += Prepare;
            worker.RunWorkerCompleted += Finished;
            timer.Interval = 1000;
            // The Windows Forms timer ticks on the UI thread. It polls about once a second for the
            // launched game to exit, then releases the process and unlocks the form.
            timer.Tick += delegate
            {
                if (game != null && game.HasExited)
                {
                    // A nonzero exit code is reported as an error; the code is read before Dispose
                    // releases the process handle.
                    bool failed = game.ExitCode != 0;
                    game.Dispose();
                    game = null;
                    timer.Stop();
                    SetBusy(false);
                    status.Text = failed
                        ? "The game closed with an error. Open logs for details."
                        : "The game has closed. Ready to play again.";
                }
            };
            // While setup is running the close is refused and cancellation is requested instead;
            // Finished sees closeAfterWork and calls Close again once the worker is idle.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (worker.IsBusy)
                {
                    e.Cancel = true;
                    closeAfterWork = true;
                    worker.CancelAsync();
                    status.Text = "Stopping setup...";
                }
            };
        }

        /// <summary>
        /// Places a caption in the first column of the given row.
        /// </summary>
        static void AddLabel(TableLayoutPanel panel, string text, int row)
        {
            panel.Controls.Add(new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 8, 5, 0),
            }, 0, row);
        }

        /// <summary>
        /// Makes the list read-only (no typed values), styles it and lets it span the given number
        /// of columns.
        /// </summary>
        static void AddCombo(TableLayoutPanel panel, ComboBox combo, int column, int row, int span)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Color.FromArgb(237, 241, 247);
            combo.Dock = DockStyle.Top;
            combo.Margin = new Padding(0, 3, 0, 0);
            panel.Controls.Add(combo, column, row);
            panel.SetColumnSpan(combo, span);
        }

        /// <summary>
        /// A saved settings file wins. Any error while reading or parsing it is swallowed, and
        /// defaults are used instead. The default game folder is filled in only when a "disc"
        /// folder under the local data folder holds default.xex.
        /// </summary>
        Settings LoadSettings()
        {
            try
            {
                string path = Path.Combine(ReleaseFiles.Local, "launcher-settings.json");
                if (File.Exists(path))
                {
                    var saved = ReleaseFiles.Json.Deserialize<Settings>(File.ReadAllText(path));
                    if (saved != null) return saved;
                }
            }
            catch (Exception) { }
            var settings = new Settings();
            string bundled = Path.Combine(ReleaseFiles.Local, "disc");
            if (File.Exists(Path.Combine(bundled, "default.xex")))
                settings.GameFolder = bundled;
            return settings;
        }

        void Browse(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Choose your extracted Japanese Xbox 360 game folder",
                ShowNewFolderButton = false,
            })
            {
                // Starts the dialog at the current folder only if that path exists.
                if (Directory.Exists(gameFolder.Text)) dialog.SelectedPath = gameFolder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    gameFolder.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Locks or unlocks every input. The cancel button follows worker.IsBusy rather than busy,
        /// so callers that run while the worker is idle set its visibility themselves.
        /// </summary>
        void SetBusy(bool busy)
        {
            play.Enabled = !busy;
            browse.Enabled = !busy;
            language.Enabled = !busy;
            resolution.Enabled = !busy;
            scale.Enabled = !busy;
            gameFolder.Enabled = !busy;
            cancel.Visible = worker.IsBusy;
        }

        /// <summary>
        /// Only an empty folder and an already running game are rejected here; all other checks
        /// happen on the worker in Prepare.
        /// </summary>
        void Play(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(gameFolder.Text))
            {
                status.Text = "Choose your extracted game folder first.";
                return;
            }
            // Any process with this name blocks a new session, even one not started by this
            // launcher.
            if (Process.GetProcessesByName("prospi3").Length != 0)
            {
                status.Text = "The game is already running. Close it before starting another session.";
                return;
            }
            var settings = new Settings
            {
                GameFolder = gameFolder.Text,
                Language = language.SelectedIndex == 1 ? "Japanese" : "English",
                Resolution = (string)resolution.SelectedItem,
                RenderScale = scale.SelectedIndex + 1,
            };
            ReleaseFiles.Log("Preparing " + settings.Language + ", " + settings.Resolution + ", rendering scale " + settings.RenderScale);
            SetBusy(true);
            // The worker is not running yet when SetBusy is called, so SetBusy hides the cancel
            // button; it is shown explicitly here.
            cancel.Visible = true;
            progress.Value = 0;
            status.Text = "Checking game files...";
            // The Settings object is passed to the worker instead of being read from controls
            // there, because Prepare runs off the UI thread.
            worker.RunWorkerAsync(settings);
        }

        /// <summary>
        /// Runs on the worker thread, so it touches no controls and reports progress only through
        /// ReportProgress. Exceptions other than OperationCanceledException end the work and reach
        /// Finished as e.Error.
        /// </summary>
        void Prepare(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                var settings = (Settings)e.Argument;
                Func<bool> cancelled = () => worker.CancellationPending;
                // The folder returned by validation replaces the chosen one, so the saved settings
                // hold that value.
                settings.GameFolder = ReleaseFiles.ValidateGame(settings.GameFolder, cancelled);
                // The folder the plan runs from: the prepared copy for English, or the chosen
                // folder as-is for Japanese.
                string folder = settings.Language == "English"
                    ? ReleaseFiles.PrepareEnglish(settings.GameFolder, (value, text) => worker.ReportProgress(value, text), cancelled)
                    : settings.GameFolder;
                // Catches a cancel requested after the last check inside ReleaseFiles, including
                // the Japanese path, where no preparation step runs.
                if (cancelled()) throw new OperationCanceledException();
                var plan = ReleaseFiles.MakePlan(settings, folder);
                Directory.CreateDirectory(ReleaseFiles.Local);
                // Settings are written only after a plan has been made, so a cancelled or failed
                // setup leaves the previously saved choices as they were.
                File.WriteAllText(Path.Combine(ReleaseFiles.Local, "launcher-settings.json"), ReleaseFiles.Json.Serialize(settings));
                e.Result = plan;
            }
            catch (OperationCanceledException) { e.Cancel = true; }
        }

        /// <summary>
        /// Handles three outcomes in order: cancelled, failed, or a plan ready to start.
        /// </summary>
        void Finished(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            cancel.Visible = false;
            // A close requested during setup takes priority; the prepared plan is dropped and the
            // game is not started.
            if (closeAfterWork) { Close(); return; }
            if (e.Cancelled)
            {
                SetBusy(false);
                progress.Value = 0;
                status.Text = "Setup cancelled. Original files are unchanged.";
            }
            else if (e.Error != null)
            {
                ReleaseFiles.Log(e.Error.ToString());
                SetBusy(false);
                progress.Value = 0;
                status.Text = e.Error.Message;
            }
            else
            {
                try
                {
                    // On success the controls stay locked; the timer unlocks them when the game
                    // exits.
                    game = ReleaseFiles.StartGame((LaunchPlan)e.Result);
                    progress.Value = 100;
                    status.Text = "Game is running. Close it to change language or settings.";
                    timer.Start();
                }
                catch (Exception ex)
                {
                    ReleaseFiles.Log(ex.ToString());
                    SetBusy(false);
                    status.Text = ex.Message;
                    // The runtime download link is shown only for MissingRuntimeException and
                    // hidden again for any other start failure.
                    runtimeHelp.Visible = ex is MissingRuntimeException;
                }
            }
        }
    }

    /// <summary>
    /// Fixed-height banner docked above the launcher, painted from an embedded image and drawn
    /// text.
    /// </summary>
    sealed class BrandHeader : Panel
    {
        readonly Image atlas;
        public BrandHeader()
        {
            Dock = DockStyle.Top;
            Height = 200;
            DoubleBuffered = true;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("ProSpi3.title-atlas.png"))
            {
                if (source == null) throw new FileNotFoundException("The launcher title artwork is missing.");
                // The image is cloned because an image made by Image.FromStream depends on its
                // stream, which is closed when the using block ends.
                using (Image image = Image.FromStream(source)) atlas = (Image)image.Clone();
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Fills the banner with a dark blue gradient at a 15-degree angle.
            using (var background = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, Color.FromArgb(22, 58, 103), Color.FromArgb(8, 21, 39), 15))
                graphics.FillRectangle(background, ClientRectangle);
            // The pen's alpha of 22 makes the two nested diamonds faint. Both are centred at
            // (Width - 85, 106), with half-widths of 94 and 63, so they track the right edge as
            // the form resizes.
            using (var linePen = new Pen(Color.FromArgb(22, 181, 215, 249), 1.3f))
            {
                int cx = Width - 85;
                graphics.DrawPolygon(linePen, new[] { new Point(cx, 12), new Point(cx + 94, 106), new Point(cx, 200), new Point(cx - 94, 106) });
                graphics.DrawPolygon(linePen, new[] { new Point(cx, 43), new Point(cx + 63, 106), new Point(cx, 169), new Point(cx - 63, 106) });
            }
            // Copies the 632×384 area at (4, 4) of the atlas into a 300×182 box, a scale of about
            // 0.47.
            graphics.DrawImage(atlas, new Rectangle(18, 7, 300, 182), new Rectangle(4, 4, 632, 384), GraphicsUnit.Pixel);
            using (var title = new Font("Segoe UI", 18, FontStyle.Bold))
            using (var subtitle = new Font("Segoe UI", 10))
            using (var subtitleBold = new Font("Segoe UI", 10, FontStyle.Bold))
            using (var yellow = new SolidBrush(Color.FromArgb(239, 193, 96)))
            using (var pale = new SolidBrush(Color.FromArgb(184, 203, 224)))
            {
                graphics.DrawString("PRO YAKYUU SPIRITS 3", title, Brushes.White, 340, 34);
                graphics.DrawString("R E C O M P", subtitleBold, yellow, 343, 76);
                graphics.DrawString("Play on Windows. Choose your language.", subtitle, pale, 343, 109);
                using (var badge = new SolidBrush(Color.FromArgb(30, 53, 82)))
                    graphics.FillRectangle(badge, 343, 145, 145, 28);
                graphics.DrawString("PREVIEW  /  0.1", subtitle, yellow, 353, 150);
            }
            // A 4-pixel strip along the bottom edge.
            using (var accent = new SolidBrush(Color.FromArgb(184, 43, 42)))
                graphics.FillRectangle(accent, 0, Height - 4, Width, 4);
        }
        protected override void Dispose(bool disposing)
        {
            // The cloned atlas belongs to this panel and is freed only on an explicit dispose, not
            // from the finalizer.
            if (disposing) atlas.Dispose();
            base.Dispose(disposing);
        }
    }
}
