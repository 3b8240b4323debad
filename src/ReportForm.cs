/*
 * Provides a dialog for sending an error report: the user writes what happened, may give a reply
 * address and attach files, and the failed files passed in are shown and sent along with the
 * settings inside the environment info. Sending runs asynchronously through Report.SendAsync, and
 * closing the window cancels a send that is still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PdfMnS
{
    /// <summary>
    /// 오류 신고 창. 실패한 파일 목록은 환경 정보와 함께 보낸다.
    /// </summary>
    internal class ReportForm : Form
    {
        private readonly Settings settings;
        private readonly List<string> fails;
        /// <summary>
        /// Cancelled when the form closes, which aborts a post that is still running.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private TextBox txtBody, txtMail;
        private ListBox lstAttach;
        private RoundButton btnSend;
        private Label state;

        public ReportForm(Settings s, IEnumerable<string> failed)
        {
            settings = s;
            fails = failed.ToList();
            // Layout is suspended while the controls are built so the table is laid out once at
            // the end.
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "오류 신고 - Paperlane PDF Merge & Split";
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = new Size(480, 520);
            Build();
            ResumeLayout(false);
            PerformLayout();
        }

        private void Build()
        {
            // A single-column table stacks the rows top to bottom in the order they are added.
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 12, 16, 12) };
            outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtBody = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Height = 120 };
            txtMail = new TextBox { Dock = DockStyle.Fill };
            lstAttach = new ListBox { Dock = DockStyle.Fill, Height = 64, SelectionMode = SelectionMode.MultiExtended };
            var attachRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 8) };
            Button add = new Button { Text = "파일 첨부", Size = new Size(88, 28), UseVisualStyleBackColor = true };
            add.Click += delegate { AddAttachments(); };
            Button remove = new Button { Text = "빼기", Size = new Size(60, 28), UseVisualStyleBackColor = true };
            remove.Click += delegate
            {
                // The selection is copied to a list first, because removing items changes
                // SelectedItems while it is being looped over.
                foreach (object o in lstAttach.SelectedItems.Cast<object>().ToList()) lstAttach.Items.Remove(o);
            };
            attachRow.Controls.Add(add);
            attachRow.Controls.Add(remove);

            var failBox = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Height = 60, ForeColor = AppInfo.Bad, Text = string.Join(Environment.NewLine, fails)
            };

            // Right-to-left flow puts Close at the far right, Send to its left and the status
            // label left of that.
            var bottom = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            Button close = new Button { Text = "닫기", Size = new Size(88, 34), UseVisualStyleBackColor = true };
            close.Click += delegate { Close(); };
            btnSend = Ui.AccentButton("보내기");
            btnSend.Size = new Size(100, 34);
            btnSend.Margin = new Padding(0, 0, 8, 0);
            btnSend.Click += delegate { Send(); };
            state = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 10, 8, 0) };
            bottom.Controls.AddRange(new Control[] { close, btnSend, state });

            var rows = new List<Control>
            {
                Caption("어떤 문제가 있었나요? 겪은 일을 적어 주세요."), txtBody,
                Caption("답장 받을 메일 주소 (선택)"), txtMail,
                Caption("첨부 파일 (문제가 된 PDF 등)"), lstAttach, attachRow
            };
            // The failed-files caption and box appear only when there are failures.
            if (fails.Count > 0) rows.AddRange(new Control[] { Caption("실패한 파일 (함께 보냅니다)"), failBox });
            rows.Add(bottom);
            foreach (Control c in rows)
            {
                // Each row sizes to its control, so the Height values set above decide how tall
                // the text and list boxes are.
                outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                outer.Controls.Add(c);
            }
            Controls.Add(outer);
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 6, 0, 4) };
        }

        private void AddAttachments()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Multiselect = true, Title = "첨부할 파일" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Paths already in the list are skipped, so the same file is not attached twice.
                foreach (string f in dlg.FileNames)
                    if (!lstAttach.Items.Contains(f)) lstAttach.Items.Add(f);
            }
        }

        private async void Send()
        {
            if (txtBody.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "어떤 문제가 있었는지 적어 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBody.Focus();
                return;
            }
            // Disabled during the post so a second click cannot send the report again.
            btnSend.Enabled = false;
            state.Text = "보내는 중…";
            string err = await Report.SendAsync(AppInfo.Site + "/apps/pdfmns/report", txtBody.Text, txtMail.Text.Trim(),
                Report.Info(settings, fails), lstAttach.Items.Cast<string>().ToList(), cts.Token);
            // The form may have been closed while awaiting; touching its controls after that would
            // fail.
            if (IsDisposed) return;
            state.Text = "";
            btnSend.Enabled = true;
            if (err == null)
            {
                MessageBox.Show(this, "보냈습니다. 알려 주셔서 고맙습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            else MessageBox.Show(this, "보내지 못했습니다.\n" + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling before the base close lets an awaited send end early; Send then sees
            // IsDisposed and stops.
            cts.Cancel();
            base.OnFormClosing(e);
        }
    }
}
