/*
 * Shares the fonts, button styles and dialogs that the windows use, along with helpers to open
 * folders or web pages through Explorer. It also restarts Explorer on a worker thread and reports
 * the result, and shows the new-version notice built in code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfMnS
{
    /// <summary>
    /// 창들이 함께 쓰는 글꼴·단추·알림.
    /// </summary>
    internal static class Ui
    {
        const string Title = "Paperlane PDF Merge & Split";

        /// <summary>
        /// Created once and shared by all windows for the life of the program.
        /// </summary>
        public static readonly Font Font = new Font("Malgun Gothic", 9f);
        public static readonly Font Small = new Font("Malgun Gothic", 8f);
        public static readonly Font Bold = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        public static readonly Font BigBold = new Font("Malgun Gothic", 11f, FontStyle.Bold);

        public static void AutoScale(Form form)
        {
            // Forms are designed at 96 dpi and scaled to the screen's DPI.
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// 96 dpi 대비 배율.
        /// </summary>
        public static float DpiScale(Control c)
        {
            // At 144 dpi this returns 1.5.
            using (Graphics g = c.CreateGraphics()) return g.DpiX / 96f;
        }

        public static RoundButton AccentButton(string text)
        {
            return new RoundButton
            {
                Text = text,
                Size = new Size(132, 42),
                Font = BigBold,
                ForeColor = Color.White,
                BackColor = AppInfo.Accent,
                Border = AppInfo.AccentDark,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0)
            };
        }

        public static RoundButton OutlineButton(string text, int width)
        {
            return new RoundButton
            {
                Text = text,
                Size = new Size(width, 28),
                ForeColor = AppInfo.AccentDark,
                Border = AppInfo.Accent,
                Margin = new Padding(0, 0, 6, 0)
            };
        }

        /// <summary>
        /// 실행 중에는 멈춤 단추로, 끝나면 text로 되돌린다.
        /// </summary>
        public static void SetStopLook(RoundButton b, bool on, string text)
        {
            b.Text = on ? "멈춤" : text;
            b.BackColor = on ? AppInfo.Dim : AppInfo.Accent;
            b.Border = on ? AppInfo.Dim : AppInfo.AccentDark;
            // Needed because Border is a plain field and does not repaint by itself.
            b.Invalidate();
        }

        // 로고 그림은 아직 없다: 빈 자리.
        public static PictureBox LogoBox(ToolTip tip, int size)
        {
            PictureBox box = new PictureBox { Size = new Size(size, size), Margin = new Padding(0, 0, 10, 0), Anchor = AnchorStyles.Left };
            tip.SetToolTip(box, Title + " V" + AppInfo.VersionText);
            return box;
        }

        public static void OpenUrl(string url)
        {
            OpenFolders(new[] { url });
        }

        /// <summary>
        /// 폴더·주소를 탐색기로 연다. 못 열면 조용히 넘어간다.
        /// </summary>
        public static void OpenFolders(IEnumerable<string> dirs)
        {
            foreach (string d in dirs)
            {
                // The path is quoted so folders with spaces open; URLs from OpenUrl go through the
                // same explorer.exe call.
                try { Process.Start("explorer.exe", "\"" + d + "\""); }
                catch { }
            }
        }

        public static void MenuNotice(IWin32Window owner, string text)
        {
            MessageBox.Show(owner, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static async void RestartExplorer(Form owner)
        {
            owner.UseWaitCursor = true;
            // Runs on a pool thread with a wait cursor so the window keeps painting meanwhile.
            bool ok = await Task.Run(() => StoreMenu.RestartExplorer());
            // The owner may have closed while waiting; showing a message on it then would fail.
            if (owner.IsDisposed) return;
            owner.UseWaitCursor = false;
            if (ok) MenuNotice(owner, "탐색기를 다시 시작했습니다.\n다시 연 폴더 창: " + StoreMenu.LastReopen);
            else MessageBox.Show(owner, "탐색기를 다시 시작하지 못했습니다.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// 새 버전 안내. [받기]는 홈페이지 내려받기 페이지를 연다.
        /// </summary>
        public static void ShowNewVersion(IWin32Window owner, string version)
        {
            using (Form f = new Form())
            {
                AutoScale(f);
                f.Text = Title;
                f.Icon = AppInfo.AppIcon;
                f.Font = Font;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                // With no owner window, the dialog centres on the screen.
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.ClientSize = new Size(380, 140);
                Label msg = new Label
                {
                    Text = "새 버전(V" + version + ")이 있습니다.\n지금 쓰는 버전: V" + AppInfo.VersionText + "\n홈페이지에서 내려받아 바꿔 주세요.",
                    Font = Bold,
                    Location = new Point(20, 18),
                    Size = new Size(340, 64)
                };
                RoundButton get = AccentButton("받기");
                get.Bounds = new Rectangle(144, 92, 120, 34);
                get.Click += delegate { OpenUrl(AppInfo.Site + "/apps/pdfmns/"); f.Close(); };
                Button close = new Button { Text = "닫기", Bounds = new Rectangle(272, 92, 88, 34), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { msg, get, close });
                // Enter presses the get button and Esc closes; the using block disposes the form
                // after ShowDialog returns.
                f.AcceptButton = get;
                f.CancelButton = close;
                f.ShowDialog(owner);
            }
        }
    }
}
