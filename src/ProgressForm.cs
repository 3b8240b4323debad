/*
 * Shows a progress window that collects PDF paths, including ones that arrive while it is open,
 * and then either merges them into one document or splits each one page by page. Add removes
 * duplicates and queues full paths. OnShown may start an update check, then runs RunMerge or
 * RunSplit, and each waits until 1.2 seconds pass with no new file before handing work to PdfOps
 * on the thread pool. Progress reports come back through Progress<OpProgress> and update the
 * labels and bars on the UI thread. Finish then opens output folders, lists failures and late
 * files, shows any newer version, and either closes, counts down to closing, or leaves a close
 * button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfMnS
{
    internal class ProgressForm : Form
    {
        /// <summary>
        /// Full paths waiting to be processed. Add fills it on the UI thread, and the run methods
        /// drain it.
        /// </summary>
        private readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Every path ever accepted, compared case-insensitively, so a file dropped twice is
        /// counted once and is not queued again after it has been taken.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Settings settings;
        private readonly WorkMode mode;
        private readonly SaveMode save;
        /// <summary>
        /// Messages shown in failBox and passed to ReportForm. Finish uses the first entry to
        /// decide whether the report button appears.
        /// </summary>
        private readonly List<string> failures = new List<string>();
        /// <summary>
        /// Output folders to open at the end. Split adds each folder only once.
        /// </summary>
        private readonly List<string> outDirs = new List<string>();
        /// <summary>
        /// Cancelled by the stop button or by closing the form. The wait loops check it, and its
        /// token is passed to PdfOps.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// total counts accepted files. finished counts processed files, and merge sets it to total
        /// in one step.
        /// </summary>
        private int total, finished;

        private Label title, fileLabel, allLabel;
        private ProgressBar fileBar, allBar;
        private Button btn;
        private RoundButton btnReport, btnGet;
        private TextBox failBox;
        private TableLayoutPanel updRow;
        private Label updLabel;
        private Task<string> upd;

        public ProgressForm(Settings s, WorkMode m, SaveMode sv, string first)
        {
            settings = s; mode = m; save = sv;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Northwind PDF Merge & Split";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(470, 250);
            BackColor = Color.FromArgb(243, 243, 243);
            Build();
            ResumeLayout(false);
            PerformLayout();
            Shot.Attach(this, new Size(470, 250));
            // Runs after Build so the labels that Add updates already exist.
            Add(first);
        }

        private void Build()
        {
            // One auto-sized row per control. FitHeight finds this panel as the first
            // TableLayoutPanel in Controls.
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 14, 18, 12) };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            title = new Label { AutoSize = true, Font = Ui.BigBold, Margin = new Padding(0, 0, 0, 2) };
            var sub = new Label
            {
                AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small,
                Margin = new Padding(0, 0, 0, 10), UseMnemonic = false,
                Text = (mode == WorkMode.Merge ? "파일 이름 순서로 합침 · " : "한 쪽씩 나눔 · ")
                       + (save == SaveMode.SubFolder ? "첫 파일 이름 폴더" : "원본과 같은 위치"),
            };
            fileLabel = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };
            fileBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Margin = new Padding(0, 0, 0, 8) };
            allLabel = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 0, 0, 4) };
            allBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Margin = new Padding(0, 0, 0, 10) };
            failBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Height = 80, Visible = false,
                ForeColor = AppInfo.Bad, Margin = new Padding(0, 0, 0, 8),
            };

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logo = Ui.LogoBox(tip, 44);
            btn = new Button
            {
                Text = "멈춤", Size = new Size(88, 30), Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                UseVisualStyleBackColor = true,
            };
            // One button serves as stop while work runs and as close afterwards. Finish sets its
            // text to start with "닫기", which this handler tests. Stopping only cancels the token
            // and disables the button, and Finish enables it again.
            btn.Click += (s, e) =>
            {
                if (btn.Text.StartsWith("닫기")) { Close(); return; }
                cts.Cancel(); btn.Enabled = false;
            };
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnReport.Height = 30;
            btnReport.Margin = new Padding(0, 0, 8, 0);
            btnReport.Visible = false;
            btnReport.Click += (s, e) =>
            {
                using (var dlg = new ReportForm(settings, failures)) dlg.ShowDialog(this);
            };
            bottom.Controls.Add(logo, 0, 0);
            bottom.Controls.Add(btnReport, 1, 0);
            bottom.Controls.Add(btn, 2, 0);

            updRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Visible = false,
                BackColor = Color.FromArgb(253, 240, 231),
                Padding = new Padding(10, 4, 6, 4), Margin = new Padding(0, 0, 0, 10),
            };
            updRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            updRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Draws a one-pixel border. Width - 1 and Height - 1 keep the right and bottom edges
            // inside the panel.
            updRow.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(240, 200, 170)))
                    e.Graphics.DrawRectangle(pen, 0, 0, updRow.Width - 1, updRow.Height - 1);
            };
            updLabel = new Label
            {
                AutoSize = true, Font = Ui.Bold, ForeColor = AppInfo.AccentDark,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 3, 0, 3),
            };
            btnGet = Ui.AccentButton("받기");
            btnGet.Font = Ui.Bold;
            btnGet.Size = new Size(72, 28);
            btnGet.Margin = new Padding(0);
            // Closing here also cancels any remaining work through OnFormClosing.
            btnGet.Click += (s, e) => { Ui.OpenUrl("https://northwind-works.example/apps/pdfmns/"); Close(); };
            tip.SetToolTip(btnGet, "홈페이지 내려받기 페이지를 엽니다");
            updRow.Controls.Add(updLabel, 0, 0);
            updRow.Controls.Add(btnGet, 1, 0);

            // The array order is the top-to-bottom order of the rows.
            foreach (Control c in new Control[] { title, sub, fileLabel, fileBar, allLabel, allBar, failBox, updRow, bottom })
            {
                outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                outer.Controls.Add(c);
            }
            Controls.Add(outer);
        }

        /// <summary>
        /// Measures the outer panel's preferred height at its current width after failBox or updRow
        /// becomes visible, and grows the window to fit. It never shrinks the window.
        /// </summary>
        private void FitHeight()
        {
            var outer = Controls.OfType<TableLayoutPanel>().First();
            outer.PerformLayout();
            int h = outer.GetPreferredSize(new Size(outer.ClientSize.Width, 0)).Height;
            if (h > ClientSize.Height) ClientSize = new Size(ClientSize.Width, h);
        }

        // 창을 연 채 파일 추가 — 다른 스레드에서 불러도 됨
        public void Add(string path)
        {
            // Calls from other threads are posted to the UI thread and return at once. Any
            // exception from BeginInvoke is swallowed, so the file is dropped.
            if (InvokeRequired) { try { BeginInvoke((Action)(() => Add(path))); } catch { } return; }
            string full;
            // Paths that GetFullPath rejects are ignored.
            try { full = System.IO.Path.GetFullPath(path); } catch { return; }
            if (!full.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
            if (!seen.Add(full)) return;
            // Resets the 1.2-second quiet window that the run methods wait for.
            queue.Enqueue(full); total++; lastArrival = DateTime.Now;
            UpdateLabels(null, 0, 0);
        }

        private DateTime lastArrival = DateTime.Now;   // 마지막으로 파일이 들어온 때

        /// <summary>
        /// With a null file, only the overall counters refresh and the file bar stays as it is.
        /// Math.Max(1, …) keeps Maximum positive, and Math.Min keeps Value within it. For example,
        /// done 5 with all 0 gives Maximum 1 and Value 1. Split with total 3 and finished 1 shows
        /// "전체 1/3 파일".
        /// </summary>
        private void UpdateLabels(string file, int done, int all)
        {
            title.Text = mode == WorkMode.Merge
                ? $"PDF {total}개 합치는 중"
                : $"PDF {total}개 나누는 중";
            if (file != null)
            {
                fileLabel.Text = $"{System.IO.Path.GetFileName(file)} · {done}/{all}쪽";
                fileBar.Maximum = Math.Max(1, all);
                fileBar.Value = Math.Min(fileBar.Maximum, done);
            }
            allLabel.Text = mode == WorkMode.Merge ? $"PDF {total}개" : $"전체 {finished}/{total} 파일";
            allBar.Maximum = Math.Max(1, total);
            allBar.Value = Math.Min(allBar.Maximum, finished);
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Work uses a clone, so RunSplit's changes to How and the save fields never reach
            // settings.
            var snap = settings.Clone();

            // The update check runs alongside the work, and Finish waits for it only briefly.
            if (!Packaged.IsStore) upd = UpdateCheck.DailyAsync();

            if (mode == WorkMode.Merge) await RunMerge(snap);
            else await RunSplit(snap);
            Finish();
        }

        // 합치기는 한 덩어리라 마지막 파일이 들어온 뒤 잠시 기다려 모두 모은다.
        private async Task RunMerge(Settings snap)
        {
            // Polls every 150 ms until 1.2 s pass without a new file, or until cancellation. Files
            // arriving at 0 s and 0.5 s let the merge start about 1.7 to 1.85 s after the first.
            while (!cts.IsCancellationRequested && (DateTime.Now - lastArrival).TotalMilliseconds <= 1200)
                await Task.Delay(150);
            if (cts.IsCancellationRequested) return;
            var now = new List<string>();
            while (queue.TryDequeue(out var x)) now.Add(x);
            // Sorts by file name only, with PageSelector.CompareNames setting the order.
            now.Sort((a, b) => PageSelector.CompareNames(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b)));
            // Finish tests the prefix of this message to keep the report button hidden.
            if (now.Count < 2) { failures.Add("합칠 PDF를 2개 이상 골라 주세요."); return; }
            // Created on the UI thread, so reports from the worker are handled back on it.
            var prog = new Progress<OpProgress>(p => UpdateLabels(p.File, p.Done, p.Total));
            UpdateLabels(now[0], 0, 1);
            var token = cts.Token;
            var r = await Task.Run(() => PdfOps.Merge(now, save, null, prog, token));
            // Fills the overall bar whatever the result.
            finished = total;
            if (r.Ok) outDirs.Add(r.OutDir);
            else if (!r.Canceled) failures.Add(r.Error);
            UpdateLabels(null, 0, 0);
        }

        /// <summary>
        /// Passes each report on, then blocks the reporting thread for 40 ms. RunSplit uses it only
        /// when Shot.On is true.
        /// </summary>
        private class SlowProgress : IProgress<OpProgress>
        {
            private readonly IProgress<OpProgress> inner;
            public SlowProgress(IProgress<OpProgress> p) { inner = p; }
            public void Report(OpProgress v)
            {
                inner.Report(v);
                System.Threading.Thread.Sleep(40);
            }
        }

        private async Task RunSplit(Settings snap)
        {
            // Forces an every-page split and the chosen save mode on the snapshot.
            snap.How = SplitHow.EveryPage;
            snap.SplitSave = save;
            // 하위 폴더: 다 모인 뒤 첫 파일 기준의 한 폴더로 나눈다
            if (save == SaveMode.SubFolder)
            {
                // Sub-folder mode collects the whole batch the way merge does. It fixes one output
                // folder computed from the first file in sorted order, then queues the files
                // again.
                while (!cts.IsCancellationRequested && (DateTime.Now - lastArrival).TotalMilliseconds <= 1200)
                    await Task.Delay(150);
                if (cts.IsCancellationRequested) return;
                var now = new List<string>();
                while (queue.TryDequeue(out var x)) now.Add(x);
                now.Sort((a, b) => PageSelector.CompareNames(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b)));
                if (now.Count == 0) return;
                snap.SplitSave = SaveMode.Fixed;
                snap.SplitDir = PdfOps.OutputDir(now[0], SaveMode.SubFolder, null);
                foreach (var x in now) queue.Enqueue(x);    // 아래 루프가 같은 방식으로 나눈다
            }
            // Takes one file at a time. When the queue is empty it keeps polling until 1.2 s of
            // quiet, so files added during a split are still processed.
            while (!cts.IsCancellationRequested)
            {
                if (!queue.TryDequeue(out var pdf))
                {
                    if ((DateTime.Now - lastArrival).TotalMilliseconds > 1200) break;
                    await Task.Delay(150);
                    continue;
                }
                var pr = new Progress<OpProgress>(p => UpdateLabels(p.File, p.Done, p.Total));
                var prog = Shot.On ? (IProgress<OpProgress>)new SlowProgress(pr) : pr;
                UpdateLabels(pdf, 0, 1);
                var token = cts.Token;
                var r = await Task.Run(() => PdfOps.Split(pdf, snap, prog, token));
                if (r.Ok)
                {
                    // Folders are compared case-insensitively, so each is opened once.
                    if (r.OutDir != null && outDirs.FindIndex(d => string.Equals(d, r.OutDir, StringComparison.OrdinalIgnoreCase)) < 0) outDirs.Add(r.OutDir);
                }
                else if (!r.Canceled) failures.Add(System.IO.Path.GetFileName(pdf) + ": " + r.Error);
                // Counts successes, failures and cancellations alike.
                finished++;
                UpdateLabels(null, 0, 0);
            }
        }

        private async void Finish()
        {
            // Read once, before the awaits below.
            bool canceled = cts.IsCancellationRequested;
            // In SameFolder mode the output sits next to the originals, so no folder is opened.
            if (settings.OpenFolder && save != SaveMode.SameFolder && outDirs.Count > 0) Ui.OpenFolders(outDirs);

            string newer = null;
            if (upd != null && !canceled)
            {
                var done = await Task.WhenAny(upd, Task.Delay(2000));   // 업데이트 확인은 2초까지만 기다림
                // Result does not block because upd has already completed. A check that ends after
                // 2 s is ignored.
                if (done == upd) newer = upd.Result;
            }
            // The form may have been closed during the run or the wait. Stop before touching any
            // controls.
            if (IsDisposed) return;
            // Files that came in after the work took its list were never merged or split.
            if (!canceled) while (queue.TryDequeue(out var late)) failures.Add(System.IO.Path.GetFileName(late) + ": 작업이 시작된 뒤에 들어와 처리하지 못했습니다.");
            if (newer != null)
            {
                updLabel.Text = "새 버전(V" + newer + ")이 있습니다";
                updRow.Visible = true;
                FitHeight();
            }

            // A clean run with no update closes at once. With an update, the window stays open
            // showing completion and counts down to closing.
            if (failures.Count == 0 && !canceled)
            {
                if (newer == null) { Close(); return; }
                title.Text = mode == WorkMode.Merge
                    ? $"PDF {total}개 합치기 완료"
                    : $"PDF {total}개 나누기 완료";
                btn.Enabled = true;
                AutoClose(10);
            }
            else
            {
                // The title shows stopped, merge failure, or the split failure count.
                title.Text = canceled ? "멈춤"
                    : mode == WorkMode.Merge ? "합치지 못했습니다"
                    : $"끝 · 실패 {failures.Count}개";
                if (failures.Count > 0)
                {
                    failBox.Text = string.Join(Environment.NewLine, failures);
                    failBox.Visible = true;
                    // The report button stays hidden when the first failure is the "choose two or
                    // more PDFs" message.
                    btnReport.Visible = !failures[0].StartsWith("합칠 PDF를");
                    FitHeight();
                }
                btn.Text = "닫기"; btn.Enabled = true;
            }
        }

        /// <summary>
        /// A WinForms timer ticks on the UI thread once per second. With sec 10 the text starts at
        /// "닫기 (10)", and the form closes on the tenth tick. If the cursor is inside the window
        /// bounds at any tick, the countdown stops for good. A disposed form also stops the timer.
        /// </summary>
        private void AutoClose(int sec)
        {
            var t = new System.Windows.Forms.Timer { Interval = 1000 };
            btn.Text = $"닫기 ({sec})";
            t.Tick += (s, e) =>
            {
                if (IsDisposed) { t.Stop(); return; }
                if (Bounds.Contains(Cursor.Position))
                {
                    t.Stop(); btn.Text = "닫기"; return;
                }
                if (--sec <= 0) { t.Stop(); Close(); return; }
                btn.Text = $"닫기 ({sec})";
            };
            t.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels running loops and PdfOps work. Finish checks IsDisposed before touching any
            // control.
            cts.Cancel();
            base.OnFormClosing(e);
        }
    }
}
