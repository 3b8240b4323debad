/*
 * Keeps a list of PDF files and either merges them into one file or splits each one, with choices
 * for merge order, split method and save location. Files from drag-and-drop, the open dialog or
 * the start-up list all go through AddFiles, which checks paths on a worker thread, makes one Job
 * per new file and starts a throttled page count. Count results collect in a dirty set that a 200
 * ms timer flushes into the list in one pass. StartWork copies the controls into Settings, checks
 * preconditions and runs PdfOps.Merge or PdfOps.Split on a worker thread with a cancellation
 * token, reporting through Progress callbacks. The running flag, changed only by SetRunning,
 * blocks adding, removing and most controls during a run, and the loading flag mutes change
 * handlers while settings are pushed into controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfMnS
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared settings object: the constructor and LoadSettingsToUi read it, UiToSettings and
        /// the order radios write it, and Save persists it.
        /// </summary>
        private readonly Settings settings;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Every file currently listed, in insertion order; the order shown on screen always comes
        /// from Ordered, never from this list.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Grows by one per accepted file and becomes that Job's AddIndex, so added order survives
        /// re-sorting; it is not reset when the list is cleared.
        /// </summary>
        private int addCounter;
        /// <summary>
        /// Cancels the current merge or split; a new source is made at each start, and pressing the
        /// start button while running cancels it.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Lets at most four page counts run at the same time; the rest wait on the gate.
        /// </summary>
        private readonly SemaphoreSlim countGate = new SemaphoreSlim(4);
        /// <summary>
        /// Token source for page counts; CancelCounting cancels it and installs a fresh one, so
        /// files added afterwards count normally.
        /// </summary>
        private CancellationTokenSource countCts = new CancellationTokenSource();
        /// <summary>
        /// Start-up files kept until OnShown hands them to AddFiles and clears this.
        /// </summary>
        private List<string> initialFiles;

        /// <summary>
        /// countTotal and countDone describe the current batch of page counts for the status line
        /// and both return to zero once the batch finishes; checking counts AddFiles calls still
        /// checking paths off the UI thread.
        /// </summary>
        private int countTotal, countDone, checking;
        /// <summary>
        /// Jobs whose page count finished since the last flush; a set, so a job queued twice is
        /// redrawn once.
        /// </summary>
        private readonly HashSet<Job> dirty = new HashSet<Job>();
        /// <summary>
        /// Started after each finished count; its tick runs FlushDirty, which stops it, so
        /// completions arriving within one interval share a single list redraw.
        /// </summary>
        private readonly System.Windows.Forms.Timer uiTimer = new System.Windows.Forms.Timer { Interval = 200 };

        private ListView list;
        private Label dropHint;
        private Label menuState;
        private Label progFile;
        private Label progAll;
        private Label example;
        private Label pvName;
        private PictureBox pvBox;
        /// <summary>
        /// Bumped by every ShowPreview call; a render finishing late shows its image only if its
        /// number is still the latest, so an old selection cannot replace a newer one.
        /// </summary>
        private int previewSeq;
        private ToolStripStatusLabel cancelLink;
        private ProgressBar progBar;
        private TableLayoutPanel progRow;
        private Button btnAdd, btnClear, btnHelp, btnBrowse;
        private RoundButton btnReport, btnGo;
        private RadioButton rbMerge, rbSplit;
        private RadioButton[] rbOrder, rbHow, rbOut, rbSave;
        private TextBox txtRange, txtDir;
        private RoundButton btnStart;
        private RoundButton btnRcMerge, btnRcSplit;
        private Button btnStartUn, btnRcMergeUn, btnRcSplitUn;
        private CheckBox chkOpen;
        private GroupBox gMode, gOrder, gSplit, gSave;
        private Label outLabel;
        private ToolStripStatusLabel status;

        /// <summary>
        /// Mode the controls currently show; SwitchMode changes it only after storing the save
        /// location of the mode being left.
        /// </summary>
        private WorkMode mode;
        /// <summary>
        /// running lasts from SetRunning(true) to SetRunning(false); loading is true while controls
        /// are filled from settings so their change handlers return early.
        /// </summary>
        private bool running, loading;

        /// <summary>
        /// Builds the controls, restores the saved window placement and picks the start mode, and
        /// defers the start-up files to OnShown, when the window exists and can show progress.
        /// </summary>
        public MainForm(Settings s, IEnumerable<string> initial)
        {
            settings = s;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Paperlane PDF Merge & Split " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(820, 760);
            MinimumSize = new Size(720, 640);
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            ResumeLayout(false);
            PerformLayout();
            // A zero saved width or height means no placement was saved, so the centred default is
            // kept.
            if (s.WinW > 0 && s.WinH > 0)
            {
                Rectangle r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                // The saved rectangle is used only if it overlaps some screen's working area, so a
                // window last seen on a disconnected monitor opens centred instead.
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                // Maximized state is applied even when the saved rectangle was rejected; the
                // window then maximizes on the default screen.
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }
            // Column widths are fixed pixel values, so they are scaled by the DPI factor; at k =
            // 1.5 the 260 px name column becomes 390 px.
            float k = Ui.DpiScale(this);
            if (k != 1f)
                foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * k);
            if (!Shot.On) FitToScreen();
            Shot.Attach(this, new Size(820, 760));
            LoadSettingsToUi();
            // Copied so later changes to the caller's sequence do not affect what OnShown adds.
            initialFiles = initial != null ? new List<string>(initial) : null;
            RefreshMenuState();
            RefreshStartState();
        }

        /// <summary>
        /// Creates every control and wires its events; the root table's first row holds the list
        /// and preview and takes all spare height, while the seven rows below it size to their
        /// content.
        /// </summary>
        private void Build()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(12, 12, 12, 6)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Root is added before the status strip and brought to the front at the end of Build;
            // the front-most docked control is laid out last, so the filled root takes only the
            // space the bottom strip leaves.
            Controls.Add(root);

            StatusStrip ss = new StatusStrip { SizingGrip = true };
            if (Shot.On) ss.Font = Ui.Small;
            status = new ToolStripStatusLabel("PDF 0개") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            ss.Items.Add(status);
            cancelLink = new ToolStripStatusLabel("넣기 취소")
            {
                IsLink = true,
                Visible = false,
                LinkColor = AppInfo.AccentDark,
                ActiveLinkColor = AppInfo.Accent
            };
            // Shown only while page counts are pending and no run is active; see UpdateStatus.
            cancelLink.Click += delegate { CancelCounting(); };
            ss.Items.Add(cancelLink);
            Controls.Add(ss);
            // The timer is wired here once; CountPagesLater only starts it.
            uiTimer.Tick += delegate { FlushDirty(); };

            TableLayoutPanel jobRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = new Padding(0, 0, 0, 8)
            };
            jobRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The preview column keeps a fixed 222 px width, and the file list takes the rest.
            jobRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 222));
            jobRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Panel listWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 10, 0)
            };
            list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = true,
                BorderStyle = BorderStyle.None,
                AllowDrop = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            list.Columns.Add("#", 36, HorizontalAlignment.Center);
            list.Columns.Add("파일 이름", 260);
            list.Columns.Add("쪽수", 56, HorizontalAlignment.Center);
            list.Columns.Add("상태", 140);
            // Last column holds the remove mark that List_MouseClick reacts to; it is blanked
            // while a job runs.
            list.Columns.Add("", 30, HorizontalAlignment.Center);
            list.MouseClick += List_MouseClick;
            list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Delete) RemoveSelected();
            };
            // Keeps the file-name column filling the width left by the fixed columns.
            list.Resize += delegate { FitColumns(); };
            list.SelectedIndexChanged += delegate { ShowPreview(); };

            // Docked under the list inside the same bordered panel; clicking it opens the same
            // dialog as the add button.
            dropHint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "PDF 파일을 여기에 끌어다 놓으세요 (여러 개 가능)",
                ForeColor = AppInfo.Dim,
                BackColor = Color.FromArgb(252, 252, 252),
                AllowDrop = true
            };
            // Only the top edge is dashed, separating the hint from the list above it.
            dropHint.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen dash = new Pen(Color.FromArgb(205, 205, 205)) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawLine(dash, 0, 0, dropHint.Width, 0);
            };
            dropHint.Click += delegate { AddByDialog(); };
            listWrap.Controls.Add(list);
            listWrap.Controls.Add(dropHint);

            TableLayoutPanel pvPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                BackColor = Color.White,
                Margin = new Padding(0),
                Padding = new Padding(8, 6, 8, 6),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };
            // The table has no border style of its own here, so a one-pixel frame is drawn inside
            // its edges.
            pvPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.DrawRectangle(Pens.DarkGray, 0, 0, pvPanel.Width - 1, pvPanel.Height - 1);
            };
            pvPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            pvPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            pvPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label pvTitle = new Label
            {
                Text = "미리 보기 (첫 쪽)",
                AutoSize = true,
                ForeColor = Color.FromArgb(85, 85, 85),
                Margin = new Padding(0, 0, 0, 4)
            };
            pvBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Margin = new Padding(0)
            };
            pvBox.Paint += PvBox_Paint;
            pvName = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Height = 36,
                TextAlign = ContentAlignment.TopCenter,
                Font = Ui.Small,
                UseMnemonic = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            pvPanel.Controls.Add(pvTitle, 0, 0);
            pvPanel.Controls.Add(pvBox, 0, 1);
            pvPanel.Controls.Add(pvName, 0, 2);

            jobRow.Controls.Add(listWrap, 0, 0);
            jobRow.Controls.Add(pvPanel, 1, 0);

            // Drops are accepted on the form and on the child controls that cover it; each needs
            // AllowDrop, which list and dropHint set in their initializers and pvBox sets just
            // below.
            foreach (Control c in new Control[] { this, list, dropHint, pvBox })
            {
                c.DragEnter += OnDragEnter;
                c.DragDrop += OnDragDrop;
            }
            pvBox.AllowDrop = true;

            TableLayoutPanel fileRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 8,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            // Column 4 takes the spare width and pushes the right-click buttons in column 5 to the
            // right edge.
            for (int i = 0; i < 8; i++)
                fileRow.ColumnStyles.Add(i == 4
                    ? new ColumnStyle(SizeType.Percent, 100)
                    : new ColumnStyle(SizeType.AutoSize));

            btnAdd = Btn("파일 추가", 96);
            btnAdd.Click += delegate { AddByDialog(); };
            btnClear = Btn("목록 지우기", 96);
            btnClear.Click += delegate { ClearList(); };
            btnHelp = Btn("사용법", 72);
            // Opens the help page in the browser.
            btnHelp.Click += delegate { Ui.OpenUrl("https://paperlane.example/apps/pdfmns/#howto"); };
            tip.SetToolTip(btnHelp, "홈페이지의 사용 안내를 엽니다");
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Click += delegate { OpenReport(); };
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
            fileRow.Controls.Add(btnAdd, 0, 0);
            fileRow.Controls.Add(btnClear, 1, 0);
            fileRow.Controls.Add(btnHelp, 2, 0);
            fileRow.Controls.Add(btnReport, 3, 0);

            Label menuLabel = new Label { Text = "우클릭", AutoSize = true, Margin = new Padding(0, 6, 8, 0) };
            // Register and remove buttons for the Explorer right-click entries of each mode;
            // SetMenu does the work and RefreshMenuState keeps their looks and enabled states
            // current.
            btnRcMerge = RBtn("합치기 등록", 84);
            btnRcMerge.Click += delegate { SetMenu(WorkMode.Merge, true); };
            btnRcMergeUn = Btn("해제", 50);
            btnRcMergeUn.Click += delegate { SetMenu(WorkMode.Merge, false); };
            btnRcSplit = RBtn("나누기 등록", 84);
            btnRcSplit.Click += delegate { SetMenu(WorkMode.Split, true); };
            btnRcSplitUn = Btn("해제", 50);
            btnRcSplitUn.Click += delegate { SetMenu(WorkMode.Split, false); };
            btnRcMergeUn.Margin = new Padding(0, 0, 10, 0);
            btnRcSplitUn.Margin = new Padding(0);
            // RightRow lines these up against the right edge of column 5 in the order given.
            FlowLayoutPanel rcRow = RightRow(menuLabel, btnRcMerge, btnRcMergeUn, btnRcSplit, btnRcSplitUn);
            fileRow.Controls.Add(rcRow, 5, 0);

            menuState = new Label { AutoSize = true, Margin = new Padding(3, 12, 6, 3), ForeColor = AppInfo.Dim, Visible = false };
            Label startLabel = new Label { Text = "시작 메뉴", AutoSize = true, Margin = new Padding(0, 12, 8, 0) };
            btnStart = RBtn("등록", 50);
            btnStart.Click += delegate { DoStartMenu(true); };
            btnStartUn = Btn("해제", 50);
            btnStartUn.Click += delegate { DoStartMenu(false); };
            btnStart.Margin = new Padding(0, 6, 6, 0);
            btnStartUn.Margin = new Padding(0, 6, 0, 0);
            // Visible only when Packaged.IsStore is true, where it replaces the start menu
            // buttons.
            Button btnRestart = Btn("탐색기 다시 시작", 120);
            btnRestart.Visible = false;
            btnRestart.Margin = new Padding(0, 6, 0, 0);
            btnRestart.Click += delegate
            {
                if (Ask("탐색기를 다시 시작할까요?\n작업 표시줄이 잠깐 사라졌다가 돌아옵니다. 열려 있던 폴더 창은 닫혔다가 같은 자리에 다시 열립니다."))
                    Ui.RestartExplorer(this);
            };
            tip.SetToolTip(btnRestart, "우클릭 메뉴가 안 보이거나 켜기·끄기가 바로 안 바뀔 때 누릅니다");
            // Second row of fileRow, spanning all eight columns and aligned right.
            FlowLayoutPanel stRow = RightRow(menuState, startLabel, btnStart, btnStartUn, btnRestart);
            fileRow.Controls.Add(stRow, 0, 1);
            fileRow.SetColumnSpan(stRow, 8);

            // In a packaged install the right-click buttons turn the entries on and off, the start
            // menu buttons are hidden, and an Explorer restart is offered instead.
            if (Packaged.IsStore)
            {
                btnRcMerge.Text = "합치기 켜기";
                btnRcMergeUn.Text = "끄기";
                btnRcSplit.Text = "나누기 켜기";
                btnRcSplitUn.Text = "끄기";
                startLabel.Text = "메뉴가 안 보이면";
                btnStart.Visible = btnStartUn.Visible = false;
                btnRestart.Visible = true;
            }

            // Hidden until SetRunning(true) shows it and hidden again when the run ends.
            progRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoSize = true,
                Visible = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            progFile = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };
            progAll = new Label
            {
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 0, 0, 4)
            };
            progBar = new ProgressBar { Dock = DockStyle.Fill, Height = 16 };
            progRow.Controls.Add(progFile, 0, 0);
            progRow.Controls.Add(progAll, 1, 0);
            progRow.Controls.Add(progBar, 0, 1);
            progRow.SetColumnSpan(progBar, 2);

            gMode = new GroupBox
            {
                Text = "작업",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 8),
                Margin = new Padding(0, 0, 0, 8)
            };
            TableLayoutPanel modeRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                AutoSize = true,
                Height = 40
            };
            modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            rbMerge = ModeButton("합치기 (여러 PDF → 1개)");
            rbMerge.Margin = new Padding(0, 4, 6, 0);
            rbSplit = ModeButton("나누기 (PDF 1개 → 여러 개)");
            rbSplit.Margin = new Padding(6, 4, 0, 0);
            modeRow.Controls.Add(rbMerge, 0, 0);
            modeRow.Controls.Add(rbSplit, 1, 0);
            gMode.Controls.Add(modeRow);
            // CheckedChanged fires for the button being unchecked too; SwitchMode runs only for
            // the newly checked one, while both calls restyle the pair.
            rbMerge.CheckedChanged += delegate { if (rbMerge.Checked) SwitchMode(WorkMode.Merge); StyleMode(); };
            rbSplit.CheckedChanged += delegate { if (rbSplit.Checked) SwitchMode(WorkMode.Split); StyleMode(); };

            gOrder = Group("합치는 순서");
            rbOrder = Radios(gOrder, "추가한 순서", "파일 이름 순서");
            Flow(gOrder).Controls.Add(Hint("목록 번호 순서대로 합칩니다"));
            // Changing the merge order updates settings right away and re-sorts the list, which
            // renumbers the rows.
            foreach (RadioButton r in rbOrder)
                r.CheckedChanged += delegate(object s, EventArgs e)
                {
                    if (((RadioButton)s).Checked && !loading)
                    {
                        settings.Order = rbOrder[1].Checked ? MergeOrder.Name : MergeOrder.Added;
                        RefreshList();
                        UpdateExample();
                    }
                };

            gSplit = Group("나누는 방법");
            // Each choice's position is its SplitHow value, both when loading and when reading
            // back, so these texts must stay in enum order.
            rbHow = Radios(gSplit, "쪽마다", "홀수 쪽", "짝수 쪽", "범위");
            txtRange = new TextBox { Width = 130, Margin = new Padding(0, 3, 10, 3) };
            tip.SetToolTip(txtRange, "예: 1-3, 4-6");
            FlowLayoutPanel howRow = Flow(gSplit);
            howRow.Controls.Add(txtRange);
            Label howHint = Hint("예: 1-3, 4-6 (없는 쪽은 건너뜀)");
            howRow.Controls.Add(howHint);
            howRow.SetFlowBreak(howHint, true);
            outLabel = new Label
            {
                Text = "홀수·짝수·범위 결과",
                AutoSize = true,
                Margin = new Padding(0, 6, 14, 3),
                ForeColor = Color.FromArgb(85, 85, 85)
            };
            howRow.Controls.Add(outLabel);
            rbOut = Radios(gSplit, "한 파일로 모으기", "범위마다 저장", "한 쪽씩 저장");
            // Split-way and output choices reset which controls are enabled and the example line;
            // skipped while loading because LoadSettingsToUi applies these at the end.
            foreach (RadioButton r in rbHow.Concat(rbOut))
                r.CheckedChanged += delegate { if (!loading) { UpdateSplitEnables(); UpdateExample(); } };
            txtRange.TextChanged += delegate { UpdateExample(); };

            gSave = Group("저장 위치");
            // Position is the SaveMode value; rbSave[2] is the choice that enables the folder box
            // here and in SetRunning, while LoadSave enables it for SaveMode.Fixed, so the two
            // agree only while that value is 2.
            rbSave = Radios(gSave, "원본과 같은 위치", "원본 아래 PDF 이름 폴더", "지정 폴더");
            FlowLayoutPanel saveRow = Flow(gSave);
            // Parent of the third choice is the radio row made by Radios; breaking after it puts
            // the folder box and browse button on their own line.
            saveRow.SetFlowBreak(rbSave[2].Parent, true);
            txtDir = new TextBox { Width = 430, Margin = new Padding(0, 3, 8, 3) };
            btnBrowse = Btn("찾아보기", 88);
            btnBrowse.Click += delegate { BrowseDir(); };
            saveRow.Controls.Add(txtDir);
            saveRow.Controls.Add(btnBrowse);
            // Folder box and browse button work only for the third choice and never during a run.
            rbSave[2].CheckedChanged += delegate { txtDir.Enabled = btnBrowse.Enabled = rbSave[2].Checked && !running; };
            foreach (RadioButton r in rbSave)
                r.CheckedChanged += delegate { UpdateExample(); };
            txtDir.TextChanged += delegate { UpdateExample(); };

            TableLayoutPanel startRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            startRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            startRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            startRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            PictureBox logo = Ui.LogoBox(tip, 50);
            FlowLayoutPanel startRight = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0)
            };
            chkOpen = new CheckBox { Text = "끝나면 폴더 열기", AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
            example = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(85, 85, 85),
                Font = Ui.Small,
                Margin = new Padding(2, 0, 0, 0),
                UseMnemonic = false,
                MaximumSize = new Size(470, 0)
            };
            startRight.Controls.Add(chkOpen);
            startRight.Controls.Add(example);
            btnGo = Ui.AccentButton("합치기");
            // One button both starts and stops: while running it only requests cancellation, and
            // the run itself restores the button when it ends.
            btnGo.Click += delegate
            {
                if (running) { cts?.Cancel(); return; }
                StartWork();
            };
            startRow.Controls.Add(logo, 0, 0);
            startRow.Controls.Add(startRight, 1, 0);
            startRow.Controls.Add(btnGo, 2, 0);

            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Rows 1 to 7 of the root table, in this order, each sized to its content.
            Control[] lower = { fileRow, progRow, gMode, gOrder, gSplit, gSave, startRow };
            foreach (Control _ in lower) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(jobRow, 0, 0);
            for (int i = 0; i < lower.Length; i++) root.Controls.Add(lower[i], 0, i + 1);
            root.BringToFront();
        }

        /// <summary>
        /// Radio drawn as a large flat toggle; the checked background comes from the flat
        /// appearance, and StyleMode sets text and border colours.
        /// </summary>
        private RadioButton ModeButton(string text)
        {
            return new RadioButton
            {
                Text = text,
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Height = 36,
                Font = Ui.BigBold,
                UseMnemonic = false,
                UseVisualStyleBackColor = false,
                BackColor = Color.White,
                FlatAppearance =
                {
                    CheckedBackColor = AppInfo.AccentLight,
                    MouseOverBackColor = Color.FromArgb(253, 243, 236)
                }
            };
        }

        /// <summary>
        /// Gives the checked mode button the accent colour and a 2 px border and the other one grey
        /// with a 1 px border.
        /// </summary>
        private void StyleMode()
        {
            foreach (RadioButton b in new[] { rbMerge, rbSplit })
            {
                b.ForeColor = b.Checked ? AppInfo.Accent : Color.FromArgb(90, 90, 90);
                b.FlatAppearance.BorderColor = b.Checked ? AppInfo.Accent : Color.FromArgb(180, 180, 180);
                b.FlatAppearance.BorderSize = b.Checked ? 2 : 1;
            }
        }

        /// <summary>
        /// Shrinks the window and its minimum size to fit the working area of the screen holding
        /// the restored bounds, or of the screen under the cursor for a centred window. Only a
        /// manually placed window is also moved inside the area; for example a 760 px tall window
        /// on a 728 px area becomes 728 px tall.
        /// </summary>
        private void FitToScreen()
        {
            Rectangle wa = (StartPosition == FormStartPosition.Manual
                ? Screen.FromRectangle(Bounds) : Screen.FromPoint(Cursor.Position)).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
            Rectangle b = Bounds;
            b.Width = Math.Min(b.Width, wa.Width);
            b.Height = Math.Min(b.Height, wa.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                b.X = Math.Max(wa.Left, Math.Min(b.X, wa.Right - b.Width));
                b.Y = Math.Max(wa.Top, Math.Min(b.Y, wa.Bottom - b.Height));
            }
            Bounds = b;
        }

        /// <summary>
        /// Copies the current choices into settings first so the report dialog sees them, then
        /// passes one "file name: note" line per failed job.
        /// </summary>
        private void OpenReport()
        {
            UiToSettings();
            IEnumerable<string> fails = jobs.Where(j => j.State == JobState.Failed)
                .Select(j => Path.GetFileName(j.Path) + ": " + j.Note);
            using (ReportForm dlg = new ReportForm(settings, fails))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// A right-to-left flow lays out its first child at the right edge, so the items are added
        /// in reverse to read left to right as given.
        /// </summary>
        private static FlowLayoutPanel RightRow(params Control[] items)
        {
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            foreach (Control c in items.Reverse()) p.Controls.Add(c);
            return p;
        }

        private Button Btn(string text, int w)
        {
            return new Button { Text = text, Size = new Size(w, 28), UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 6, 0) };
        }

        private RoundButton RBtn(string text, int w)
        {
            return new RoundButton { Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0) };
        }

        /// <summary>
        /// Each group holds exactly one top-docked wrapping flow panel as its first control; Flow,
        /// Radios and Build's extra controls all rely on that.
        /// </summary>
        private static GroupBox Group(string title)
        {
            GroupBox g = new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 6),
                Margin = new Padding(0, 0, 0, 8)
            };
            FlowLayoutPanel p = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true
            };
            g.Controls.Add(p);
            return g;
        }

        /// <summary>
        /// Casts the group's first control; it throws if a group was not made by Group.
        /// </summary>
        private static FlowLayoutPanel Flow(GroupBox g)
        {
            return (FlowLayoutPanel)g.Controls[0];
        }

        /// <summary>
        /// Puts the choices in a new non-wrapping row inside the group's flow panel. Radio buttons
        /// are exclusive per parent, so every call forms its own group, and the returned array's
        /// indexes are what the settings enums map onto.
        /// </summary>
        private static RadioButton[] Radios(GroupBox g, params string[] texts)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            RadioButton[] rs = texts.Select(t => new RadioButton
            {
                Text = t,
                AutoSize = true,
                Margin = new Padding(0, 4, 16, 3)
            }).ToArray();
            row.Controls.AddRange(rs);
            Flow(g).Controls.Add(row);
            return rs;
        }

        private static Label Hint(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = AppInfo.Dim,
                Margin = new Padding(4, 7, 0, 3)
            };
        }

        /// <summary>
        /// The file-name column gets whatever the other four leave, but never less than 140 px
        /// scaled; with a 600 px client and 36 + 56 + 140 + 30 = 262 px of other columns it becomes
        /// 600 − 262 − 2 = 336 px.
        /// </summary>
        private void FitColumns()
        {
            int used = list.Columns[0].Width + list.Columns[2].Width + list.Columns[3].Width + list.Columns[4].Width;
            list.Columns[1].Width = Math.Max((int)(140 * Ui.DpiScale(this)), list.ClientSize.Width - used - 2);
        }

        /// <summary>
        /// Fills the controls from settings with loading set, so the radio handlers neither write
        /// back partly loaded values nor re-sort the list.
        /// </summary>
        private void LoadSettingsToUi()
        {
            loading = true;
            // The enum values are used as array indexes, so each stored value must lie within its
            // radio array.
            rbOrder[(int)settings.Order].Checked = true;
            rbHow[(int)settings.How].Checked = true;
            txtRange.Text = settings.Range;
            rbOut[(int)settings.Out].Checked = true;
            chkOpen.Checked = settings.OpenFolder;
            mode = settings.Mode;
            LoadSave(mode);
            loading = false;
            (mode == WorkMode.Merge ? rbMerge : rbSplit).Checked = true;
            SwitchMode(mode, true);
            StyleMode();
        }

        /// <summary>
        /// Shows the save choice and folder stored for the given mode; each mode keeps its own pair
        /// in settings.
        /// </summary>
        private void LoadSave(WorkMode m)
        {
            SaveMode sm = settings.SaveOf(m);
            rbSave[(int)sm].Checked = true;
            txtDir.Text = settings.DirOf(m);
            txtDir.Enabled = btnBrowse.Enabled = (sm == SaveMode.Fixed && !running);
        }

        /// <summary>
        /// FindIndex gives −1 when nothing is checked; Math.Max turns that into the first save
        /// mode.
        /// </summary>
        private SaveMode UiSave
        {
            get { return (SaveMode)Math.Max(0, Array.FindIndex(rbSave, r => r.Checked)); }
        }

        /// <summary>
        /// Copies every control into settings; the save location goes only to the current mode's
        /// slot.
        /// </summary>
        private void UiToSettings()
        {
            settings.Mode = mode;
            settings.Order = rbOrder[1].Checked ? MergeOrder.Name : MergeOrder.Added;
            settings.How = (SplitHow)Math.Max(0, Array.FindIndex(rbHow, r => r.Checked));
            settings.Range = txtRange.Text.Trim();
            settings.Out = (SplitOut)Math.Max(0, Array.FindIndex(rbOut, r => r.Checked));
            settings.SetSave(mode, UiSave, txtDir.Text.Trim());
            settings.OpenFolder = chkOpen.Checked;
        }

        /// <summary>
        /// Switching stores the save location of the mode being left, then loads the new mode's
        /// one, so each mode remembers its own folder. A forced call skips the store, because at
        /// load time the controls already show the new mode's values.
        /// </summary>
        private void SwitchMode(WorkMode m, bool force = false)
        {
            if (loading) return;
            if (m == mode && !force) return;
            if (!force) settings.SetSave(mode, UiSave, txtDir.Text.Trim());
            mode = m;
            settings.Mode = m;
            loading = true;
            LoadSave(m);
            loading = false;
            // Only the group for the active mode is usable, and neither during a run.
            gOrder.Enabled = (m == WorkMode.Merge && !running);
            gSplit.Enabled = (m == WorkMode.Split && !running);
            btnGo.Text = m == WorkMode.Merge ? "합치기" : "나누기";
            UpdateSplitEnables();
            RefreshList();
            UpdateExample();
        }

        /// <summary>
        /// Range text is enabled only for the range way, and the output choices only for ways other
        /// than every page. The checks read gSplit.Enabled, so this must run after that group's
        /// state is set, as SwitchMode and SetRunning do.
        /// </summary>
        private void UpdateSplitEnables()
        {
            SplitHow how = (SplitHow)Math.Max(0, Array.FindIndex(rbHow, r => r.Checked));
            bool ok = gSplit.Enabled;
            txtRange.Enabled = ok && how == SplitHow.Range;
            bool pick = how != SplitHow.EveryPage;
            outLabel.Enabled = pick;
            foreach (RadioButton r in rbOut) r.Enabled = pick;
            // "Save per range" makes sense only with ranges. If another way is chosen while it is
            // checked, the first output choice is selected instead.
            rbOut[1].Enabled = how == SplitHow.Range;
            if (how != SplitHow.Range && rbOut[1].Checked) rbOut[0].Checked = true;
        }

        /// <summary>
        /// Builds the sample output path under the start button from the first job in display
        /// order, or from a made-up sample path and 12 pages when the list is empty or the first
        /// file is not counted yet.
        /// </summary>
        private void UpdateExample()
        {
            // Handlers fire while Build is still creating controls; until the save radios and the
            // example label exist there is nothing to update.
            if (example == null || rbSave == null || loading) return;
            Job first = Ordered().FirstOrDefault();
            string file = (first != null ? first.Path : null) ?? (mode == WorkMode.Merge
                ? @"D:\문서\보고서_11월.pdf" : @"D:\문서\발표자료_12쪽.pdf");
            int pages = first != null && first.Pages > 0 ? first.Pages : 12;
            string dir;
            try
            {
                // An empty fixed folder, or an OutputDir call that throws on the entered text,
                // shows a placeholder instead of a path.
                dir = (UiSave == SaveMode.Fixed && txtDir.Text.Trim().Length == 0)
                    ? "(지정 폴더)" : PdfOps.OutputDir(file, UiSave, txtDir.Text.Trim());
            }
            catch { dir = "(지정 폴더)"; }
            string outName;
            if (mode == WorkMode.Merge) outName = PdfOps.MergeName(file);
            else
            {
                Settings draft = new Settings
                {
                    How = (SplitHow)Math.Max(0, Array.FindIndex(rbHow, r => r.Checked)),
                    Range = txtRange.Text.Trim(),
                    Out = (SplitOut)Math.Max(0, Array.FindIndex(rbOut, r => r.Checked))
                };
                // A range that fails validation gives no groups, so the name falls back to the
                // stem with an ellipsis; with three groups the text is the first group's name
                // followed by a note about the two others.
                List<PageGroup> groups = (draft.How == SplitHow.Range && PageSelector.Validate(draft.Range) != null)
                    ? null : PageSelector.Groups(draft, pages);
                string stem = Path.GetFileNameWithoutExtension(file);
                outName = groups == null || groups.Count == 0
                    ? stem + "_….pdf"
                    : stem + "_" + groups[0].Suffix + ".pdf" + (groups.Count > 1 ? " 외 " + (groups.Count - 1) + "개" : "");
            }
            example.Text = "예: " + Path.Combine(dir, outName) + " · 같은 이름은 덮어씀";
        }

        private void BrowseDir()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "PDF를 저장할 폴더를 고르세요";
                dlg.SelectedPath = txtDir.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Always starts from added order; only in merge mode with name order is it re-sorted by
        /// CompareNames, with AddIndex breaking ties because List.Sort is not stable.
        /// </summary>
        private List<Job> Ordered()
        {
            List<Job> l = jobs.OrderBy(j => j.AddIndex).ToList();
            if (mode == WorkMode.Merge && rbOrder != null && rbOrder[1].Checked)
                l.Sort((a, b) =>
                {
                    int c = PageSelector.CompareNames(Path.GetFileName(a.Path), Path.GetFileName(b.Path));
                    return c != 0 ? c : a.AddIndex.CompareTo(b.AddIndex);
                });
            return l;
        }

        /// <summary>
        /// Rebuilds the list from Ordered and restores the selection by Job, since items are
        /// re-added in the new order; UpdateItem then renumbers every row.
        /// </summary>
        private void RefreshList()
        {
            if (list == null) return;
            // Selection is captured before Clear, which drops it.
            List<Job> keep = list.SelectedItems.Cast<ListViewItem>().Select(i => (Job)i.Tag).ToList();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (Job j in Ordered())
            {
                list.Items.Add(j.Item);
                UpdateItem(j);
            }
            foreach (Job j in keep) j.Item.Selected = true;
            list.EndUpdate();
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // The copy cursor appears only for file drops and never during a run.
            e.Effect = (!running && e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            // Checked again because a run may have started between DragEnter and the drop.
            if (running) return;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddFiles(paths);
        }

        private void AddByDialog()
        {
            if (running) return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "PDF 파일 (*.pdf)|*.pdf";
                dlg.Multiselect = true;
                dlg.Title = "PDF 파일 추가";
                if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// async void so the UI stays responsive while paths are checked; checking stays raised
        /// until the worker returns so UpdateStatus keeps the checking text on screen.
        /// </summary>
        private async void AddFiles(IEnumerable<string> paths)
        {
            List<string> raw = paths?.ToList();
            if (raw == null || raw.Count == 0) return;
            checking++;
            if (!running) status.Text = "PDF " + raw.Count + "개 확인 중…";
            // Snapshot of listed paths, compared case-insensitively; the worker alone uses it, and
            // also drops duplicates within the same drop.
            HashSet<string> have = new HashSet<string>(jobs.Select(j => j.Path), StringComparer.OrdinalIgnoreCase);
            List<string> fresh = await Task.Run(() =>
            {
                List<string> outp = new List<string>();
                foreach (string p in raw)
                {
                    string full;
                    try { full = Path.GetFullPath(p); } catch { continue; }
                    // Only paths ending in .pdf pass, whatever their content.
                    if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!have.Add(full)) continue;
                    // The existence check comes last and a path that throws is skipped, so one
                    // unreadable path does not stop the others.
                    try { if (!File.Exists(full)) continue; } catch { continue; }
                    outp.Add(full);
                }
                return outp;
            });
            checking--;
            // The form may have closed while the worker ran.
            if (IsDisposed) return;
            // Rechecked against the current list because another AddFiles may have added the same
            // path during the await.
            HashSet<string> now = new HashSet<string>(jobs.Select(j => j.Path), StringComparer.OrdinalIgnoreCase);
            Job first = null;
            foreach (string p in fresh)
            {
                if (now.Add(p))
                {
                    Job j = new Job { Path = p, AddIndex = ++addCounter };
                    // Columns: row number, file name, page count, status and remove mark; the
                    // first, third and fourth are filled by UpdateItem.
                    j.Item = new ListViewItem(new[] { "", Path.GetFileName(p), "", "", "✕" })
                    {
                        Tag = j,
                        UseItemStyleForSubItems = false,
                        ToolTipText = p
                    };
                    jobs.Add(j);
                    first = first ?? j;
                    CountPagesLater(j);
                }
            }
            RefreshList();
            // The first new file is selected only when nothing else is, so it shows in the preview
            // without taking away an existing selection.
            if (first != null && list.SelectedItems.Count == 0) first.Item.Selected = true;
            UpdateStatus();
            UpdateExample();
        }

        /// <summary>
        /// Counts one job's pages with at most four counts running at once. A negative Pages is
        /// treated throughout as not counted yet, 0 as unreadable, and a positive value as the page
        /// count.
        /// </summary>
        private async void CountPagesLater(Job job)
        {
            // Token taken before waiting, so CancelCounting reaches jobs queued on the gate even
            // after it replaces countCts.
            var token = countCts.Token;
            countTotal++;
            try
            {
                await countGate.WaitAsync(token);
                try
                {
                    // A job removed while waiting is skipped, but the gate is still released by
                    // the finally below.
                    if (job.Removed) return;
                    job.Pages = await Preview.CountPagesAsync(job.Path);
                }
                finally { countGate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // An unreadable file gets 0 pages and is marked failed only if no run has set
                // another state meanwhile.
                job.Pages = 0;
                if (job.State == JobState.Wait)
                {
                    job.State = JobState.Failed;
                    job.Note = Preview.ErrorText(ex);
                }
            }
            finally
            {
                countDone++;
                // The batch totals reset once all started counts finish; three files added give
                // countTotal 3, and after the third finishes both return to 0.
                if (countDone >= countTotal) countTotal = countDone = 0;
                if (!IsDisposed)
                {
                    dirty.Add(job);
                    uiTimer.Start();
                }
            }
        }

        /// <summary>
        /// Redraws all jobs collected since the last tick in one update, skipping removed ones, and
        /// refreshes the preview only if one of them is selected, since its page count may have
        /// just arrived.
        /// </summary>
        private void FlushDirty()
        {
            uiTimer.Stop();
            if (IsDisposed) return;
            bool selPending = false;
            list.BeginUpdate();
            foreach (Job j in dirty)
            {
                if (j.Removed) continue;
                UpdateItem(j);
                selPending = selPending || j.Item.Selected;
            }
            list.EndUpdate();
            dirty.Clear();
            UpdateStatus();
            UpdateExample();
            if (selPending) ShowPreview();
        }

        /// <summary>
        /// Cancelling releases the jobs still queued on the gate; every job still uncounted and
        /// waiting, including any whose count is in progress, is then removed. A count that
        /// finishes later finds its job marked removed, and FlushDirty skips it.
        /// </summary>
        private void CancelCounting()
        {
            countCts.Cancel();
            countCts = new CancellationTokenSource();
            List<Job> dead = jobs.Where(j => j.Pages < 0 && j.State == JobState.Wait).ToList();
            RemoveJobs(dead);
            if (dead.Count > 0) status.Text = "쪽수를 아직 못 읽은 PDF " + dead.Count + "개를 목록에서 뺐습니다 · PDF " + jobs.Count + "개";
        }

        /// <summary>
        /// Refreshes one row from its Job; the number comes from the item's current index, so this
        /// must run after the item is placed in the list.
        /// </summary>
        private void UpdateItem(Job j)
        {
            ListViewItem li = j.Item;
            li.SubItems[0].Text = (li.Index + 1).ToString();
            li.SubItems[0].ForeColor = AppInfo.Dim;
            // Positive counts show the number, 0 a dash for an unreadable file, and a negative
            // value an ellipsis while counting.
            li.SubItems[2].Text = j.Pages > 0 ? j.Pages.ToString() : (j.Pages == 0 ? "–" : "…");
            string note;
            Color color;
            switch (j.State)
            {
                case JobState.Running:
                    note = j.Note;
                    color = AppInfo.Accent;
                    break;
                case JobState.Done:
                    // A finished job's note, such as a split file count, follows the done text; an
                    // empty note leaves the text alone.
                    note = "완료" + (j.Note.Length > 0 ? " " + j.Note : "");
                    color = AppInfo.Ok;
                    break;
                case JobState.Failed:
                    note = "실패: " + j.Note;
                    color = AppInfo.Bad;
                    break;
                case JobState.Stopped:
                    note = "멈춤";
                    color = AppInfo.Dim;
                    break;
                default:
                    note = "대기";
                    color = AppInfo.Dim;
                    break;
            }
            li.SubItems[3].Text = note;
            li.SubItems[3].ForeColor = color;
            li.SubItems[3].Font = j.State == JobState.Running ? Ui.Bold : Ui.Font;
            li.SubItems[4].ForeColor = Color.FromArgb(150, 150, 150);
            // The remove mark is hidden while the job runs, and List_MouseClick also refuses
            // during a run.
            li.SubItems[4].Text = j.State == JobState.Running ? "" : "✕";
        }

        /// <summary>
        /// Status line and cancel link; the cancel link shows only while counts are pending and no
        /// run is active, and the text is left alone during a run or path check, which write their
        /// own.
        /// </summary>
        private void UpdateStatus()
        {
            bool counting = countTotal > 0 && jobs.Any(j => j.Pages < 0);
            cancelLink.Visible = counting && !running;
            if (running || checking > 0) return;
            int pages = jobs.Where(j => j.Pages > 0).Sum(j => j.Pages);
            status.Text = counting
                ? "PDF " + jobs.Count + "개 · 쪽수 읽는 중 " + countDone + "/" + countTotal
                : "PDF " + jobs.Count + "개 · " + pages + "쪽";
        }

        /// <summary>
        /// Removes a job only when the click lands on the remove-mark column of a row, and never
        /// during a run.
        /// </summary>
        private void List_MouseClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo h = list.HitTest(e.Location);
            if (h.Item == null || h.SubItem == null) return;
            int col = h.Item.SubItems.IndexOf(h.SubItem);
            if (col != 4) return;
            if (running) return;
            RemoveJobs(new[] { (Job)h.Item.Tag });
        }

        private void RemoveSelected()
        {
            if (running) return;
            RemoveJobs(list.SelectedItems.Cast<ListViewItem>().Select(i => (Job)i.Tag).ToList());
        }

        /// <summary>
        /// Copied to a list first because ClearList passes jobs itself, which is changed in the
        /// loop. Each job is flagged Removed so pending counts and renders drop it, and its
        /// thumbnail is disposed.
        /// </summary>
        private void RemoveJobs(IEnumerable<Job> remove)
        {
            foreach (Job j in remove.ToList())
            {
                jobs.Remove(j);
                j.Removed = true;
                j.Thumb?.Dispose();
                j.Thumb = null;
            }
            RefreshList();
            UpdateStatus();
            UpdateExample();
            // The selected row may have been removed, so the preview is reloaded.
            ShowPreview();
        }

        private void ClearList()
        {
            if (running) return;
            RemoveJobs(jobs);
        }

        /// <summary>
        /// First selected job, or null when nothing is selected.
        /// </summary>
        private Job PreviewJob
        {
            get { return list.SelectedItems.Count > 0 ? (Job)list.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// Shows the first page of the selected job, caching the rendered bitmap on the Job so
        /// later selections reuse it. The preview stays empty for uncounted or unreadable files,
        /// and each call takes a sequence number so only the latest call sets the image or the
        /// error line.
        /// </summary>
        private async void ShowPreview()
        {
            Job job = PreviewJob;
            int seq = ++previewSeq;
            if (job == null)
            {
                pvBox.Image = null;
                pvName.Text = "";
                pvBox.Invalidate();
                return;
            }
            // Second line shows the page count, the failure note for an unreadable file, or a
            // counting message.
            pvName.Text = Path.GetFileName(job.Path) + "\n" +
                (job.Pages > 0 ? "1쪽 / 전체 " + job.Pages + "쪽"
                    : (job.Pages == 0 ? job.Note : "쪽수 읽는 중…"));
            pvName.ForeColor = (job.Pages == 0) ? AppInfo.Bad : Color.FromArgb(60, 60, 60);
            if (job.Pages <= 0)
            {
                pvBox.Image = null;
                pvBox.Invalidate();
                return;
            }
            if (job.Thumb == null)
            {
                pvBox.Image = null;
                pvBox.Invalidate();
                try
                {
                    Bitmap bmp = await Preview.RenderFirstAsync(job.Path, 360, 480);
                    // The job may have been removed during rendering; the new bitmap is then
                    // disposed instead of cached.
                    if (!jobs.Contains(job)) { bmp.Dispose(); return; }
                    // Another render of the same job may have finished first. Its image is kept.
                    if (job.Thumb == null) job.Thumb = bmp; else bmp.Dispose();
                }
                catch
                {
                    if (seq == previewSeq) pvName.Text += "\n(미리 보기 실패)";
                    return;
                }
            }
            if (seq == previewSeq) pvBox.Image = job.Thumb;
        }

        /// <summary>
        /// Draws a thin frame around the image at the same scale the zoom mode uses: a 180×300 box
        /// with a 360×480 image gives ratio 0.5, a 180×240 frame and a top-left corner at (0, 30).
        /// </summary>
        private void PvBox_Paint(object sender, PaintEventArgs e)
        {
            if (pvBox.Image == null) return;
            Image img = pvBox.Image;
            Size cb = pvBox.ClientSize;
            float ratio = Math.Min((float)cb.Width / img.Width, (float)cb.Height / img.Height);
            int w = (int)(img.Width * ratio), h = (int)(img.Height * ratio);
            e.Graphics.DrawRectangle(Pens.Silver, (cb.Width - w) / 2, (cb.Height - h) / 2, w - 1, h - 1);
        }

        private bool Ask(string text)
        {
            return MessageBox.Show(this, text, "Paperlane PDF Merge & Split", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// The packaged build and the plain build keep the right-click entries in different places,
        /// so each asks its own class.
        /// </summary>
        private bool MenuOn(WorkMode m)
        {
            return Packaged.IsStore ? StoreMenu.IsOn(m) : ShellMenu.IsOn(m);
        }

        /// <summary>
        /// Shows each mode's entry as registered or not; remove buttons work only for registered
        /// entries, and none of these buttons work during a run.
        /// </summary>
        private void RefreshMenuState()
        {
            bool mg = MenuOn(WorkMode.Merge);
            bool sp = MenuOn(WorkMode.Split);
            btnRcMerge.Look = mg ? ButtonLook.Registered : ButtonLook.Normal;
            btnRcSplit.Look = sp ? ButtonLook.Registered : ButtonLook.Normal;
            btnRcMerge.Enabled = btnRcSplit.Enabled = !running;
            btnRcMergeUn.Enabled = mg && !running;
            btnRcSplitUn.Enabled = sp && !running;
            string onTip = Packaged.IsStore ? "켜져 있습니다. " : "등록되어 있습니다. ";
            tip.SetToolTip(btnRcMerge, (mg ? onTip : "") + "탐색기에서 PDF를 우클릭하면 [Paperlane PDF 합치기 - 여기서]·[Paperlane PDF 합치기 - 하위 폴더]가 나옵니다");
            tip.SetToolTip(btnRcSplit, (sp ? onTip : "") + "탐색기에서 PDF를 우클릭하면 [Paperlane PDF 나누기 - 여기서]·[Paperlane PDF 나누기 - 하위 폴더]가 나옵니다");
        }

        /// <summary>
        /// Turns a mode's right-click entries on or off and tells the user the result; packaged
        /// builds go to SetStoreMenu. The state is refreshed on failure too, so the buttons show
        /// whatever state was actually reached.
        /// </summary>
        private void SetMenu(WorkMode m, bool on)
        {
            if (Packaged.IsStore) { SetStoreMenu(m, on); return; }
            try
            {
                ShellMenu.Set(m, on);
                RefreshMenuState();
                if (on)
                {
                    string[] msg = ShellMenu.Texts(m);
                    MessageBox.Show(this, "우클릭 메뉴를 켰습니다.\n탐색기에서 PDF를 골라 우클릭하면 [" + msg[0] + "]·[" + msg[1] + "]가 나옵니다.\n(윈도우 11은 [추가 옵션 표시] 안)\n\n" +
                        (m == WorkMode.Merge
                            ? "· 고른 PDF를 파일 이름 순서로 합칩니다.\n· 여기서: 원본과 같은 폴더 / 하위 폴더: 첫 파일 이름의 폴더"
                            : "· 고른 PDF마다 한 쪽씩 나눕니다.\n· 여기서: 원본과 같은 폴더 / 하위 폴더: 첫 파일 이름의 폴더 하나에 모두") +
                        "\n\n이 실행 파일을 다른 곳으로 옮기면 [등록]을 다시 눌러 주세요.",
                        "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string[] msg = ShellMenu.Texts(m);
                    MessageBox.Show(this, "우클릭 메뉴 [" + msg[0] + "]·[" + msg[1] + "]를 없앴습니다.",
                        "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                RefreshMenuState();
                MessageBox.Show(this, "우클릭 메뉴 " + (on ? "켜기" : "끄기") + "에 실패했습니다.\n" + ex.Message,
                    "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Packaged counterpart of SetMenu; its notice adds that Explorer may need a new window or
        /// a restart before the change shows.
        /// </summary>
        private void SetStoreMenu(WorkMode m, bool on)
        {
            string[] msg = ShellMenu.Texts(m);
            try
            {
                StoreMenu.Set(m, on);
                RefreshMenuState();
                Ui.MenuNotice(this,
                    (on ? "우클릭 메뉴 [" + msg[0] + "]·[" + msg[1] + "]를 켰습니다." : "우클릭 메뉴 [" + msg[0] + "]·[" + msg[1] + "]를 껐습니다.") +
                    "\n\n폴더 창을 새로 열어 PDF를 우클릭해 보세요.\n바로 바뀌지 않으면 [탐색기 다시 시작]을 누르세요.");
            }
            catch (Exception ex)
            {
                RefreshMenuState();
                MessageBox.Show(this, "우클릭 메뉴 " + (on ? "켜기" : "끄기") + "에 실패했습니다.\n" + ex.Message,
                    "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Start menu buttons follow the registration state; the remove button is usable only when
        /// registered and idle.
        /// </summary>
        private void RefreshStartState()
        {
            bool reg = StartMenu.IsRegistered;
            btnStart.Look = reg ? ButtonLook.Registered : ButtonLook.Normal;
            tip.SetToolTip(btnStart, (reg ? "등록되어 있습니다. " : "") + "시작 메뉴 [Paperlane] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = reg && !running;
        }

        /// <summary>
        /// Registers or removes the start menu shortcut, refreshing the button state whether or not
        /// the call throws.
        /// </summary>
        private void DoStartMenu(bool on)
        {
            try
            {
                if (on) StartMenu.Register();
                else StartMenu.Unregister();
                RefreshStartState();
                MessageBox.Show(this,
                    on ? "시작 메뉴에 등록했습니다.\n시작 → [Paperlane] → [Paperlane PDF Merge & Split]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                       : "시작 메뉴에서 해제했습니다.",
                    "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                RefreshStartState();
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Warn(string msg)
        {
            MessageBox.Show(this, msg, "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Copies the controls into settings first so every check reads what the user sees. Checks
        /// run in order: files exist, a fixed folder has a path, and all page counts have finished;
        /// only then does the current mode start.
        /// </summary>
        private void StartWork()
        {
            UiToSettings();
            if (jobs.Count == 0) { MessageBox.Show(this, "PDF 파일을 넣어 주세요.", "Paperlane PDF Merge & Split", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (settings.SaveOf(mode) == SaveMode.Fixed && settings.DirOf(mode).Length == 0)
            {
                Warn("저장할 지정 폴더를 고르세요.");
                return;
            }
            if (jobs.Any(j => j.Pages < 0)) { Warn("쪽수를 읽는 중입니다. 잠시 뒤에 다시 눌러 주세요."); return; }
            if (mode == WorkMode.Merge) StartMerge();
            else StartSplit();
        }

        /// <summary>
        /// Merges all listed files in display order into one output on a worker thread. Any
        /// unreadable file or fewer than two files stops it before anything runs, and the settings
        /// are saved and cloned so later control changes cannot reach the worker.
        /// </summary>
        private async void StartMerge()
        {
            List<Job> order = Ordered();
            List<Job> dead = order.Where(j => j.Pages == 0).ToList();
            // At most five unreadable files are named in the warning.
            if (dead.Count > 0) { Warn("열 수 없는 PDF가 목록에 있어 합치지 않았습니다.\n목록에서 빼고 다시 눌러 주세요.\n\n" + string.Join("\n", dead.Take(5).Select(j => "· " + Path.GetFileName(j.Path) + ": " + j.Note))); return; }
            if (order.Count < 2) { Warn("합칠 PDF를 2개 이상 넣어 주세요."); return; }
            settings.Save();
            SetRunning(true);
            cts = new CancellationTokenSource();
            Settings snap = settings.Clone();
            List<string> files = order.Select(j => j.Path).ToList();
            foreach (Job j in order) { j.State = JobState.Running; j.Note = "합치는 중"; UpdateItem(j); }
            int total = order.Sum(j => j.Pages);
            // Starts from the listed page total; progress reports replace the maximum with the
            // total the merge itself reports.
            progBar.Maximum = Math.Max(1, total);
            progBar.Value = 0;
            Progress<OpProgress> prog = new Progress<OpProgress>(p =>
            {
                progFile.Text = Path.GetFileName(p.File) ?? "";
                progAll.Text = "전체 " + p.Done + "/" + p.Total + "쪽";
                progBar.Maximum = Math.Max(1, p.Total);
                progBar.Value = Math.Min(progBar.Maximum, p.Done);
            });
            CancellationToken token = cts.Token;
            OpResult r = await Task.Run(() => PdfOps.Merge(files, snap.MergeSave, snap.MergeDir, prog, token));
            // Maps the single result onto every job: all done, all stopped, the named bad file
            // failed, and every other file back to waiting so it can be merged again.
            foreach (Job j in order)
            {
                if (r.Ok) { j.State = JobState.Done; j.Note = ""; }
                else if (r.Canceled) j.State = JobState.Stopped;
                else if (r.BadFile != null && string.Equals(r.BadFile, j.Path, StringComparison.OrdinalIgnoreCase))
                { j.State = JobState.Failed; j.Note = r.Error.Substring(r.Error.IndexOf(": ") + 2); }
                else j.State = JobState.Wait;
                UpdateItem(j);
            }
            SetRunning(false);
            if (r.Ok)
            {
                status.Text = "PDF " + order.Count + "개 → 1개로 합침 완료 (" + r.Pages + "쪽) · " + Path.GetFileName(r.Outputs[0]);
                if (settings.OpenFolder) Ui.OpenFolders(new[] { r.OutDir });
            }
            else if (r.Canceled) status.Text = "멈춤 · 합친 파일을 만들지 않았습니다";
            else
            {
                status.Text = "합치지 못했습니다 · " + r.Error;
                // A failure tied to one file already shows on that row, so the dialog appears only
                // for failures not blamed on a file.
                if (r.BadFile == null) Warn("합치지 못했습니다.\n" + r.Error);
            }
        }

        /// <summary>
        /// Splits each readable file in display order, one file at a time, using a cloned settings
        /// snapshot. Cancellation is checked between files and is also passed to the running split;
        /// failures are counted and the run continues with the next file.
        /// </summary>
        private async void StartSplit()
        {
            if (settings.How == SplitHow.Range)
            {
                // An invalid range is reported before any work and the range box gets focus.
                string why = PageSelector.Validate(settings.Range);
                if (why != null) { Warn(why); txtRange.Focus(); return; }
            }
            List<Job> todo = Ordered().Where(j => j.Pages > 0).ToList();
            if (todo.Count == 0) { Warn("나눌 수 있는 PDF가 없습니다."); return; }
            settings.Save();
            SetRunning(true);
            cts = new CancellationTokenSource();
            Settings snap = settings.Clone();
            List<string> opened = new List<string>();
            int done = 0, fail = 0, made = 0;
            int total = todo.Sum(j => j.Pages), baseDone = 0;
            progBar.Maximum = Math.Max(1, total);
            progBar.Value = 0;
            foreach (Job j in todo)
            {
                if (cts.IsCancellationRequested) break;
                j.State = JobState.Running;
                j.Note = "나누는 중";
                UpdateItem(j);
                // Pages of the files already finished; captured per file so a progress report
                // arriving late still uses its own file's base.
                int before = baseDone;
                Progress<OpProgress> prog = new Progress<OpProgress>(p =>
                {
                    j.Note = "나누는 중 " + p.Done + "/" + p.Total;
                    UpdateItem(j);
                    progFile.Text = Path.GetFileName(p.File) + " · " + p.Done + "/" + p.Total + "쪽";
                    progAll.Text = "전체 " + done + "/" + todo.Count + " 파일";
                    // Overall bar value is finished pages plus this file's share of its own pages:
                    // after a 10-page file, 5 of 20 on a 20-page file gives 10 + 20 × 5 / 20 = 15.
                    // The long cast keeps the product from overflowing.
                    progBar.Value = Math.Min(progBar.Maximum, before + (int)((long)j.Pages * p.Done / Math.Max(1, p.Total)));
                });
                CancellationToken token = cts.Token;
                OpResult r = await Task.Run(() => PdfOps.Split(j.Path, snap, prog, token));
                if (r.Ok)
                {
                    j.State = JobState.Done;
                    j.Note = r.Outputs.Count + "개";
                    done++;
                    made += r.Outputs.Count;
                    // Output folders are collected once each, ignoring case, and opened together
                    // at the end.
                    if (r.OutDir != null && !opened.Contains(r.OutDir, StringComparer.OrdinalIgnoreCase)) opened.Add(r.OutDir);
                }
                else if (r.Canceled) j.State = JobState.Stopped;
                else { j.State = JobState.Failed; j.Note = r.Error; fail++; }
                // The bar jumps to the file's full page share whatever the result, so a failed
                // file does not leave it behind.
                baseDone = before + j.Pages;
                progBar.Value = Math.Min(progBar.Maximum, baseDone);
                UpdateItem(j);
            }
            // A break on cancellation can leave no job running, but any job still marked running
            // is set to stopped so no row stays in the running style.
            foreach (Job j in jobs.Where(j => j.State == JobState.Running)) { j.State = JobState.Stopped; UpdateItem(j); }
            bool stopped = cts.IsCancellationRequested;
            SetRunning(false);
            status.Text = "PDF " + todo.Count + "개 중 " + done + "개 나눔 완료 (파일 " + made + "개)"
                + (fail > 0 ? " · 실패 " + fail : "") + (stopped ? " · 멈춤" : "");
            if (settings.OpenFolder && opened.Count > 0) Ui.OpenFolders(opened);
        }

        /// <summary>
        /// Sole place that changes running; it restyles the start button as a stop button, shows
        /// the progress row and enables each control group only when idle and relevant to the
        /// current mode.
        /// </summary>
        private void SetRunning(bool on)
        {
            running = on;
            Ui.SetStopLook(btnGo, on, mode == WorkMode.Merge ? "합치기" : "나누기");
            progRow.Visible = on;
            if (on) { progFile.Text = ""; progAll.Text = ""; }
            gMode.Enabled = gSave.Enabled = !on;
            gOrder.Enabled = !on && mode == WorkMode.Merge;
            gSplit.Enabled = !on && mode == WorkMode.Split;
            UpdateSplitEnables();
            btnAdd.Enabled = btnClear.Enabled = btnStart.Enabled = !on;
            RefreshMenuState();
            btnStartUn.Enabled = !on && StartMenu.IsRegistered;
            chkOpen.Enabled = !on;
            txtDir.Enabled = btnBrowse.Enabled = !on && rbSave[2].Checked;
        }

        /// <summary>
        /// Deferred start-up work that needs a visible window: column fitting, adding files passed
        /// at start-up, and either a one-time notice for packaged builds or an update check for the
        /// others.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Column widths depend on the final client size, known only after the window is shown.
            FitColumns();
            if (initialFiles != null)
            {
                AddFiles(initialFiles);
                initialFiles = null;
            }
            if (Packaged.IsStore)
            {
                if (!Shot.On && StoreMenu.FirstRun())
                {
                    StoreMenu.Refresh();
                    Ui.MenuNotice(this,
                        "설치해 주셔서 고맙습니다.\n\n" +
                        "PDF를 골라 우클릭하면 [Paperlane PDF 합치기 - 여기서/하위 폴더]·[Paperlane PDF 나누기 - 여기서/하위 폴더]가 나옵니다. (윈도우 11은 새 메뉴 또는 [추가 옵션 표시] 안)\n\n" +
                        "메뉴가 안 보이면 [탐색기 다시 시작]을 누르세요. 필요 없는 메뉴는 위쪽 우클릭 [끄기]로 숨깁니다.");
                }
                return;
            }
            string newer = await UpdateCheck.NewerVersionAsync();
            // The window may be closed while the update check runs.
            if (newer != null && !IsDisposed) Ui.ShowNewVersion(this, newer);
        }

        /// <summary>
        /// Asks before closing during a run and cancels it on yes, without waiting for the worker;
        /// then stores the current choices and window placement.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (running)
            {
                if (MessageBox.Show(this, "작업 중입니다. 멈추고 닫을까요?", "Paperlane PDF Merge & Split",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                if (cts != null) cts.Cancel();
            }
            UiToSettings();
            // RestoreBounds holds the normal-state rectangle when the window is maximized or
            // minimized, so the next start restores that size, and WinMax reapplies maximizing.
            Rectangle rc = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = rc.X;
            settings.WinY = rc.Y;
            settings.WinW = rc.Width;
            settings.WinH = rc.Height;
            settings.WinMax = (WindowState == FormWindowState.Maximized);
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
