/*
 * Hosts a right-to-left WinForms window that runs the main diagnose-and-install flow and several
 * maintenance tools, and shows their results in a grid. Each long operation starts on a button or
 * menu click, or from the Shown handler when an Auto flag is set. It asks for elevation first,
 * sets the shared running flag and disables the controls, and then does its work through Task.Run
 * and UnifiedFlow.Exclusive. Worker code reports back through AddResult and SetProgress, which
 * marshal themselves onto the UI thread, and through ConfirmInstall, which blocks on Invoke. Each
 * finally block clears running and re-enables the controls, and results are written to a per-run
 * or per-tool log that the report button can open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Main window; every operation shares the running flag, so only one of them works at a time
    /// and the window refuses to close while one is active.
    /// </summary>
    internal sealed class UnifiedForm : Form
    {
        /// <summary>
        /// Internal controls are exposed so code outside the form can read or drive them; they are
        /// all created in the constructor.
        /// </summary>
        internal readonly Button RunButton;
        internal readonly DataGridView Results;
        internal readonly Label Status;
        internal readonly CheckBox NoDnsBox;
        internal readonly CheckBox DirectBox;
        internal readonly FlowLayoutPanel Options;
        /// <summary>
        /// Progress only moves forward during a run because SetProgress never lowers it; each
        /// operation sets it back to 0 when it starts.
        /// </summary>
        private readonly ProgressBar progress;
        /// <summary>
        /// Full multi-line text of the selected grid row, shown only while the details panel is
        /// open.
        /// </summary>
        private readonly TextBox detail;
        private readonly Button reportButton, detailsButton, toolsButton;
        private readonly TableLayoutPanel root;
        /// <summary>
        /// Set by the caller after construction and before the window is shown; the Shown handler
        /// checks them in a fixed order and runs at most one of the related actions.
        /// </summary>
        internal bool AutoRestoreDns, AutoSwitch64,
                      AutoResetIncoming, AutoResetId;
        /// <summary>
        /// Left at this sentinel, StartToolUpdate does nothing, so the self-update only runs when a
        /// caller stores a different skip reason here.
        /// </summary>
        internal string ToolUpdateSkip = NotStartedByProgram;
        internal UnifiedToolUpdate ToolUpdate;
        internal readonly Button Switch64Button;
        /// <summary>
        /// True while the 64-bit switch is being offered; both ShowEditionOffer and the edition
        /// check at the end of RunAsync keep it in step with Switch64Button.Visible.
        /// </summary>
        internal bool EditionOffered;
        private readonly ToolStripMenuItem dnsRestore;
        internal readonly ContextMenuStrip ToolsMenu;
        /// <summary>
        /// running is the single busy flag that every operation, the tool updater and FormClosing
        /// check; detailsOpen tracks the state of the details toggle.
        /// </summary>
        private bool running, detailsOpen;
        /// <summary>
        /// runLog is created per run or lazily per tool operation, savedReport is what
        /// UnifiedReport.Save returned, and desktopReport is the exported desktop file; all three
        /// feed SaveReport.
        /// </summary>
        private string runLog, savedReport, desktopReport;
        private UnifiedOutcome outcome;
        /// <summary>
        /// Maps stage text to its grid row, so AddResult updates a stage in place instead of adding
        /// it twice; it must be cleared whenever Results.Rows is cleared.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, DataGridViewRow> rows =
            new System.Collections.Generic.Dictionary<string, DataGridViewRow>();

        /// <summary>
        /// Compared by value in StartToolUpdate; any other skip reason, even null, lets the updater
        /// start.
        /// </summary>
        internal const string NotStartedByProgram = "window not started by the program";

        /// <summary>
        /// Builds the whole layout in code, wires the handlers and pushes the starting checkbox
        /// values into global state; autoRun and the Auto flags are acted on only once the window
        /// is shown.
        /// </summary>
        internal UnifiedForm(
            bool autoRun, bool noDns = false, bool direct = true)
        {
            this.Text = "dalmeza | نصب و پشتیبانی یکپارچه 3.6.8";
            this.Name = "MilelixUnified";
            StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(1080, 760);
            MinimumSize = new Size(720, 540);
            Font = MilelixTheme.UiFont(10);
            BackColor = MilelixTheme.Page;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = Icon.ExtractAssociatedIcon(
                Application.ExecutablePath);
            // Nine stacked rows: header, status, step strip, options, grid, details box, progress,
            // buttons and footer.
            root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9,
                Padding = new Padding(20, 14, 20, 12) };
            root.ColumnStyles.Add(new ColumnStyle(
                SizeType.Percent, 100));
            // The grid row (4) and details row (5) start at 0; row 4 is then replaced by a 100
            // percent row so the grid takes all spare height, and ToggleDetails later changes row
            // 5 directly.
            foreach (float height in new float[]
                { 78, 64, 42, 44, 0, 0, 28, 62, 24 })
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles[4] = new RowStyle(
                SizeType.Percent, 100);
            this.Controls.Add(root);
            var header = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = MilelixTheme.Card,
                Padding = new Padding(16, 8, 16, 8) };
            header.ColumnStyles.Add(new ColumnStyle(
                SizeType.Percent, 70));
            header.ColumnStyles.Add(new ColumnStyle(
                SizeType.Percent, 30));
            var title = new Label {
                Text = "نصب و پشتیبانی dalmeza", Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MilelixTheme.UiFont(14, FontStyle.Bold),
                ForeColor = MilelixTheme.Ink };
            var version = new Label {
                Text = "MILELIX DESK\r\nv3.6.8",
                Dock = DockStyle.Fill, RightToLeft = RightToLeft.No,
                TextAlign = ContentAlignment.MiddleRight,
                Font = MilelixTheme.UiFont(10, FontStyle.Bold),
                ForeColor = MilelixTheme.AccentText };
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(version, 1, 0);
            root.Controls.Add(header, 0, 0);
            Status = new Label {
                Name = "Status", Dock = DockStyle.Fill,
                Text = "آماده برای شروع\r\n" +
                    "«اجرا» را بزنید؛ نسخه، شبکه و سرویس dalmeza‌دسک خودکار" +
                    " بررسی می‌شوند.",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = MilelixTheme.Ink, AutoEllipsis = true };
            root.Controls.Add(Status, 0, 1);
            var steps = new Label {
                Dock = DockStyle.Fill,
                Text = "۱  شناسایی   ←   ۲  شبکه   ←   ۳  نسخه و نصب   ←   ۴  بررسی و اجرا",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = MilelixTheme.AccentSoft,
                ForeColor = MilelixTheme.AccentText };
            root.Controls.Add(steps, 0, 2);
            Options = new FlowLayoutPanel {
                Name = "Options",
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, Padding = new Padding(2, 6, 2, 0),
                Margin = new Padding(0) };
            DirectBox = new CheckBox {
                Name = "Direct",
                AutoSize = true, Checked = direct,
                Cursor = Cursors.Hand, ForeColor = MilelixTheme.Ink,
                Text = "اتصال مستقیم به اینترنت (بدون پروکسی و VPN)",
                Margin = new Padding(0, 0, 26, 0) };
            NoDnsBox = new CheckBox {
                Name = "NoDns", AutoSize = true,
                Checked = noDns, Cursor = Cursors.Hand,
                ForeColor = MilelixTheme.Ink, Text = "DNS تغییر نکند",
                Margin = new Padding(0) };
            var toolTip = new ToolTip { AutoPopDelay = 20000 };
            toolTip.SetToolTip(DirectBox,
                "با این تیک، ارتباط خودِ ابزار (بررسی سرورها، دریافت نسخه و فایل نصب، ساعت) پروکسی ویندوز را نادیده می‌گیرد و از کارت شبکهٔ کابلی یا وای‌فای می‌رود.\r\nاگر این شبکه فقط با پروکسی یا VPN به اینترنت می‌رسد، تیک را بردارید.");
            toolTip.SetToolTip(NoDnsBox,
                "با این تیک، ابزار سراغ بررسی، تغییر یا بازگردانی DNS نمی‌رود.");
            Options.Controls.Add(DirectBox);
            Options.Controls.Add(NoDnsBox);
            root.Controls.Add(Options, 0, 3);
            Results = new DataGridView {
                Name = "Results", Dock = DockStyle.Fill,
                ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, RowHeadersVisible = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToResizeRows = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                RowTemplate = { Height = 40 },
                AutoGenerateColumns = false,
                Margin = new Padding(0, 12, 0, 0) };
            Results.ColumnHeadersDefaultCellStyle.BackColor =
                MilelixTheme.GridHeader;
            Results.ColumnHeadersDefaultCellStyle.Font =
                MilelixTheme.UiFont(10, FontStyle.Bold);
            Results.DefaultCellStyle.SelectionBackColor = MilelixTheme.AccentSoft;
            Results.DefaultCellStyle.SelectionForeColor = MilelixTheme.Ink;
            Results.DefaultCellStyle.Padding = new Padding(5);
            Results.GridColor = MilelixTheme.GridLine;
            // AddColumn already sets these weights; the loop after it writes the same four values
            // again by index, so both places must change together.
            AddColumn("number", "ردیف", 7, 60);
            AddColumn("stage", "بخش", 22, 110);
            AddColumn("status", "وضعیت", 17, 100);
            AddColumn("detail", "نتیجه بررسی", 54, 180);
            for (int index = 0; index < 4; index++)
                Results.Columns[index].FillWeight =
                    new float[] { 7, 22, 17, 54 }[index];
            // Keeps the details box in step with whichever row the user selects.
            Results.SelectionChanged += delegate { ShowDetail(); };
            root.Controls.Add(Results, 0, 4);
            detail = new TextBox {
                Name = "Detail", Dock = DockStyle.Fill, Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                Visible = false, Margin = new Padding(0, 8, 0, 0) };
            root.Controls.Add(detail, 0, 5);
            progress = new ProgressBar {
                Dock = DockStyle.Fill, Height = 9,
                Margin = new Padding(0, 12, 0, 4) };
            root.Controls.Add(progress, 0, 6);
            var buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            RunButton = Button("اجرا", 135, true);
            RunButton.Name = "Run";
            // Passing no argument runs the normal flow; Switch64Button calls the same method with
            // true.
            RunButton.Click += async delegate { await RunAsync(); };
            reportButton = Button("گزارش نتیجه", 135, false);
            reportButton.Enabled = false;
            reportButton.Click += delegate { SaveReport(); };
            detailsButton = Button("جزئیات", 95, false);
            detailsButton.Click += delegate { ToggleDetails(); };
            toolsButton = Button("ابزارها", 100, false);
            var tools = new ContextMenuStrip {
                RightToLeft = RightToLeft.Yes,
                Font = MilelixTheme.UiFont(10) };
            var performance = new ToolStripMenuItem(
                "آزادسازی RAM و تنظیم اولویت CPU");
            performance.Click += async delegate { await PerformanceAsync(); };
            tools.Items.Add(performance);
            // The enabled state here reflects only a backup existing at construction;
            // ApplyOptions, the tools button and the end of each DNS or run operation recompute it
            // with the no-DNS option included.
            dnsRestore = new ToolStripMenuItem("بازگردانی تغییر DNS") {
                Enabled = MilelixDnsRepair.HasBackup };
            dnsRestore.Click += async delegate { await RestoreDnsAsync(); };
            tools.Items.Add(dnsRestore);
            var incoming = new ToolStripMenuItem(
                "بازگرداندن محدودیت‌های اتصال ورودی به پیش‌فرض…") { Name = "ResetIncoming" };
            incoming.Click += async delegate { await ResetIncomingAsync(); };
            tools.Items.Add(incoming);
            var reset = new ToolStripMenuItem(
                "تغییر شناسه (برای رایانهٔ کپی‌شده)…") { Name = "ResetId" };
            reset.Click += async delegate { await ResetIdAsync(); };
            tools.Items.Add(reset);
            ToolsMenu = tools;
            // The enabled state is recomputed before showing because a DNS backup may have
            // appeared or been removed since; the negative Y offset of the menu's preferred height
            // opens it above the button.
            toolsButton.Click += delegate {
                dnsRestore.Enabled = CanRestoreDns();
                tools.Show(toolsButton,
                    new Point(0, -tools.PreferredSize.Height));
            };
            Switch64Button = Button("نصب نسخهٔ ۶۴ بیتی", 165, false);
            Switch64Button.Name = "Switch64";
            Switch64Button.Visible = false;
            Switch64Button.ForeColor = Color.DarkGreen;
            Switch64Button.FlatAppearance.BorderColor = Color.DarkGreen;
            Switch64Button.Click += async delegate { await RunAsync(true); };
            buttons.Controls.AddRange(new Control[] {
                RunButton, reportButton, detailsButton,
                toolsButton, Switch64Button });
            root.Controls.Add(buttons, 0, 7);
            root.Controls.Add(new Label {
                Dock = DockStyle.Fill,
                Text = "تنظیمات و اتصال‌های ذخیره‌شده هنگام نصب پشتیبان‌گیری می‌شوند.",
                ForeColor = MilelixTheme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MilelixTheme.UiFont(9),
                AutoEllipsis = true }, 0, 8);
            // Calling ApplyOptions once here copies the constructor's noDns and direct values into
            // UnifiedDns and UnifiedDirect, even if the user never touches the boxes.
            NoDnsBox.CheckedChanged += delegate { ApplyOptions(); };
            DirectBox.CheckedChanged += delegate { ApplyOptions(); };
            ApplyOptions();
            // Cancels closing while any operation holds running; StartReplacement and Elevate call
            // Close themselves, so that close is cancelled too if running is still set at that
            // moment.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (running) {
                    e.Cancel = true;
                    Status.Text = "عملیات در حال اجراست؛ پس از پایان می‌توانید پنجره را ببندید.";
                }
            };
            // The self-update starts first and without being awaited; then the first matching
            // action runs, with AutoSwitch64 ahead of autoRun, and a DNS restore only when the
            // no-DNS box is clear.
            Shown += async delegate {
                StartToolUpdate();
                if (AutoSwitch64) { await RunAsync(true); }
                else if (autoRun) { await RunAsync(); }
                else if (AutoRestoreDns && !NoDnsBox.Checked) {
                    await RestoreDnsAsync();
                }
                else if (AutoResetIncoming) { await ResetIncomingAsync(); }
                else if (AutoResetId) { await ResetIdAsync(); }
                // The edition check runs after any automatic action has finished; it is skipped
                // while the tool updater still holds running.
                if (!running) { await RefreshEditionAsync(); }
            };
        }

        /// <summary>
        /// async void so Shown can fire it and move on; any exception from the updater is caught
        /// here and only logged, never shown to the user.
        /// </summary>
        private async void StartToolUpdate()
        {
            if (ToolUpdateSkip == NotStartedByProgram) { return; }
            // The updater gets the form only through these callbacks, so it can check focus, ask,
            // download with progress, lock the UI and close the window without holding a reference
            // to the form.
            var updater = new UnifiedToolUpdate {
                SkipReason = ToolUpdateSkip,
                Busy = new Func<bool>(BusyForToolUpdate),
                Gone = new Func<bool>(Gone),
                Ask = new Func<ToolRelease, bool>(AskToolUpdate),
                Download = new Func<ToolRelease, string>(
                    DownloadToolUpdate),
                SetBusy = new Action<bool>(SetToolUpdateBusy),
                Failed = new Action<string>(ToolUpdateFailed),
                StartAndClose = new Action<string>(StartReplacement),
                Log = new Action<string>(
                    UnifiedToolUpdate.AppendLog) };
            ToolUpdate = updater;
            try { await updater.RunAsync(); }
            catch (Exception error) {
                UnifiedToolUpdate.AppendLog(
                    "Tool update: unexpected error: " + error.Message);
            }
        }

        /// <summary>
        /// Reports busy while an operation runs or while the window is hidden, unfocused or
        /// minimized, so the update prompt is not raised at such a moment.
        /// </summary>
        private bool BusyForToolUpdate()
        {
            return running || Visible == false || ContainsFocus == false
                || WindowState == FormWindowState.Minimized;
        }

        private bool Gone()
        {
            return IsDisposed || Disposing;
        }

        /// <summary>
        /// Only an explicit Yes from the dialog counts as consent; any other result declines the
        /// update.
        /// </summary>
        private bool AskToolUpdate(ToolRelease release)
        {
            return MilelixDialogs.Show(this,
                UnifiedToolUpdate.Question(release, "3.6.8")) == DialogResult.Yes;
        }

        /// <summary>
        /// Download percentages go through SetProgress, which marshals to the UI thread and holds
        /// the bar below 100.
        /// </summary>
        private string DownloadToolUpdate(ToolRelease release)
        {
            return ToolUpdater.Download(release,
                delegate(int percent) {
                    SetProgress(percent, "دریافت نسخهٔ جدید عیب‌یاب...");
                });
        }

        /// <summary>
        /// Borrows the shared running flag, so the main run, the tools and closing the window are
        /// all blocked while the download holds it; both branches set the progress bar back to 0.
        /// </summary>
        private void SetToolUpdateBusy(bool busy)
        {
            running = busy;
            RunButton.Enabled = !busy;
            toolsButton.Enabled = !busy;
            Switch64Button.Enabled = !busy;
            if (busy) {
                progress.Value = 0;
                Status.Text = "دریافت نسخهٔ جدید عیب‌یاب...";
            } else progress.Value = 0;
        }

        private void ToolUpdateFailed(string message)
        {
            // The local copy remains as it is; the user can continue
            // even with the current version.
            Status.Text = "به‌روزرسانی عیب‌یاب انجام نشد؛ همین نسخه کار می‌کند.";
            MessageBox.Show(this,
                "به‌روزرسانی عیب‌یاب انجام نشد و همین نسخه باقی ماند.\r\n" +
                message, "dalmeza", MessageBoxButtons.OK,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        // The form is closed after opening the new version.
        private void StartReplacement(string path)
        {
            // UseShellExecute with the new file's own folder as working directory lets it start
            // like a double-clicked program.
            var info = new ProcessStartInfo(path);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(path);
            // The using block only releases this process handle; the started program keeps running
            // after the window closes.
            using (Process.Start(info)) { }
            Status.Text = "نسخهٔ جدید عیب‌یاب در حال اجراست...";
            Close();
        }

        /// <summary>
        /// Pushes both checkboxes into the static settings the operations read, and refreshes the
        /// DNS restore item, because the no-DNS box also hides restore.
        /// </summary>
        private void ApplyOptions()
        {
            UnifiedDns.SkipByUser = NoDnsBox.Checked;
            UnifiedDirect.Set(DirectBox.Checked);
            dnsRestore.Enabled = CanRestoreDns();
        }

        /// <summary>
        /// Builds the command line for an elevated relaunch; for example "--run" with no-DNS
        /// checked gives "--run --no-dns " followed by UnifiedDirect's argument, and
        /// --update-endpoint is added only when UnifiedUpdate.Endpoint differs from the built-in
        /// default.
        /// </summary>
        internal string RelaunchArguments(string action)
        {
            return action + (NoDnsBox.Checked ? " --no-dns" : "") + " " +
                UnifiedDirect.Argument(DirectBox.Checked) +
                (UnifiedUpdate.Endpoint == "https://api.desk-vendor.example/api/version" ? ""
                    : " --update-endpoint=" + UnifiedUpdate.Endpoint);
        }

        /// <summary>
        /// Restore is offered only when a DNS backup exists and the user has not asked to leave DNS
        /// alone.
        /// </summary>
        private bool CanRestoreDns()
        {
            return !NoDnsBox.Checked && MilelixDnsRepair.HasBackup;
        }

        /// <summary>
        /// Adds a text column with its fill weight and a minimum pixel width so narrow windows keep
        /// every column readable.
        /// </summary>
        private void AddColumn(string name, string label, float weight, int minimum)
        {
            Results.Columns.Add(new DataGridViewTextBoxColumn {
                Name = name, HeaderText = label, FillWeight = weight,
                MinimumWidth = minimum, SortMode = DataGridViewColumnSortMode.Automatic });
        }

        /// <summary>
        /// Shared button factory; a primary button uses the accent fill, white bold text and an
        /// accent border, and the others are white with ink text and a plain border.
        /// </summary>
        private static Button Button(string text, int width, bool primary)
        {
            var button = new Button {
                Text = text, Width = width, Height = 43,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? MilelixTheme.Accent : Color.White,
                ForeColor = primary ? Color.White : MilelixTheme.Ink,
                Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0),
                Font = MilelixTheme.UiFont(10,
                    primary ? FontStyle.Bold : FontStyle.Regular) };
            button.FlatAppearance.BorderColor =
                primary ? MilelixTheme.Accent : MilelixTheme.Border;
            return button;
        }

        /// <summary>
        /// Callable from any thread; off the UI thread it queues itself with BeginInvoke and
        /// returns at once, so callers do not wait for the grid to change.
        /// </summary>
        internal void AddResult(string stage, string status, string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action(delegate {
                AddResult(stage, status, text); })); return; }
            DataGridViewRow row;
            // A new stage gets the next row number (rows.Count + 1) and is remembered; a stage
            // seen before keeps its row and number, and only its status and text change.
            if (!rows.TryGetValue(stage, out row)) {
                int number = Results.Rows.Add(
                    rows.Count + 1, stage, status, text.Replace("\r\n", " • "));
                row = Results.Rows[number];
                rows.Add(stage, row);
            } else {
                row.Cells[2].Value = status;
                row.Cells[3].Value = text.Replace("\r\n", " • ");
            }
            row.Tag = text;
            // The colour is chosen by matching the exact status text: the failure and
            // problem-found statuses are Firebrick, needs-review is DarkOrange, healthy, done and
            // repaired are DarkGreen, and any other status is Muted.
            row.Cells[2].Style.ForeColor = status == "ناموفق" ||
                status == "مشکل شناسایی شد" ? Color.Firebrick :
                status == "نیازمند بررسی" ? Color.DarkOrange :
                (status == "سالم" || status == "انجام شد" ||
                 status == "اصلاح شد") ? Color.DarkGreen : MilelixTheme.Muted;
            ShowDetail();
        }

        /// <summary>
        /// The null check covers selection events raised before the details box exists; with no
        /// selected row the box keeps its last text.
        /// </summary>
        private void ShowDetail()
        {
            if (detail != null && Results.SelectedRows.Count > 0)
                detail.Text = Convert.ToString(Results.SelectedRows[0].Tag);
        }

        /// <summary>
        /// Rebuilds the grid from the final outcome, replacing the rows added live during the run.
        /// </summary>
        internal void ShowOutcome(UnifiedOutcome result)
        {
            Results.Rows.Clear();
            rows.Clear();
            detail.Clear();
            // Each category numbers its own stage names, so every item gets its own row even
            // though rows are keyed by stage; repairs, healthy checks and notes drop duplicate
            // text first, while each attention item gets a row.
            int repair = 0;
            foreach (string item in result.Repairs.Distinct())
                AddResult("اصلاح خودکار " + (++repair), "اصلاح شد", item);
            int checkedStep = 0;
            foreach (string item in result.Healthy.Distinct())
                AddResult("بررسی " + (++checkedStep), "سالم", item);
            int attention = 0;
            foreach (string item in result.Attention)
                AddResult("پیگیری " + (++attention), "نیازمند بررسی", item);
            int information = 0;
            foreach (string item in result.Notes.Distinct())
                AddResult("اطلاع " + (++information), "اطلاع", item);
            // A required restart is shown as a separate needs-review row after the four
            // categories.
            if (result.RestartRequired)
                AddResult("تکمیل نصب", "نیازمند بررسی",
                    "نصب انجام شد؛ ویندوز را در زمان مناسب راه‌اندازی مجدد کنید. برنامه خودکار رایانه را خاموش یا راه‌اندازی مجدد نمی‌کند.");
        }

        /// <summary>
        /// The opened height follows the grid: a grid 300 pixels high gives 300 - 110 = 190, which
        /// is capped at 100, while one 140 pixels high gives 30, which is raised to 48.
        /// </summary>
        internal void ToggleDetails()
        {
            detailsOpen = !detailsOpen;
            detail.Visible = detailsOpen;
            root.RowStyles[5].Height = detailsOpen
                ? Math.Min(100, Math.Max(48, Results.Height - 110)) : 0;
            detailsButton.Text = detailsOpen ? "بستن جزئیات" : "جزئیات";
        }

        /// <summary>
        /// Callable from any thread, like AddResult.
        /// </summary>
        private void SetProgress(int percent, string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action(delegate {
                SetProgress(percent, text); })); return; }
            // The bar never goes back and stays below 100: at 40, a report of 30 keeps 40 and a
            // report of 120 gives 99; only a finished run sets 100 directly.
            progress.Value = Math.Max(progress.Value, Math.Min(99, Math.Max(0, percent)));
            Status.Text = text;
        }

        /// <summary>
        /// Called from the worker thread during the run; Invoke blocks that thread until the user
        /// answers the install question.
        /// </summary>
        private InstallChoice ConfirmInstall(bool installed)
        {
            // Without an interactive session or a visible, handle-backed form there is nobody to
            // ask, so NoUser is returned instead of opening a dialog.
            if (!Environment.UserInteractive || IsDisposed || !IsHandleCreated || !Visible)
                return InstallChoice.NoUser;
            return (InstallChoice)Invoke(new Func<InstallChoice>(delegate {
                return UnifiedInstallQuestion.Ask(this, installed)
                    ? InstallChoice.Install : InstallChoice.CheckOnly; }));
        }

        /// <summary>
        /// A false result means the process is already administrator and the caller should go on; a
        /// true result tells the caller to stop.
        /// </summary>
        private bool Elevate(string argument)
        {
            if (UnifiedProgram.IsAdmin()) return false;
            try {
                // The elevated copy gets the same action arguments plus the current user's SID,
                // and this window closes once it has started.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    argument + " --data-user-sid=" + MilelixDataFiles.CurrentSid()) {
                    UseShellExecute = true, Verb = "runas" });
                Close();
            } catch (System.ComponentModel.Win32Exception error) {
                // 1223 is the Win32 cancelled code that comes back when the user declines the
                // elevation prompt; the window stays open and true is still returned, so nothing
                // runs unelevated.
                Status.Text = error.NativeErrorCode == 1223
                    ? "دسترسی مدیر لغو شد؛ برای ادامه دوباره اجرا بزنید."
                    : "دسترسی مدیر فراهم نشد: " + error.Message;
            }
            return true;
        }

        /// <summary>
        /// A null verdict hides the button the same way as a verdict without an offer.
        /// </summary>
        internal void ShowEditionOffer(EditionVerdict verdict)
        {
            EditionOffered = verdict != null && verdict.Offer;
            Switch64Button.Visible = EditionOffered;
            // The suggestion is added as its own grid row so it appears with the other results.
            if (EditionOffered) AddResult(
                "نسخهٔ ۳۲ بیتی dalmeza‌دسک روی ویندوز ۶۴ بیتی",
                "پیشنهاد", verdict.Message +
                "\r\nدکمهٔ «نصب نسخهٔ ۶۴ بیتی» نسخهٔ ۶۴ بیتی را با حفظ شناسه و تنظیمات نصب می‌کند.");
        }

        /// <summary>
        /// The edition check is best effort; any failure leaves the button and grid as they were.
        /// </summary>
        private async Task RefreshEditionAsync()
        {
            try {
                EditionVerdict verdict = await Task.Run(delegate {
                    return UnifiedEdition.Current(); });
                ShowEditionOffer(verdict);
            } catch (Exception) { }
        }

        /// <summary>
        /// The main flow: elevate, lock the UI, clear the state of the previous run, run the flow
        /// on a worker, then show the outcome, set the status and save a report.
        /// </summary>
        private async Task RunAsync(bool switchTo64 = false)
        {
            // The no-DNS choice is read before Elevate, which may close this window.
            bool skipDns = NoDnsBox.Checked;
            // running is checked before Elevate so a click during an operation neither relaunches
            // nor closes the window.
            if (running || Elevate(RelaunchArguments(
                switchTo64 ? "--switch-to-64" : "--run"))) return;
            Switch64Button.Enabled = false;
            UnifiedDns.SkipByUser = skipDns;
            UnifiedDirect.Set(DirectBox.Checked);
            NoDnsBox.Enabled = false;
            DirectBox.Enabled = false;
            running = true;
            RunButton.Enabled = false;
            reportButton.Enabled = false;
            toolsButton.Enabled = false;
            // The grid, row map, outcome and report paths all start empty, so SaveReport cannot
            // open files from an earlier run.
            Results.Rows.Clear();
            rows.Clear();
            progress.Value = 0;
            outcome = null;
            savedReport = null;
            desktopReport = null;
            Status.ForeColor = MilelixTheme.Ink;
            try {
                // Reports go under the local application data folder; the log name is built from
                // the local time and the first six hex digits of a new GUID, so runs started in
                // the same second still get separate files.
                string directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Milelix", "Unified", "Reports");
                Directory.CreateDirectory(directory);
                runLog = Path.Combine(directory, "Run-" + DateTime.Now
                    .ToString("yyyyMMdd-HHmmss") + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
                // The operations object talks back to the form only through these three callbacks,
                // which are all safe to call from the worker thread.
                var operations = new NativeUnifiedOperations(
                    ConfirmInstall, AddResult, SetProgress, runLog);
                // Exclusive wraps the flow so it does not overlap the other maintenance actions
                // that also go through it.
                outcome = await Task.Run(delegate {
                    return UnifiedFlow.Exclusive(delegate {
                        return switchTo64
                            ? UnifiedFlow.SwitchTo64(operations)
                            : UnifiedFlow.Run(operations, skipDns); }); });
                // 100 is set directly here because SetProgress holds the bar at 99 or below.
                ShowOutcome(outcome);
                progress.Value = 100;
                // The status line has three outcomes: an error makes a red message and a final
                // failed row, a restart makes an orange message, and otherwise UnifiedSummary
                // counts problems and notes to pick the text and colour.
                if (!string.IsNullOrEmpty(outcome.Error)) {
                    Status.Text = "عملیات کامل نشد\r\n" + outcome.Error;
                    Status.ForeColor = Color.Firebrick;
                    AddResult("نتیجه نهایی", "ناموفق", outcome.Error);
                } else if (outcome.RestartRequired) {
                    Status.Text = "نصب انجام شد؛ برای تکمیل، ویندوز را در زمان مناسب راه‌اندازی مجدد کنید.";
                    Status.ForeColor = Color.DarkOrange;
                } else {
                    int problems, notes;
                    UnifiedSummary.Count(outcome, out problems, out notes);
                    SummaryTone tone;
                    Status.Text = UnifiedSummary.Text(
                        outcome.Repairs.Count, problems, notes, out tone);
                    Status.ForeColor = tone == SummaryTone.Problems
                        ? Color.DarkOrange : Color.DarkGreen;
                }
                // The report is saved first; exporting it to the desktop may fail on its own
                // without losing the saved report.
                savedReport = UnifiedReport.Save(outcome, runLog);
                try { desktopReport = UnifiedReport.ExportToDesktop(savedReport); }
                catch (Exception error) {
                    desktopReport = null;
                    Status.Text += "\r\nساخت فایل گزارش روی دسکتاپ ممکن نشد: " + error.Message;
                }
                // The row tells the user which copy exists: the desktop file name when the export
                // worked, otherwise the saved report path.
                AddResult("گزارش نتیجه", "ذخیره شد",
                    desktopReport != null
                        ? "گزارش و لاگ‌های برنامه و سرویس روی دسکتاپ ذخیره شد: "
                          + Path.GetFileName(desktopReport) +
                          "\r\nهمین یک فایل را برای پشتیبانی بفرستید."
                        : "گزارش خودکار ذخیره شد؛ با دکمه «گزارش نتیجه» باز می‌شود.\r\n" +
                          savedReport);
            } catch (Exception error) {
                // Any failure of the run itself ends here; when a log path exists, a report is
                // still saved, using a stub outcome with only the error message when no outcome
                // was returned.
                Status.Text = "اجرای عملیات کامل نشد: " + error.GetBaseException().Message;
                Status.ForeColor = Color.Firebrick;
                try {
                    if (runLog != null) {
                        if (outcome == null)
                            outcome = new UnifiedOutcome {
                                Error = error.GetBaseException().Message };
                        savedReport = UnifiedReport.Save(outcome, runLog);
                    }
                } catch {
                    Status.Text += "\r\nذخیره خودکار گزارش نیز ممکن نشد؛ فضای دیسک و دسترسی پوشه گزارش را بررسی کنید.";
                }
            } finally {
                // Runs whether or not the flow failed; the report button is enabled only if a log
                // file was actually written.
                running = false;
                RunButton.Enabled = true;
                RunButton.Text = "اجرای دوباره";
                reportButton.Enabled = runLog != null && File.Exists(runLog);
                toolsButton.Enabled = true;
                NoDnsBox.Enabled = true;
                DirectBox.Enabled = true;
                dnsRestore.Enabled = CanRestoreDns();
                Switch64Button.Enabled = true;
            }
            // The edition is checked again because the run may have installed or changed the
            // edition; failures are ignored.
            try {
                var current = await Task.Run(delegate {
                    return UnifiedEdition.Current(); });
                EditionOffered = Switch64Button.Visible = current != null && current.Offer;
            } catch (Exception) { }
        }

        /// <summary>
        /// Tool operations have no run log of their own, so one named with a full GUID is created
        /// on first use and reused for the rest of the session.
        /// </summary>
        private void RecordOperation(string text)
        {
            if (runLog == null) {
                string directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Milelix", "Unified", "Reports");
                Directory.CreateDirectory(directory);
                runLog = Path.Combine(directory, "Tool-" + Guid.NewGuid().ToString("N") + ".txt");
            }
            UnifiedRunLog.Append(runLog, text);
            // Touches a control, so callers use this only on the UI thread, after their awaits
            // have returned.
            reportButton.Enabled = true;
        }

        /// <summary>
        /// Tries three things in order: highlight the desktop report in Explorer, open savedReport
        /// when it is a folder, or else build a new report folder on the desktop.
        /// </summary>
        private void SaveReport()
        {
            try {
                if (desktopReport != null && File.Exists(desktopReport)) {
                    Process.Start(new ProcessStartInfo("explorer.exe",
                        "/select,\"" + desktopReport + "\"") { UseShellExecute = true });
                    return;
                }
                if (savedReport != null && Directory.Exists(savedReport)) {
                    Process.Start(new ProcessStartInfo(savedReport) { UseShellExecute = true });
                    return;
                }
                string desktop = Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory);
                // The folder name combines the local time with four hex digits of a new GUID so
                // two clicks in the same second do not collide.
                string packet = Path.Combine(desktop, "Milelix-Report-" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 4));
                Directory.CreateDirectory(packet);
                // The run log is redacted before it is copied, keeping the entries from
                // MilelixServers.KeepInReports and passing the user profile path; with no run log
                // at all the read throws and the catch shows the failure in Status.
                File.WriteAllText(Path.Combine(packet, "گزارش-عملیات.txt"),
                    SupportRedactor.Redact(File.ReadAllText(runLog),
                        MilelixServers.KeepInReports(),
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                // The diagnostic package is added only when the last outcome has a scan whose file
                // still exists.
                if (outcome != null && outcome.Scan != null &&
                    File.Exists(outcome.Scan.PackagePath))
                    File.Copy(outcome.Scan.PackagePath,
                        Path.Combine(packet, "گزارش-عیب‌یابی.zip"));
                // Opens the new folder so the user can send it on.
                Process.Start(new ProcessStartInfo(packet) { UseShellExecute = true });
                Status.Text = "گزارش روی دسکتاپ ذخیره شد.";
            } catch (Exception error) { Status.Text = "ذخیره گزارش کامل نشد: " + error.Message; }
        }

        /// <summary>
        /// Unlike the other tools this one does not ask for elevation; it runs under Exclusive and
        /// its one-line result goes to the grid, the log and the status.
        /// </summary>
        private async Task PerformanceAsync()
        {
            if (running) return;
            running = true;
            RunButton.Enabled = false;
            toolsButton.Enabled = false;
            try {
                string line = await Task.Run(delegate {
                    return UnifiedFlow.Exclusive(delegate {
                        return UnifiedPerformance.Run(); }); });
                AddResult("منابع سیستم", "انجام شد", line);
                RecordOperation(line);
                Status.Text = line;
            } catch (Exception error) {
                Status.Text = "مدیریت منابع کامل نشد: " + error.Message;
            } finally {
                running = false;
                RunButton.Enabled = true;
                toolsButton.Enabled = true;
            }
        }

        // Resets the incoming connection limits found in the settings to
        // their defaults; nothing is changed before the user confirms.
        private async Task ResetIncomingAsync()
        {
            // Checked before Elevate so a second click while busy does nothing.
            if (running) return;
            if (Elevate(RelaunchArguments("--reset-incoming"))) return;
            running = true;
            RunButton.Enabled = false;
            toolsButton.Enabled = false;
            // Log lines arrive from worker threads, so they are queued and written only by showLog
            // on the UI thread after each await returns.
            var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Action showLog = delegate {
                string logged;
                while (lines.TryDequeue(out logged))
                    RecordOperation("Incoming | " + logged);
            };
            try {
                var ops = new NativeIncomingOps(
                    delegate(string t) { lines.Enqueue(t); });
                var found = await Task.Run(
                    delegate { return MilelixIncomingLimits.Detect(ops); });
                showLog();
                // Only limits with at least one value to reset count as found.
                var filled = found.Limits.Where(
                    delegate(IncomingLimit l) { return l.Reset.Count > 0; })
                    .ToList();
                if (filled.Count == 0) {
                    // A null From means no settings were found, which is reported as information;
                    // settings without limits are reported as healthy.
                    string none = found.From == null
                        ? "تنظیمات dalmeza‌دسک روی این رایانه پیدا نشد."
                        : "محدودیتی برای اتصال ورودی پیدا نشد؛ چیزی تغییر نکرد.";
                    AddResult("محدودیت‌های اتصال ورودی",
                        found.From == null ? "اطلاع" : "سالم", none);
                    Status.Text = none; return;
                }
                // Nothing is written unless the user confirms in the dialog listing the found
                // limits.
                if (MilelixDialogs.Show(this,
                        MilelixIncomingLimits.Question(filled)) != DialogResult.Yes) {
                    Status.Text = "بازگرداندن محدودیت‌ها لغو شد؛ چیزی تغییر نکرد.";
                    return;
                }
                var done = await Task.Run(
                    delegate { return UnifiedFlow.Exclusive(delegate {
                        return MilelixIncomingLimits.Reset(ops); }); });
                showLog();
                const string labelDone = "اصلاح شد";
                const string labelOk = "سالم";
                const string labelAttention = "نیازمند بررسی";
                // Fixed maps to repaired, Ok to healthy, and any other state to needs-review; the
                // status colour turns orange only for Attention.
                string label = done.State == ExtraState.Fixed ? labelDone :
                    done.State == ExtraState.Ok ? labelOk : labelAttention;
                AddResult("محدودیت‌های اتصال ورودی", label, done.Message);
                RecordOperation(done.Message);
                Status.Text = done.Message;
                Status.ForeColor = done.State == ExtraState.Attention
                    ? Color.DarkOrange : Color.DarkGreen;
            } catch (Exception error) {
                // Lines queued before the failure are still written to the log.
                showLog();
                Status.Text = "بازگرداندن محدودیت‌ها کامل نشد: " +
                    error.GetBaseException().Message;
            } finally {
                running = false;
                RunButton.Enabled = true;
                toolsButton.Enabled = true;
            }
        }

        /// <summary>
        /// Reads the current ID and network card state, builds an install plan, asks for
        /// confirmation (and for the card address or virtual machine case when needed), then
        /// reinstalls with a random ID and waits for the new ID to appear.
        /// </summary>
        private async Task ResetIdAsync()
        {
            if (running) return;
            if (Elevate(RelaunchArguments("--reset-id"))) return;
            running = true;
            RunButton.Enabled = false;
            toolsButton.Enabled = false;
            Status.ForeColor = MilelixTheme.Ink;
            // Same queue pattern as ResetIncomingAsync: worker code only enqueues, and showLog
            // writes on the UI thread.
            var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Action showLog = delegate {
                string logged;
                while (lines.TryDequeue(out logged)) RecordOperation("ID reset | " + logged);
            };
            Action<string> log = delegate (string t) { lines.Enqueue(t); };
            try {
                // This first call creates the tool log when none exists, so runLog is set before
                // its value is copied into logPath below.
                RecordOperation("ID reset | started; tool 3.6.8");
                Status.Text = "خواندن شناسهٔ فعلی و کارت شبکه…";
                var oldId = await Task.Run(delegate { return MilelixStoredId.Read(log); });
                var mac = await Task.Run(
                    delegate { return MilelixCloneMac.Assess(new NativeCloneMacOps(log)); });
                showLog();
                Status.Text = "دریافت نشانی آخرین نسخهٔ dalmeza‌دسک…";
                string logPath = runLog;
                // The plan is built on a worker from a local copy of the log path, not from the
                // runLog field.
                MilelixUpdatePlan plan = await Task.Run(
                    delegate { return ResetPlan(logPath, log); });
                showLog();
                Status.Text = "منتظر تأیید شما…";
                // The reinstall dialog is reused with the current ID inserted as its first fact;
                // an ID that cannot be read is shown as not read.
                MilelixDialogModel confirm = MilelixDialogs.Reinstall(plan, true);
                // The current identity is always shown first.
                confirm.Facts.Insert(0, new DialogFact("شناسهٔ فعلی",
                    string.IsNullOrWhiteSpace(oldId) ? "خوانده نشد" : oldId, true));
                if (MilelixDialogs.Show(this, confirm) != DialogResult.Yes) {
                    Status.Text = "تغییر شناسه لغو شد؛ چیزی تغییر نکرد.";
                    RecordOperation("ID reset | cancelled"); return;
                }
                // A manual card address needs its own confirmation and must be removed
                // successfully before the reset goes on; on failure the captured lines go into the
                // failure dialog and the method stops.
                if (mac.Applies && mac.Override != null) {
                    if (MilelixDialogs.Show(this, MilelixIdReset.OverrideQuestion(mac))
                            != DialogResult.Yes) {
                        Status.Text = "تغییر شناسه لغو شد؛ چیزی تغییر نکرد.";
                        RecordOperation(
                            "ID reset | cancelled at the card address");
                        return;
                    }
                    var macLog = new System.Collections.Generic.List<string>();
                    string macFolder = MilelixDataFiles.NewPrivateFolder("CloneMac");
                    // The fix runs on a worker, and the lock guards macLog against being appended
                    // from more than one thread.
                    CloneMacFix macFix = await Task.Run(
                        delegate { return MilelixCloneMac.Fix(
                            new NativeCloneMacOps(new Action<string>(
                                delegate (string t) { lock (macLog) { macLog.Add(t); }
                                    log(t); })), mac, macFolder); });
                    showLog();
                    if (!macFix.Done) {
                        MilelixDialogs.Show(this,
                            MilelixIdReset.MacFixFailed(macFix, macLog));
                        Status.Text = macFix.Error ??
                            "برداشتن آدرس دستی کامل نشد.";
                        Status.ForeColor = Color.Firebrick; return;
                    }
                    MilelixDialogs.Show(this, MilelixIdReset.MacFixDone(macFix));
                }
                else if (mac.Applies && mac.VmModel != null
                    && MilelixDialogs.Show(this,
                        MilelixIdReset.VmQuestion(mac)) != DialogResult.Yes) {
                    Status.Text = "تغییر شناسه لغو شد؛ چیزی تغییر نکرد.";
                    RecordOperation(
                        "ID reset | cancelled at the virtual machine note"); return;
                }
                // An earlier pending service identity is retired before the reinstall so it is not
                // restored over the new ID; if that fails, it is only logged and the reset
                // continues.
                try {
                    string retired = MilelixIdReset.RetirePendingIdentity(
                        MilelixServiceIdentity.PendingMarker, DateTime.Now);
                    if (retired != null)
                        log("Earlier service identity backup will not be restored: " + retired);
                } catch (Exception error) {
                    log("Pending service identity not retired: " +
                        error.GetBaseException().Message);
                }
                progress.Value = 0;
                // The registry-cleanup and running-process callbacks both return true, so the
                // reinstall goes ahead without asking; each stage name is logged.
                MilelixUpdateResult completed = await Task.Run(
                    delegate { return UnifiedFlow.Exclusive(delegate {
                        return MilelixDeskUpdater.ExecuteMarked(plan,
                            SetProgress,
                            delegate(RegistryCleanupScan scan) {
                                return true; },
                            delegate(System.Collections.Generic.List
                                <RunningMilelixProcess> processes) {
                                return true; },
                            delegate(string stage) {
                                log("Stage: " + stage);
                            }); }); });
                foreach (string line in completed.LogLines) log(line);
                showLog();
                // On failure the reason, any backup folder, the failed stage and the MSI log path
                // are shown, and the method returns without waiting for a new ID.
                if (!completed.Success) {
                    string reason = completed.FailureReason ?? completed.Message;
                    AddResult("تغییر شناسه", "ناموفق", reason +
                        (string.IsNullOrWhiteSpace(completed.DataBackupDirectory) ? "" :
                            "\r\nپشتیبان: " + completed.DataBackupDirectory));
                    Status.Text = "تغییر شناسه کامل نشد: " + reason;
                    Status.ForeColor = Color.Firebrick;
                    MilelixDialogs.Show(this, new MilelixDialogModel {
                        Title = "تغییر شناسه کامل نشد", Tone = DialogTone.Error, Summary = reason,
                        Details = completed.Message +
                            (string.IsNullOrWhiteSpace(completed.FailureStage)
                                ? "" : "\r\nStage: " + completed.FailureStage) +
                            (string.IsNullOrWhiteSpace(completed.DataBackupDirectory)
                                ? "" : "\r\nBackup: " + completed.DataBackupDirectory) +
                            (string.IsNullOrWhiteSpace(completed.MsiLogPath)
                                ? "" : "\r\nMSI log: " + completed.MsiLogPath)
                    }); return;
                }
                // The bar is moved to 96 before the finish step and the ID wait, leaving room for
                // the final 100.
                SetProgress(96, "اجرای سرویس و خواندن شناسهٔ تازه…");
                // When a restart is required the finish step is skipped and finish stays null,
                // which the closing dialog turns into a request to restart Windows first.
                MilelixFinishOutcome finish = completed.RestartRequired ? null
                    : await Task.Run(delegate {
                        return MilelixFinishStep.Run(
                            new NativeMilelixFinishOperations(true), true); });
                if (finish != null)
                    foreach (string line in finish.Lines) log(line);
                // The stored ID is read again on the worker until it differs from the old one or
                // 90 seconds pass; Thread.Sleep blocks only that worker.
                string newId = await Task.Run(
                    delegate { return MilelixIdReset.WaitForNewId(
                        delegate { return MilelixStoredId.Read(log); }, oldId,
                        TimeSpan.FromSeconds(90),
                        delegate (int ms) { System.Threading.Thread.Sleep(ms); }); });
                log("Old ID " + (oldId ?? "-") + "; new ID " + (newId ?? "-")); showLog();
                string summary = MilelixIdReset.Result(oldId, newId);
                // Success means a non-blank ID that differs from the old one; anything else is
                // shown as needs-review in orange.
                bool changed = !string.IsNullOrWhiteSpace(newId) && newId != oldId;
                AddResult("تغییر شناسه", changed ? "انجام شد" : "نیازمند بررسی",
                    summary + (string.IsNullOrWhiteSpace(completed.DataBackupDirectory)
                        ? "" : "\r\nپشتیبان: " + completed.DataBackupDirectory));
                progress.Value = 100;
                Status.Text = summary;
                Status.ForeColor = changed ? Color.DarkGreen : Color.DarkOrange;
                MilelixDialogs.Show(this, MilelixIdReset.Done(oldId, newId,
                    "Backup: " + completed.DataBackupDirectory +
                    "\r\nRun log: " + runLog + "\r\n" +
                    (finish == null ? "Restart Windows first." : finish.Summary)));
            } catch (Exception error) {
                // The full exception, not just its message, goes to the tool log.
                showLog();
                Status.Text = "تغییر شناسه کامل نشد: " + error.GetBaseException().Message;
                Status.ForeColor = Color.Firebrick;
                RecordOperation("ID reset | " + error);
            } finally {
                running = false; RunButton.Enabled = true; toolsButton.Enabled = true;
            }
        }

        /// <summary>
        /// Runs on a worker thread; the operations object gets no install prompt and no-op result
        /// and progress callbacks, so it only reads the installed state and asks the version
        /// server.
        /// </summary>
        private static MilelixUpdatePlan ResetPlan(string logPath, Action<string> log)
        {
            var ops = new NativeUnifiedOperations(null, delegate { }, delegate { }, logPath);
            InstalledState state = null;
            // An unreadable installed version is logged, and the plan is then built with a null
            // current version.
            try { state = ops.Installed(); }
            catch (Exception error) {
                log("Installed version not read: " + error.GetBaseException().Message);
            }
            MilelixUpdatePlan plan;
            try {
                // "0.0.0" is passed as the current version in the version check.
                UnifiedVersionResponse response = ops.Check("0.0.0");
                plan = UnifiedUpdate.CreatePlan(state == null ? null : state.Version, response);
                log("Package from the version server: " + response.version);
            } catch (Exception error) {
                log("Version server not reachable: " + error.GetBaseException().Message);
                // When the server cannot be reached, the manual reinstall plan is used instead,
                // unless UnifiedUpdate.RequireServerEdition is set, in which case the error ends
                // the reset.
                if (UnifiedUpdate.RequireServerEdition) throw new InvalidOperationException(
                    "نشانی نسخهٔ چندکاربرهٔ dalmeza‌دسک از سرور dalmeza دریافت نشد: " +
                    UnifiedUpdate.DescribeFailure(error));
                plan = DiagnosticEngine.CreateManualReinstallPlan(true);
                log("Package from the site: " + plan.InstallerUrl);
            }
            // Set on both paths so the reinstall always asks for a new random ID.
            plan.ResetRandomId = true;
            return plan;
        }

        /// <summary>
        /// Does nothing while busy or when the user has asked to leave DNS alone, the same rule
        /// CanRestoreDns applies to the menu item.
        /// </summary>
        private async Task RestoreDnsAsync()
        {
            if (running || NoDnsBox.Checked) return;
            if (Elevate(RelaunchArguments("--restore-dns"))) return;
            running = true; RunButton.Enabled = false; toolsButton.Enabled = false;
            NoDnsBox.Enabled = false; DirectBox.Enabled = false;
            try {
                // The restore runs under Exclusive; its success chooses the done or failed status,
                // and its message is logged and shown.
                MaintenanceResult restored = await Task.Run(delegate {
                    return UnifiedFlow.Exclusive(delegate {
                        return MilelixDnsRepair.Restore(); }); });
                AddResult("بازگردانی DNS", restored.Success ? "انجام شد" : "ناموفق", restored.Message);
                RecordOperation(restored.Message); Status.Text = restored.Message;
            } catch (Exception error) { Status.Text = "بازگردانی کامل نشد: " + error.Message; }
            finally {
                running = false; RunButton.Enabled = true; toolsButton.Enabled = true;
                NoDnsBox.Enabled = true; DirectBox.Enabled = true;
                // The restore may have removed the backup, so the menu item is recomputed.
                dnsRestore.Enabled = CanRestoreDns();
            }
        }
    }
}
