/*
 * Keeps a receipt ledger in a per-user local folder, with settings, the API key, the store and
 * exports all under it. The constructor builds the whole form and loads settings and the key, and
 * the grid shows records from Store filtered by fiscal period and view. Every button goes through
 * a helper that catches exceptions and reports them. Long operations go through Run, which sets
 * busy, disables inputs and refreshes afterwards. Scanning fills a persistent queue in Store that
 * ProcessQueue drains with concurrent workers calling Engine.Import, so a paused or failed batch
 * can be resumed. Reject, restore, delete, edit and export read the selection back through the
 * grid's Id column and write changes through Store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SoltaNex;

/// <summary>
/// Holds the input and status controls as fields so the event handlers and helper methods below can
/// read inputs and update status directly.
/// </summary>
sealed class MainWindow : Form {
    static readonly Color navy = Color.FromArgb(24, 53, 75), blue = Color.FromArgb(36, 90, 145), green = Color.FromArgb(23, 104, 73), orange = Color.FromArgb(153, 83, 15);
    readonly string root;
    readonly Store store;
    readonly Settings cfg;
    /// <summary>
    /// Current API key. It is loaded at start-up and replaced by the trimmed text box value on
    /// every SaveSettings. Scans and resumes refuse to run while it is empty.
    /// </summary>
    string key;
    /// <summary>
    /// True while Run is executing an operation. It blocks a second Run, closing the form,
    /// double-click opening and the resume button.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set only while ProcessQueue's workers are running. pauseRequested is read by each worker
    /// before it takes another document, and is cleared when a new run starts.
    /// </summary>
    bool queueRunning;
    bool pauseRequested;
    readonly NumericUpDown workers, ledgerFont, controlFont;
    readonly Button pauseQueue;
    readonly ReadableQueueButton resumeQueue;
    readonly ProgressBar progress;
    readonly Label queueStatus;
    readonly System.Windows.Forms.Timer queueTimer;
    /// <summary>
    /// Restarted at each queue run and stopped when all workers return, so while idle the status
    /// line shows the last run's duration.
    /// </summary>
    readonly Stopwatch batchClock = new();
    /// <summary>
    /// Number of documents being imported right now. It is incremented and decremented around each
    /// Engine.Import call and shown in the queue status.
    /// </summary>
    int activeWorkers;
    readonly TextBox scanner, model, secret, company, log;
    readonly DateTimePicker startDate, endDate;
    readonly ComboBox ledgerType, exportMode;
    readonly CheckBox allYears;
    readonly ComboBox view;
    readonly DataGridView grid;
    readonly ToolTip hints;
    readonly Label totals;
    readonly Label lastActivity;
    /// <summary>
    /// Every button made by the Button helper is added here so Run can disable and re-enable them
    /// together. The pause and resume buttons are built separately and stay out of this list.
    /// </summary>
    readonly List<Control> actions = [];

    public MainWindow() {
        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoltaNex");
        key = "";
        workers = new NumericUpDown { Minimum = 1, Maximum = 6, Width = 48, Value = 3 };
        ledgerFont = new NumericUpDown { Minimum = 8, Maximum = 20, Width = 52, Value = 11 };
        controlFont = new NumericUpDown { Minimum = 8, Maximum = 12, Width = 52, Value = 10 };
        pauseQueue = new Button { Text = "PAUSE QUEUE", AutoSize = true, BackColor = Color.DarkOrange, ForeColor = Color.Black, Enabled = false };
        resumeQueue = new ReadableQueueButton { Text = "RESUME / RETRY", AutoSize = true, BackColor = Color.DarkGreen, ForeColor = Color.White, UseVisualStyleBackColor = false, Enabled = false };
        progress = new ProgressBar { Width = 170, Height = 22, Minimum = 0, Maximum = 100 };
        queueStatus = new Label { AutoSize = true, Text = "Queue idle", Margin = new Padding(4, 6, 4, 0) };
        queueTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        scanner = new TextBox();
        model = new TextBox();
        secret = new TextBox();
        company = new TextBox();
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        startDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", MinDate = new DateTime(2000, 1, 1), MaxDate = new DateTime(2100, 12, 31) };
        endDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", MinDate = new DateTime(2000, 1, 1), MaxDate = new DateTime(2100, 12, 31) };
        ledgerType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        exportMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 165 };
        allYears = new CheckBox { Text = "Show all fiscal years", AutoSize = true };
        view = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125 };
        grid = new DataGridView { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells, RowHeadersVisible = false, Dock = DockStyle.Fill, BackgroundColor = Color.White };
        hints = new ToolTip();
        totals = new Label { AutoSize = true, ForeColor = Color.White, Padding = new Padding(4) };
        lastActivity = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = navy };
        Text = "BRASATOR | Version 0.12";
        // The window size is capped by the primary screen's working area, falling back to the full
        // size when no screen is reported.
        Width = Math.Min(1350, Screen.PrimaryScreen?.WorkingArea.Width ?? 1350);
        Height = Math.Min(880, Screen.PrimaryScreen?.WorkingArea.Height ?? 880);
        MinimumSize = new Size(940, 500);
        Font = new Font("Segoe UI", 12);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Directory.CreateDirectory(root);
        string sf = Path.Combine(root, "settings.json");
        // A missing file or a JSON null gives default settings; malformed JSON throws here and the
        // window is never shown.
        cfg = File.Exists(sf) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(sf)) ?? new() : new();
        store = new Store(root);
        // Any failure reading the stored key leaves the key empty instead of stopping start-up.
        try { key = Engine.ReadKey(root); } catch { key = ""; }
        scanner.Text = cfg.Scanner; model.Text = cfg.Model; company.Text = cfg.Company;
        startDate.Value = cfg.Start; endDate.Value = cfg.End;
        // Index 1 is the simplified ledger.
        ledgerType.Items.AddRange(["Full accounting ledger", "Simplified receipts ledger"]); ledgerType.SelectedIndex = cfg.SimpleLedger ? 1 : 0;
        allYears.Checked = cfg.AllYears;
        view.Items.AddRange(["All records", "Posted", "REJECTED", "Data exceptions", "Latest scan", "Not exported"]); view.SelectedIndex = 0;
        exportMode.Items.AddRange(["Complete fiscal ledger", "New records only", "Date range", "Selected receipts only", "All fiscal years"]); exportMode.SelectedIndex = 0;
        // Saved numbers are clamped to each NumericUpDown's range because assigning an
        // out-of-range Value throws.
        secret.UseSystemPasswordChar = true; secret.Text = key; workers.Value = Math.Clamp(cfg.Workers, 1, 6);
        ledgerFont.Value = Math.Clamp(cfg.LedgerFont, 8, 20);
        controlFont.Value = Math.Clamp(cfg.ControlFont, 8, 12);
        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(2), Margin = new Padding(0) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // fieldHeight is captured by the local functions below and recomputed by ApplyFontSizes,
        // so this first value is only a start.
        int fieldHeight = 25;
        int statusHeight = 26;
        // The four rows are a banner sized to the font, a top panel whose height FitPanels
        // recomputes, the grid taking all remaining space, and a footer whose height FitLog sets.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(36, Font.Height + 9)));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, statusHeight));
        Controls.Add(shell);

        // Branding and key totals.
        totals.Font = new Font("Segoe UI", 10);
        totals.Margin = new Padding(2,1,0,0); totals.Padding = new(2);
        FlowLayoutPanel banner = new() { Dock = DockStyle.Fill, BackColor = navy, Padding = new(3,1,3,1), Margin=new(0,0,0,1), WrapContents = false };
        banner.Controls.Add(new Label { Text = "BRASATOR", AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), Margin = new(1,0,3,0) });
        banner.Controls.Add(totals);
        shell.Controls.Add(banner,0,0);
        TableLayoutPanel main = new() { Dock = DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=new(0), Padding=new(0) };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(main,0,1);

        // Left column: compact labels and inputs.
        TableLayoutPanel opts = new TableLayoutPanel { Dock = DockStyle.Top, Height = 7*fieldHeight, ColumnCount=4, RowCount=7, Padding=new(0), Margin=new(0,0,2,0), Font=new Font("Segoe UI", 10) };
        opts.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
        opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        opts.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        opts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for(int i=0;i<7;i++) opts.RowStyles.Add(new RowStyle(SizeType.Absolute, fieldHeight));
        main.Controls.Add(opts,0,0);
        AddField("Scan directory", scanner,0,0,2);
        // The dialog starts at the current scan directory only when that folder exists.
        Button scanBrowse = Button("Browse...", blue, () => { using FolderBrowserDialog d=new(); d.SelectedPath = Directory.Exists(scanner.Text)?scanner.Text:""; if(d.ShowDialog()==DialogResult.OK)scanner.Text=d.SelectedPath; });
        scanBrowse.MinimumSize = new Size(0,0); scanBrowse.AutoSize=false; scanBrowse.Dock=DockStyle.Fill; opts.Controls.Add(scanBrowse,3,0);
        AddField("API key", secret,0,1,3); AddField("Company", company,0,2,3);
        AddField("Model", model,0,3,1); AddField("Ledger type", ledgerType,2,3,1);
        ledgerType.DropDownWidth=235;
        AddField("Fiscal start", startDate,0,4,1); AddField("Fiscal end", endDate,2,4,1);
        AddField("Ledger font", ledgerFont,0,5,1);
        AddField("Control font", controlFont,2,5,1);
        ledgerFont.Anchor = controlFont.Anchor = AnchorStyles.Left;
        TableLayoutPanel monitor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount=2, RowCount=1, Margin=new(0), Padding=new(0) };
        monitor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94));
        monitor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        monitor.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        progress.Dock = DockStyle.Fill; progress.Margin = new(1,3,3,3);
        queueStatus.AutoSize=false; queueStatus.Dock=DockStyle.Fill; queueStatus.AutoEllipsis=true; queueStatus.TextAlign=ContentAlignment.MiddleLeft; queueStatus.Margin=new(0);
        monitor.Controls.Add(progress,0,0); monitor.Controls.Add(queueStatus,1,0);
        opts.Controls.Add(monitor,0,6); opts.SetColumnSpan(monitor,4);

        // Right column: wrapped action buttons and filters.
        TableLayoutPanel rightPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount=1, RowCount=2, Margin=new(0), Padding=new(0) };
        rightPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,100));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        main.Controls.Add(rightPanel,1,0);
        FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents=true, AutoScroll=false, Margin = new(0), Padding=new(0) };
        rightPanel.Controls.Add(bar,0,0);
        AddAction("SAVE SETTINGS", blue, SaveSettings);
        // Saving first copies the on-screen key and model into key and cfg, so the test uses what
        // the user typed.
        AddAction("TEST API", green, () => Run(async () => { SaveSettings(); await Engine.Test(key, cfg.Model); Log("API connection successful."); }));
        AddAction("SELECT SCAN", green, () => Run(Scan)); AddAction("EDIT RECEIPT", orange, Edit); AddAction("OPEN RECEIPT", blue, () => OpenSelected(false));
        AddAction("OPEN ORIGINAL", blue, () => OpenSelected(true)); AddAction("MANUAL ENTRY", blue, AddManual); AddAction("EXPORT LEDGER", green, Export); AddAction("OPEN LEDGER", blue, OpenLedger);
        AddAction("BACKUP", navy, () => { store.Backup(); Log("Backup completed."); });
        AddAction("DATA FOLDER", navy, () => OpenPath(root));
        AddAction("DELETE RECEIPT", Color.Firebrick, () => DeleteSelected(false)); AddAction("DELETE SCAN", Color.Firebrick, () => DeleteSelected(true));
        AddAction("RESTORE REJECTED", green, RestoreRejected);
        AddAction("REJECT SELECTED", Color.Firebrick, RejectSelected);
        // Pause and resume join the same wrapping bar but get their Enabled state only from
        // UpdateQueueStatus and the pause handler.
        foreach(Button b in new[]{pauseQueue,resumeQueue}){ b.AutoSizeMode=AutoSizeMode.GrowAndShrink; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=0; b.Margin=new(1,0,1,1); b.Padding=new(1,0,1,0); bar.Controls.Add(b); }
        FlowLayoutPanel filters = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=true, Margin=new(0), Padding=new(0), Font=new Font("Segoe UI",10) };
        rightPanel.Controls.Add(filters,0,1);
        filters.Controls.Add(Group("Data To Export", green, exportMode)); filters.Controls.Add(Group("Display/View", navy, allYears, view)); filters.Controls.Add(Group("GPT workers", green, workers));
        hints.SetToolTip(ledgerFont, "Ledger and log font size in points. Click SAVE SETTINGS to keep the choice.");
        hints.SetToolTip(controlFont, "Main control font size in points. Click SAVE SETTINGS to keep the choice.");
        hints.SetToolTip(queueStatus, queueStatus.Text);
        queueStatus.TextChanged += (_,_) => hints.SetToolTip(queueStatus, queueStatus.Text);
        // This only stops workers from taking new documents; imports already in flight run to the
        // end. The button stays disabled until a later status update sees a running queue with no
        // pause pending.
        pauseQueue.Click += (_,_) => { pauseRequested=true; pauseQueue.Enabled=false; Log("Pause requested: active documents will finish; no new documents will start."); UpdateQueueStatus(); };
        // Resume reruns ProcessQueue on every item not marked done, failed ones included, so it
        // also serves as retry.
        resumeQueue.Click += (_,_) => Run(async () => { SaveSettings(); if(key=="") throw new InvalidOperationException("Enter your API key first."); await ProcessQueue(); });
        queueTimer.Tick += (_,_) => UpdateQueueStatus();
        grid.Margin = new Padding(0,1,0,1);
        shell.Controls.Add(grid,0,2);

        // The lower status/log area contributes no blank space until logs are requested.
        TableLayoutPanel footer = new TableLayoutPanel { Dock=DockStyle.Fill, Margin=new(0), ColumnCount=2, RowCount=3 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute,0));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute,statusHeight));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        Label grip = new Label { Text = "Drag ↕ to resize log", TextAlign=ContentAlignment.MiddleCenter, Dock=DockStyle.Fill, Margin=new(0), BackColor=Color.FromArgb(210,224,234), ForeColor=navy, Cursor=Cursors.SizeNS, Font=new Font("Segoe UI",9,FontStyle.Bold), Visible=false };
        footer.Controls.Add(grip,0,0); footer.SetColumnSpan(grip,2);
        lastActivity.Margin=new Padding(3,0,3,0); footer.Controls.Add(lastActivity,0,1);
        Button showLog = new Button { Text="SHOW LOG", Dock=DockStyle.Fill, Margin=new(2,1,0,1), BackColor=navy, ForeColor=Color.White, FlatStyle=FlatStyle.Flat, Font=new Font("Segoe UI",10,FontStyle.Bold) };
        footer.Controls.Add(showLog,1,1);
        log.Dock=DockStyle.Fill; log.Margin=new(0,2,0,0); log.Visible=false;
        footer.Controls.Add(log,0,2); footer.SetColumnSpan(log,2); shell.Controls.Add(footer,0,3);
        // These locals are captured by the handlers and by FitLog, so they keep their values for
        // the life of the form.
        bool expanded=false, dragging=false;
        int logHeight=150, dragY=0, dragHeight=0;
        // Toggling sets the grip row to 18 px or 0 and lets FitLog resize the footer row. When the
        // log opens, it scrolls to the newest line.
        showLog.Click += (_,_) => { expanded=!expanded; showLog.Text=expanded?"HIDE LOG":"SHOW LOG"; footer.RowStyles[0].Height=expanded?18:0; grip.Visible=log.Visible=expanded; FitLog(); if(expanded){ log.SelectionStart=log.TextLength; log.ScrollToCaret(); } };
        // A drag starts from the log height currently shown, found by removing the status row and
        // grip from the footer height. The grip captures the mouse so moves outside it still
        // arrive.
        grip.MouseDown += (_,e) => { if(e.Button==MouseButtons.Left){ dragging=true; dragY=Cursor.Position.Y; dragHeight=Math.Max(0,(int)shell.RowStyles[3].Height-statusHeight-18); grip.Capture=true; } };
        // Dragging upward makes the log taller. Moving 40 px up from a 150 px log asks for 190 px;
        // the value never drops below 45 px, and FitLog may still cap it.
        grip.MouseMove += (_,_) => { if(dragging){ logHeight=Math.Max(45,dragHeight+dragY-Cursor.Position.Y); FitLog(); } };
        grip.MouseUp += (_,_) => { dragging=false; grip.Capture=false; };
        // Losing mouse capture any other way also ends the drag.
        grip.MouseCaptureChanged += (_,_) => { if(!grip.Capture) dragging=false; };
        bool fitting=false;
        // Any resize can rewrap the buttons and filters, so the top row and the log are refitted.
        shell.SizeChanged += (_,_) => FitPanels();
        Shown += (_,_) => FitPanels();
        ledgerFont.ValueChanged += (_,_) => ApplyFontSizes();
        controlFont.ValueChanged += (_,_) => ApplyFontSizes();
        ApplyFontSizes();
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(236, 244, 249);
        grid.ColumnHeadersDefaultCellStyle.BackColor = navy; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.EnableHeadersVisualStyles=false;
        // Header double-clicks report row -1 and are ignored, as are double-clicks while an
        // operation runs.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && !busy) OpenSelected(false); };
        // Every filter or period change reloads the grid, and RefreshRows also copies the period
        // and ledger choices into cfg.
        view.SelectedIndexChanged += (_,_) => RefreshRows();
        ledgerType.SelectedIndexChanged += (_,_) => RefreshRows();
        allYears.CheckedChanged += (_,_) => RefreshRows();
        startDate.ValueChanged += (_,_) => RefreshRows();
        endDate.ValueChanged += (_,_) => RefreshRows();
        FormClosing += (_,e) => { if(busy) { e.Cancel=true; MessageBox.Show("Processing is underway. Close after the current operation finishes."); } };
        // The store is disposed only after the form has really closed, which the busy check above
        // delays until operations finish.
        FormClosed += (_,_) => { queueTimer.Dispose(); hints.Dispose(); store.Dispose(); };
        // Runs the store's posting migration once at start-up, before the first grid load, and
        // logs how many records it changed.
        int upgraded = store.UpgradeAutomaticPosting(); RefreshRows(); Log($"Version 0.12: GREEN = latest scan; RED = rejected. Export status tracked separately by ledger type. Prior exports are not tracked. Existing records migrated: {upgraded}.");
        UpdateQueueStatus();

        // Places the label in column col and the control in col + 1, optionally spanning more
        // columns. Each input takes the options font and stretches across its cell.
        void AddField(string label, Control c, int col, int row, int span = 1) {
            opts.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0) }, col, row);
            c.Font = opts.Font; c.Anchor = AnchorStyles.Left | AnchorStyles.Right; c.Margin = new Padding(1, 0, 1, 0);
            opts.Controls.Add(c, col + 1, row);
            if (span > 1) opts.SetColumnSpan(c, span);
        }
        void AddAction(string label, Color color, Action action) => bar.Controls.Add(Button(label, color, action));
        // Stacks a coloured heading above a row of inputs. The inputs take the filters font, with
        // check boxes pushed down slightly to line up with combo boxes.
        FlowLayoutPanel Group(string heading, Color color, params Control[] controls) {
            FlowLayoutPanel group = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 5, 0), Padding = new Padding(0) };
            group.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = color, Margin = new Padding(1, 0, 1, 0) });
            FlowLayoutPanel inputs = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
            foreach (Control c in controls) { c.Font = filters.Font; c.Margin = c is CheckBox ? new Padding(1, 3, 3, 0) : new Padding(1, 0, 1, 0); inputs.Controls.Add(c); }
            group.Controls.Add(inputs);
            return group;
        }
        // Keeps at least 100 px for the grid. With a 700 px client, 4 px padding, a 36 px banner
        // and a 180 px top row, room is 700-4-36-180-26-18-100 = 336. A 150 px log then makes the
        // footer 26+18+150 = 194 px, or just 26 px when hidden.
        void FitLog() {
            int room = Math.Max(0, shell.ClientSize.Height - shell.Padding.Vertical - (int)shell.RowStyles[0].Height - (int)shell.RowStyles[1].Height - statusHeight - 18 - 100);
            int shown = Math.Min(logHeight, room);
            shell.RowStyles[3].Height = statusHeight + (expanded ? 18 + shown : 0);
        }
        // The right column takes 53 percent of the width, so wrapping is measured at that width.
        // The top row becomes the taller of the seven field rows or the buttons plus filters. The
        // fitting flag stops layout changes made here from re-entering this method.
        void FitPanels() {
            if (fitting) return;
            fitting = true;
            try {
                // For example, a 1000 px wide shell gives 529 px for the button and filter rows.
                int width = Math.Max(1, (int)(shell.DisplayRectangle.Width * 0.53) - 1);
                int barHeight = FlowHeight(bar, width), filterHeight = FlowHeight(filters, width);
                rightPanel.RowStyles[0].Height = barHeight; rightPanel.RowStyles[1].Height = filterHeight;
                int top = Math.Max(7 * fieldHeight, barHeight + filterHeight);
                if (shell.RowStyles[1].Height != top) shell.RowStyles[1].Height = top;
                FitLog();
            } finally { fitting = false; }
        }
        // Controls take the control font, and the grid and log take the ledger font. Field rows
        // become the larger of the tallest input plus 1 px and the font height plus 4 px. Label
        // columns are measured from their longest captions so nothing is clipped.
        void ApplyFontSizes() {
            Font regular = new Font("Segoe UI", (float)controlFont.Value), bold = new Font("Segoe UI", (float)controlFont.Value, FontStyle.Bold);
            opts.Font = regular; filters.Font = regular; monitor.Font = regular;
            ApplyFonts(opts, regular, bold); ApplyFonts(filters, regular, bold); ApplyFonts(bar, regular, bold);
            queueStatus.Font = regular;
            int inputHeight = Math.Max(scanner.PreferredHeight, Math.Max(startDate.GetPreferredSize(Size.Empty).Height, ledgerType.PreferredHeight));
            fieldHeight = Math.Max(inputHeight + 1, regular.Height + 4);
            opts.Height = 7 * fieldHeight;
            foreach (RowStyle style in opts.RowStyles) style.Height = fieldHeight;
            opts.ColumnStyles[0].Width = TextRenderer.MeasureText("Scan directory", regular).Width + 3;
            opts.ColumnStyles[2].Width = Math.Max(TextRenderer.MeasureText("Control font", regular).Width, TextRenderer.MeasureText("Ledger type", regular).Width) + 3;
            foreach (Button b in bar.Controls.OfType<Button>()) { b.MinimumSize = new Size(0, regular.Height + 6); b.FlatAppearance.BorderSize = 0; }
            exportMode.Width = Math.Max(150, TextRenderer.MeasureText("Complete fiscal ledger", regular).Width + 22);
            view.Width = Math.Max(105, TextRenderer.MeasureText("Data exceptions", regular).Width + 22);
            Font ledger = new Font("Segoe UI", (float)ledgerFont.Value);
            grid.DefaultCellStyle.Font = ledger; grid.ColumnHeadersDefaultCellStyle.Font = ledger; log.Font = ledger;
            grid.RowTemplate.Height = ledger.Height + 5;
            grid.ColumnHeadersHeight = Math.Max(ledger.Height + 5, 20);
            // Rows already in the grid keep their old height, so each one is set to the new
            // template height.
            foreach (DataGridViewRow gridRow in grid.Rows) gridRow.Height = grid.RowTemplate.Height;
            grid.Invalidate(); opts.PerformLayout(); bar.PerformLayout(); filters.PerformLayout();
            FitPanels();
        }
    }

    /// <summary>
    /// Predicts a wrapping FlowLayoutPanel's height at a given width. Controls are placed left to
    /// right with their margins, a control that would overflow starts a new line unless it is the
    /// first on its line, and line heights are summed. For example, three 150 px by 30 px controls
    /// in 400 px make two lines: 30 + 30 + vertical padding + 1.
    /// </summary>
    static int FlowHeight(FlowLayoutPanel panel, int available) {
        int lineWidth = 0, lineHeight = 0, total = 0;
        available = Math.Max(1, available - panel.Padding.Horizontal);
        foreach (Control c in panel.Controls) {
            Size size = c.AutoSize ? c.GetPreferredSize(Size.Empty) : c.Size;
            int w = Math.Max(c.MinimumSize.Width, size.Width) + c.Margin.Horizontal;
            int h = Math.Max(c.MinimumSize.Height, size.Height) + c.Margin.Vertical;
            if (lineWidth > 0 && lineWidth + w > available) { total += lineHeight; lineWidth = 0; lineHeight = 0; }
            lineWidth += w; lineHeight = Math.Max(lineHeight, h);
        }
        return total + lineHeight + panel.Padding.Vertical + 1;
    }
    /// <summary>
    /// Buttons, and labels whose font is already bold, get the bold font; all other controls get
    /// the regular one. The method recurses into nested panels such as the filter groups.
    /// </summary>
    static void ApplyFonts(Control parent, Font regular, Font bold) {
        foreach (Control c in parent.Controls) {
            c.Font = c is Button || (c is Label l && l.Font.Bold) ? bold : regular;
            if (c is Panel) ApplyFonts(c, regular, bold);
        }
    }

    /// <summary>
    /// Every click runs inside a catch that reports through Error, so an action's exception never
    /// reaches the message loop. The button is also registered in actions so Run can disable it.
    /// </summary>
    Button Button(string text, Color c, Action action) { var b=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(0,22),Height=22,Padding=new Padding(1,0,1,0),BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new(1,0,1,1)}; b.FlatAppearance.BorderSize=0; b.Click+=(_,_)=>{try{action();}catch(Exception ex){Error(ex);}}; actions.Add(b); return b; }
    void Error(Exception e){Log("ERROR: "+e.Message);MessageBox.Show(this,e.Message,"BrasaTor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}    
    /// <summary>
    /// Prefixes the local time. The footer label shows only the newest line while the log box keeps
    /// them all.
    /// </summary>
    void Log(string t){string line=DateTime.Now.ToString("HH:mm:ss")+"  "+t; lastActivity.Text=line; log.AppendText(line+Environment.NewLine);}    
    /// <summary>
    /// Copies every input into cfg and key before validating, so a failed model or company check
    /// leaves cfg changed in memory but the settings file untouched. A blank key box empties key
    /// for this session but does not overwrite the stored key.
    /// </summary>
    void SaveSettings(){cfg.LedgerFont=(int)ledgerFont.Value; cfg.ControlFont=(int)controlFont.Value; cfg.Workers=(int)workers.Value; cfg.Scanner=scanner.Text.Trim();cfg.Model=model.Text.Trim();cfg.Company=company.Text.Trim();ApplyPeriod();key=secret.Text.Trim();
        if(cfg.Model==""||cfg.Company=="")throw new InvalidOperationException("Enter a model and company name.");
        File.WriteAllText(Path.Combine(root,"settings.json"),JsonSerializer.Serialize(cfg,new JsonSerializerOptions{WriteIndented=true}));
        if(key!="") Engine.SaveKey(root,key); Log("Settings saved locally.");}    
    /// <summary>
    /// Entry point for long operations; a call made while busy is dropped silently. It disables
    /// every action and input, awaits fn and reports any exception. It then always re-enables them,
    /// reloads the grid and recomputes queue state, so async void never lets an exception escape.
    /// </summary>
    async void Run(Func<Task>fn){if(busy)return;busy=true;foreach(Control x in actions)x.Enabled=false;
        foreach(Control control in new Control[]{scanner,model,secret,company,startDate,endDate,ledgerType,allYears,view,exportMode,workers})control.Enabled=false; resumeQueue.Enabled=false;
        try{await fn();}catch(Exception e){Error(e);}finally{busy=false;foreach(Control x in actions)x.Enabled=true;foreach(Control control in new Control[]{scanner,model,secret,company,startDate,endDate,ledgerType,allYears,view,exportMode,workers})control.Enabled=true;RefreshRows();UpdateQueueStatus();}}
    /// <summary>
    /// Reads the persisted queue on each call, so the bar reflects the store. Maximum is at least 1
    /// so an empty queue still gets a valid range. Ten items with three done, one failed and two
    /// workers show "3/10 complete | 1 failed | 2 active | 00:01:05". Resume is enabled only when
    /// not busy and some item is unfinished.
    /// </summary>
    void UpdateQueueStatus(){List<QueueItem> all=store.Queue();int done=all.Count(j=>j.State=="done"),failed=all.Count(j=>j.State=="failed");progress.Maximum=Math.Max(1,all.Count);progress.Value=done;string time=batchClock.Elapsed.ToString(@"hh\:mm\:ss");queueStatus.Text=all.Count==0?"Queue idle":$"{done}/{all.Count} complete | {failed} failed | {activeWorkers} active | {time}{(pauseRequested&&queueRunning?" | pausing":"")}";pauseQueue.Enabled=queueRunning&&!pauseRequested;resumeQueue.Enabled=!busy&&all.Any(j=>j.State!="done");}
    /// <summary>
    /// Refuses to build a new queue while any earlier item is unfinished, so the user must finish
    /// it with RESUME / RETRY first. After the file dialog and a cost confirmation, the chosen
    /// files become the queue and are processed straight away.
    /// </summary>
    async Task Scan(){SaveSettings();if(key=="")throw new InvalidOperationException("Enter your API key first.");if(store.Queue().Any(j=>j.State!="done")){MessageBox.Show(this,"An unfinished queue exists. Use RESUME / RETRY to finish it first.");return;}
        using OpenFileDialog d=new(){Title="Select scanned receipts",InitialDirectory=Directory.Exists(cfg.Scanner)?cfg.Scanner:Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),Multiselect=true,Filter="Scans (*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff)|*.pdf;*.jpg;*.jpeg;*.png;*.tif;*.tiff"};
        if(d.ShowDialog(this)!=DialogResult.OK)return;
        if(MessageBox.Show(this,$"Send {d.FileNames.Length} selected file(s) to OpenAI using {cfg.Workers} concurrent workers? Originals are copied locally; API charges apply.","Process selected scans",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        store.NewQueue(d.FileNames); await ProcessQueue();}
    /// <summary>
    /// Copies every unfinished item, failed ones included, into an in-memory queue, clears the
    /// pause flag and starts the one-second status timer. The worker count is the saved setting
    /// clamped to 1..6 and never above the pending count, so two documents with six workers start
    /// only two.
    /// </summary>
    async Task ProcessQueue(){var pending=new Queue<QueueItem>(store.Queue().Where(j=>j.State!="done")); if(pending.Count==0){Log("No unfinished documents.");return;} queueRunning=true;pauseRequested=false;batchClock.Restart();queueTimer.Start();int newRecords=0,completedThisRun=0,failedThisRun=0;int n=Math.Clamp(cfg.Workers,1,6);UpdateQueueStatus();Log($"Queue started: {pending.Count} document(s), up to {n} GPT requests at once.");
        // Each worker takes one document at a time until the queue is empty or a pause is
        // requested. Started from the UI thread, the code between awaits runs on that thread, so
        // the shared queue and counters change only between awaits. A failure is stored on the
        // item through FailQueue and counted, and the worker goes on rather than ending the batch.
        async Task worker(){while(!pauseRequested&&pending.Count>0){QueueItem item=pending.Dequeue();Interlocked.Increment(ref activeWorkers);UpdateQueueStatus();try{int added=await Engine.Import(item,store,key,cfg.Model,cfg,Log);newRecords+=added;completedThisRun++;}catch(Exception e){store.FailQueue(item.Id,e.Message);failedThisRun++;Log(Path.GetFileName(item.Path)+": "+e.Message+" — queued for manual retry.");}finally{Interlocked.Decrement(ref activeWorkers);UpdateQueueStatus();}RefreshRows();await Task.Yield();}}
        // The finally clears the running state and stops the clock and timer even if a worker
        // throws outside its own catch.
        try{await Task.WhenAll(Enumerable.Range(0,Math.Min(n,pending.Count)).Select(_=>worker()));}finally{queueRunning=false;queueTimer.Stop();batchClock.Stop();UpdateQueueStatus();}
        // Counts rejected records among the latest batch's ids to report duplicates caught during
        // import.
        var latest=store.LatestBatch();int dup=store.All().Count(r=>latest.Contains(r.Id)&&r.Rejected);Log($"{(pauseRequested?"Paused":"Queue run finished")}: {completedThisRun} files completed, {failedThisRun} failed, {newRecords} new records, {dup} rejected in batch. Use RESUME / RETRY for unfinished files.");
        // The duplicate warning dialog appears only for a run that was not paused.
        if(dup>0&&!pauseRequested)MessageBox.Show(this,$"{dup} possible or exact duplicate receipt(s) moved to REJECTED in this batch. They are excluded from totals.",
            "Duplicate warning",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    /// <summary>
    /// ValidatePeriod runs first, so if it throws none of the cfg fields below change. The ledger
    /// type and all-years choices are stored with the dates.
    /// </summary>
    void ApplyPeriod(){Settings.ValidatePeriod(startDate.Value.Date,endDate.Value.Date);cfg.FiscalStart=startDate.Value.Date;cfg.FiscalEnd=endDate.Value.Date;cfg.Year=cfg.End.Year;cfg.SimpleLedger=ledgerType.SelectedIndex==1;cfg.AllYears=allYears.Checked;}    
    /// <summary>
    /// The period must end on or after its start and less than one year later. An end exactly one
    /// year after the start clears the grid, and ApplyPeriod is never reached. Records with
    /// unparseable dates always stay in scope so they cannot hide. The expense total sums posted,
    /// dated CAD records that are not Income, with a missing amount counting as zero.
    /// </summary>
    void RefreshRows(){if(endDate.Value.Date<startDate.Value.Date||endDate.Value.Date>=startDate.Value.Date.AddYears(1)){totals.Text="Select valid fiscal dates";grid.DataSource=null;return;}ApplyPeriod();var all=store.All();var latest=store.LatestBatch();var marks=store.ExportMarks(ledgerType.SelectedIndex==1);var scope=all.Where(r=>allYears.Checked||cfg.InPeriod(r)||!Settings.TryDate(r.Date,out _)).ToList();var expense=scope.Where(r=>r.Posted&&r.Currency=="CAD"&&Settings.TryDate(r.Date,out _)).ToList();totals.Text=$"{(allYears.Checked?"ALL YEARS":"FY"+cfg.End.Year)} | CAD expenses {expense.Where(r=>r.Type!="Income").Sum(r=>r.Paid??0):N2} | REJECTED {scope.Count(r=>r.Rejected)} | exceptions {scope.Count(r=>r.Status=="Exception"||r.Status=="Review")}";
        // View indexes map to all, posted, rejected, exceptions or review, latest batch, and not
        // exported for the current ledger type. In simplified mode, not exported also drops
        // non-rejected income to match what Export includes. The newest batch sorts first. The Id
        // column must stay because SelectedMany reads it.
        grid.DataSource=scope.Where(r=>view.SelectedIndex switch{1=>r.Posted,2=>r.Rejected,3=>r.Status=="Exception"||r.Status=="Review",4=>latest.Contains(r.Id),5=>!marks.ContainsKey(r.Id)&&(!cfg.SimpleLedger||r.Type!="Income"||r.Rejected),_=>true}).OrderByDescending(r=>latest.Contains(r.Id)).ThenByDescending(r=>r.Date).Select(r=>new{NEW=latest.Contains(r.Id)?"NEW":"",r.Date,r.Supplier,EXPORTED=marks.TryGetValue(r.Id,out var by)?DateTimeOffset.Parse(by).LocalDateTime.ToString("yyyy-MM-dd HH:mm"):"Not exported",REJECTED=r.Rejected?"YES":"",r.Category,r.Currency,Amount=r.Paid,r.Gst,r.Pst,r.Hst,r.Status,FiscalEnd=cfg.PeriodLabel(r),r.Type,ITCpercent=r.PostedItcPercent,r.Id,r.Notes}).ToList();
        // These wide text columns get fixed widths so automatic sizing does not stretch the grid.
        if(grid.Columns.Contains("Supplier")){grid.Columns["Supplier"].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;grid.Columns["Supplier"].Width=210;} if(grid.Columns.Contains("Notes")){grid.Columns["Notes"].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;grid.Columns["Notes"].Width=300;}
        if(grid.Columns.Contains("Id")){grid.Columns["Id"].AutoSizeMode=DataGridViewAutoSizeColumnMode.None;grid.Columns["Id"].Width=125;}
        // Rejected rows turn red and latest-batch rows green, with rejected taking precedence.
        // Selection is cleared so no row is picked by default.
        if(grid.Columns.Contains("REJECTED")){grid.Columns["REJECTED"].DefaultCellStyle.ForeColor=Color.Firebrick;foreach(DataGridViewRow row in grid.Rows){if(Convert.ToString(row.Cells["REJECTED"].Value)=="YES"){row.DefaultCellStyle.BackColor=Color.MistyRose;row.DefaultCellStyle.ForeColor=Color.Maroon;}else if(Convert.ToString(row.Cells["NEW"].Value)=="NEW"){row.DefaultCellStyle.BackColor=Color.FromArgb(202,242,207);row.DefaultCellStyle.ForeColor=Color.FromArgb(0,65,24);}}grid.ClearSelection();}}
    /// <summary>
    /// Acts only on the rejected rows in the selection, after a confirmation that defaults to No.
    /// It backs up the store and then re-posts each row. The note it adds is the text Edit looks
    /// for to skip its duplicate check later.
    /// </summary>
    void RestoreRejected(){var selected=SelectedMany();if(selected.Count==0){MessageBox.Show("Select rejected receipts first (Ctrl-click for multiple).");return;}var targets=selected.Where(r=>r.Rejected).ToList();if(targets.Count==0){MessageBox.Show("None of the selected receipts is rejected. No changes made.");return;}if(MessageBox.Show(this,$"Restore {targets.Count} rejected receipt(s)? If they really are duplicates, restoring them will double-count the amounts. Only restore distinct transactions.","Restore rejected",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;store.Backup();
        foreach(var r in targets){r.Status="Automatic";r.AutoPost();r.AddNote("Manually restored from REJECTED; duplicate warning overridden.");}store.SaveBatch(targets,"Restored rejected receipt");Log($"Restored {targets.Count} record(s); incomplete records remain data exceptions.");RefreshRows();}    
    /// <summary>
    /// Acts only on rows not already rejected. After a backup, each loses ITC approval and is saved
    /// in one batch.
    /// </summary>
    void RejectSelected(){var selected=SelectedMany();if(selected.Count==0){MessageBox.Show("Select receipts to reject first (Ctrl-click for multiple).");return;}var targets=selected.Where(r=>!r.Rejected).ToList();if(targets.Count==0){MessageBox.Show("The selected receipts are already rejected. No changes made.");return;}if(MessageBox.Show(this,$"Move {targets.Count} selected receipt(s) to REJECTED? They will be excluded from totals and can be restored later.","Reject receipts",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;store.Backup();
        foreach(var r in targets){r.Status="Rejected";r.ItcApproved=false;r.AddNote("Manually moved to REJECTED.");}store.SaveBatch(targets,"Rejected selected receipt");Log($"Moved {targets.Count} record(s) to REJECTED.");RefreshRows();}    
    /// <summary>
    /// In whole-scan mode, manual entries with no original file are counted but never deleted.
    /// </summary>
    void DeleteSelected(bool whole){var selected=SelectedMany();if(selected.Count==0){MessageBox.Show(this,"Select one or more receipt rows first (Ctrl-click or Shift-click).");return;}
        var selectedScans=selected.Where(r=>r.Original!="").Select(r=>r.Original).Distinct().ToList();
        int selectedManual=selected.Count(r=>r.Original=="");
        if(whole&&selectedScans.Count==0){MessageBox.Show(this,"No imported scans selected. Use DELETE RECEIPT for manual entries.");return;}
        // Store decides the rows. For whole scans these can include unselected rows from the same
        // originals in any fiscal year.
        var rows=store.DeletionTargets(selected,whole);
        if(rows.Count==0){MessageBox.Show(this,"No matching records to delete.");return;}
        var selectedIds=selected.Select(r=>r.Id).ToHashSet();
        // Rows the user did not highlight, reported in the confirmation so a wider deletion is
        // visible.
        int additional=rows.Count(r=>!selectedIds.Contains(r.Id));
        string msg=whole
            ? $"Delete {selectedScans.Count} entire imported scan(s), containing {rows.Count} ledger record(s) across all fiscal years?"
              +$"\n\nIncludes {additional} additional unselected record(s) from the same scans. {selectedManual} selected manual entry/entries will be left unchanged."
            : $"Delete {rows.Count} selected receipt(s) from the ledger?";
        msg += "\n\nOne backup is created before deleting. Original scanner files and archived PDFs are retained. Existing spreadsheets are unchanged; re-export affected periods if needed.";
        if(MessageBox.Show(this,msg,"Confirm batch deletion",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        int removed=store.DeleteBatch(rows);
        Log($"Deleted {removed} ledger record(s) in one batch. Backup and original evidence retained. Re-import is allowed after all rows of a scan are deleted.");
        RefreshRows();
    }
    /// <summary>
    /// Maps highlighted grid rows back to store records through the Id column. Records are re-read
    /// from the store, so ids no longer stored drop out.
    /// </summary>
    List<Receipt> SelectedMany(){ var ids=grid.SelectedRows.Cast<DataGridViewRow>().Select(x=>x.Cells["Id"].Value as string).Where(x=>x!=null).ToHashSet(); return store.All().Where(r=>ids.Contains(r.Id)).ToList(); }
    /// <summary>
    /// Returns null for both no selection and multiple selection, which the callers treat as one
    /// error.
    /// </summary>
    Receipt? Selected(){var all=SelectedMany();return all.Count==1?all[0]:null;}
    /// <summary>
    /// OPEN RECEIPT prefers the evidence file and falls back to the original; OPEN ORIGINAL uses
    /// only the original. Paths are relative to the data folder.
    /// </summary>
    void OpenSelected(bool original){var r=Selected();if(r==null){MessageBox.Show("Select exactly one receipt to open.");return;}var rel=original?r.Original:r.Evidence;if(rel==""&&!original)rel=r.Original;if(rel==""){MessageBox.Show("No document attached to this entry.");return;}var p=Path.Combine(root,rel);OpenPath(p);} 
    /// <summary>
    /// Missing targets throw IOException, which the Button wrapper reports to the user.
    /// </summary>
    static void OpenPath(string p){if(!File.Exists(p)&&!Directory.Exists(p))throw new IOException("File or folder not found: "+p);Process.Start(new ProcessStartInfo(p){UseShellExecute=true});}    
    /// <summary>
    /// After an edit, a posted record is checked for duplicates unless it was manually restored
    /// from REJECTED. A match moves it to REJECTED before saving.
    /// </summary>
    void Edit(){var r=Selected();if(r==null){MessageBox.Show("Select exactly one receipt to edit.");return;}using var dlg=new ReceiptEditor(r,root);if(dlg.ShowDialog(this)==DialogResult.OK){if(r.Posted&&!r.Notes.Contains("Manually restored from REJECTED")){var dup=Engine.FindDuplicate(r,store.All());if(dup!=null){r.Status="Rejected";r.ItcApproved=false;r.AddNote("POSSIBLE DUPLICATE — matches "+dup.Id);MessageBox.Show("Possible duplicate moved to REJECTED.");} }store.Save(r);RefreshRows();}}    
    /// <summary>
    /// New manual entries get an "M-" id with twelve hex digits, today's date, CAD and Review
    /// status, and go through the same duplicate check as edits.
    /// </summary>
    void AddManual(){var r=new Receipt{Id="M-"+Guid.NewGuid().ToString("N")[..12],Date=DateTime.Today.ToString("yyyy-MM-dd"),Currency="CAD",Status="Review"};using var dlg=new ReceiptEditor(r,root);if(dlg.ShowDialog(this)==DialogResult.OK){if(r.Posted){var dup=Engine.FindDuplicate(r,store.All());if(dup!=null){r.Status="Rejected";r.ItcApproved=false;r.AddNote("POSSIBLE DUPLICATE — matches "+dup.Id);MessageBox.Show("Possible duplicate moved to REJECTED.");}}store.Save(r);RefreshRows();}}
    /// <summary>
    /// Opens the newest export for the current ledger type, chosen by creation time and then last
    /// write time.
    /// </summary>
    void OpenLedger(){string folder=Path.Combine(root,"Exports");string pattern=Exporter.FilePrefix(ledgerType.SelectedIndex==1)+"*.xlsx";var latest=Directory.Exists(folder)?new DirectoryInfo(folder).EnumerateFiles(pattern).OrderByDescending(f=>f.CreationTimeUtc).ThenByDescending(f=>f.LastWriteTimeUtc).FirstOrDefault():null;if(latest==null){MessageBox.Show(this,"No saved spreadsheet for the selected ledger type. Export a ledger first or select the other ledger type.","Open ledger");return;}OpenPath(latest.FullName);Log("Opened existing ledger: "+latest.Name);}
    /// <summary>
    /// Modes 3 and 4 ignore the fiscal period, while the others keep in-period or undated records.
    /// The simplified ledger drops non-rejected income. Mode 1 keeps only records with no export
    /// mark for this ledger type.
    /// </summary>
    void Export(){ApplyPeriod();cfg.Company = company.Text.Trim();bool simple=cfg.SimpleLedger;int mode=exportMode.SelectedIndex;var marks=store.ExportMarks(simple);bool acrossPeriods = mode==3 || mode==4;var rows=(mode==3?SelectedMany():store.All()).Where(r=>acrossPeriods || cfg.InPeriod(r) || !Settings.TryDate(r.Date,out _)).Where(r=>!simple||r.Type!="Income"||r.Rejected).ToList();string label="COMPLETE FISCAL LEDGER"; if(mode==1){rows=rows.Where(r=>!marks.ContainsKey(r.Id)).ToList();label="NEW RECORDS ONLY — not a complete ledger";}
        // Date range mode filters on parsed dates inclusive at both ends, so undated records are
        // dropped.
        if(mode==2){using ExportRange range=new(cfg.Start,cfg.End);if(range.ShowDialog(this)!=DialogResult.OK)return;var f=range.From;var t=range.To;rows=rows.Where(r=>Settings.TryDate(r.Date,out var d)&&d>=f&&d<=t).ToList();label=$"DATE RANGE {f:yyyy-MM-dd} to {t:yyyy-MM-dd} — not a complete ledger";}if(mode==3)label="SELECTED RECEIPTS ONLY — partial ledger, any fiscal year";if(mode==4)label="ALL FISCAL YEARS — complete multi-year snapshot";
        // Only the complete fiscal ledger may be exported with no rows.
        if(rows.Count==0&&mode!=0){MessageBox.Show(this,"No matching records to export.");return;}
        string msg=$"{label}\n{(simple?"Simplified receipts":"Full accounting")} | {rows.Count} records\n\nA new dated Excel file will be created. Previously exported workbooks are not overwritten.\n\nComplete fiscal and new-only modes use the configured fiscal dates, not the all-years display. Selected receipts only uses highlighted rows across all dates. All fiscal years includes every fiscal period. Exceptions and rejected records are reported separately. Prior v0.4 exports cannot be detected; begin with one complete export. For corrections, deletions or restored receipts, use a fresh complete export instead of adding snapshots together.";
        if(MessageBox.Show(this,msg,"Confirm export",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;
        // After writing, the exported ids are marked for this ledger type with the file path,
        // which later feeds the "Not exported" view and the new-only mode.
        var path=Exporter.Write(store,cfg,simple,rows,label,acrossPeriods);store.MarkExported(rows.Select(r=>r.Id),simple,path);RefreshRows();Log($"Exported {rows.Count} records to {path}");OpenPath(path);} }
