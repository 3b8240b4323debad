/*
 * Drives the program's forms on one shared background STA thread that runs a message loop, reached
 * through a hidden host form. Each test posts a call that opens a modal window plus a timer that,
 * while the window is up, inspects it, clicks its buttons or closes it, reading private fields by
 * reflection. The test thread waits for the modal call to return and then rethrows any failure
 * from either side. Settings and site addresses are pointed into the Work folder through
 * environment variables around each window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// The windows, driven as a person does. Mono's Windows Forms serves one UI thread a process,
    /// so every window here opens on the same one.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Static, so the UI thread starts once, when the class is first used, and serves every
        /// test in the class.
        /// </summary>
        static readonly Form Host = StartUiThread();

        static Form StartUiThread()
        {
            Form host = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                host = new Form();
                // Its handle lets the tests post work to this thread.
                IntPtr handle = host.Handle;
                // Set only after the handle exists, so no BeginInvoke on Host can come before the
                // thread is able to take it.
                ready.Set();
                // A message loop with no main form never ends by itself; IsBackground lets the
                // test process exit anyway.
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms wants a single-threaded apartment for its windows and dialogs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            return host;
        }

        /// <summary>
        /// Shows a window on the UI thread until it closes; each tick sees the windows that are open.
        /// </summary>
        static void Show(Action show, Action<Form[]> tick, int every = 300)
        {
            Exception failed = null;
            var done = new ManualResetEventSlim();
            Host.BeginInvoke((Action)(() =>
            {
                // Made on the UI thread, so its ticks come from the loop that the modal window
                // runs and keep firing while show() waits in ShowDialog.
                var t = new System.Windows.Forms.Timer { Interval = every };
                t.Tick += delegate
                {
                    // Host is left out so a tick sees only windows the test opened; an exception
                    // is kept, not thrown, since thrown inside the message loop it would not reach
                    // the test thread.
                    try { tick(Application.OpenForms.Cast<Form>().Where(f => f != Host).ToArray()); }
                    catch (Exception e) { failed = e; }
                };
                t.Start();
                try { show(); }
                catch (Exception e) { failed = e; }
                // Stopped once show returns, so the timer never fires into the windows of the next
                // test.
                t.Stop();
                done.Set();
            }));
            // Waits at most a minute, so a window that never closes fails the test instead of
            // hanging it.
            Assert.True(done.Wait(60000), "the window did not close");
            // Only the last failure, from show or from any tick, is rethrown, here on the test
            // thread.
            if (failed != null) throw failed;
        }

        static T Field<T>(object o, string name)
        {
            // Finds only private instance fields declared on the object's own type; an unknown
            // name gives null from GetField, and GetValue on that throws.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Click(Form form, string button)
        {
            // Posted, so that a message box it opens does not hold up the ticks.
            form.BeginInvoke((Action)(() => Field<RoundButton>(form, button).PerformClick()));
        }

        [Fact]
        public void MainWindowCountsAndMergesItsListInNameOrder()
        {
            using (var w = new Work())
            {
                w.Pdf("b.pdf", 400);
                w.Pdf("a10.pdf", 300, 301);
                w.Pdf("a2.pdf", 200);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", w.P("config"));
                var s = new Settings { Order = MergeOrder.Name, OpenFolder = false };
                s.SetSave(WorkMode.Merge, SaveMode.Fixed, w.P("out"));
                MainForm form = null;
                string status = null;
                bool started = false;
                Show(() =>
                {
                    // The files go in unsorted; the status text "PDF 3개 · 4쪽" shows the form has
                    // counted all three.
                    form = new MainForm(s, new[] { "b.pdf", "a10.pdf", "a2.pdf" }.Select(w.P));
                    form.ShowDialog();
                }, forms =>
                {
                    var jobs = Field<List<Job>>(form, "jobs");
                    status = Field<ToolStripStatusLabel>(form, "status").Text;
                    // Go is clicked only after the count is done, and started keeps it to one
                    // click; the window closes once every job is Done.
                    if (!started && status == "PDF 3개 · 4쪽")
                    {
                        started = true;
                        Click(form, "btnGo");
                    }
                    else if (started && jobs.All(j => j.State == JobState.Done)) form.Close();
                });
                // Cleared right after the window, as the other tests run in the same process.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);

                // Status was read on the last tick before the close, so it holds the text of the
                // finished merge.
                Assert.StartsWith("PDF 3개 → 1개로 합침 완료 (4쪽)", status);
                Assert.Equal(new double[] { 200, 300, 301, 400 }, Work.Widths(w.P("out/a2_합침.pdf")));
                // The name order chosen in Settings was written to the redirected settings file
                // when the window closed.
                Assert.Contains("Order=Name", File.ReadAllText(w.P("config/PdfMnS/settings.txt")));
            }
        }

        [Fact]
        public void MergeModeWindowKeepsTheSplitOutputPerRange()
        {
            using (var w = new Work())
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", w.P("config"));
                var s = new Settings { How = SplitHow.Range, Range = "1, 2-5", Out = SplitOut.Range };
                // The window closes on its first tick; just opening and closing it must still save
                // the split output choice, Range, to the settings file.
                Show(() => new MainForm(s, new string[0]).ShowDialog(), forms => forms.OfType<MainForm>().Single().Close());
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                Assert.Contains("Out=Range", File.ReadAllText(w.P("config/PdfMnS/settings.txt")));
            }
        }

        [Fact]
        public void ProgressWindowNamesAFileThatCameDuringTheMerge()
        {
            using (var w = new Work())
            {
                w.Pdf("a.pdf", 100);
                // A 1000-page file keeps the merge busy long enough for a file to be added while
                // it runs, and ticks every 10 ms catch that span.
                w.Pdf("big.pdf", Enumerable.Repeat(200.0, 1000).ToArray());
                w.Pdf("c.pdf", 300);
                ProgressForm form = null;
                string failed = null;
                bool added = false;
                Show(() =>
                {
                    form = new ProgressForm(new Settings { OpenFolder = false }, WorkMode.Merge, SaveMode.SameFolder, w.P("a.pdf"));
                    form.Add(w.P("big.pdf"));
                    form.ShowDialog();
                }, forms =>
                {
                    // The merge runs: its two files have left the queue and none is finished yet.
                    if (!added && Field<ConcurrentQueue<string>>(form, "queue").IsEmpty && Field<int>(form, "finished") == 0)
                    {
                        added = true;
                        // Added after the merge has taken its inputs, c cannot join this output,
                        // so it must come back as a failure in failBox.
                        form.Add(w.P("c.pdf"));
                    }
                    else if (Field<Button>(form, "btn").Text == "닫기")
                    {
                        failed = Field<TextBox>(form, "failBox").Text;
                        form.Close();
                    }
                }, 10);
                Assert.True(added);
                Assert.StartsWith("c.pdf: ", failed);
                // 1 + 1000 pages: c is not in the merged file.
                Assert.Equal(1001, Work.Widths(w.P("a_합침.pdf")).Length);
            }
        }

        [Fact]
        public void NewVersionDialogOpensTheDownloadPage()
        {
            using (var w = new Work())
            {
                string path = Environment.GetEnvironmentVariable("PATH");
                // The work folder's path directory goes first on PATH, so a program there is found
                // before the system's when the dialog opens the page; EXPLORER_LOG names the file
                // the opened address ends up in.
                Environment.SetEnvironmentVariable("PATH", w.P("path") + ":" + path);
                Environment.SetEnvironmentVariable("EXPLORER_LOG", w.P("explorer.log"));
                string text = null;
                Show(() => Ui.ShowNewVersion(null, "9.1.0.0"), forms =>
                {
                    Form dialog = forms.Single();
                    // All control texts are joined so the version is found whichever control shows
                    // it; clicking the accept button is what opens the download page.
                    text = string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text));
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Environment.SetEnvironmentVariable("PATH", path);
                Assert.Contains("새 버전(V9.1.0.0)", text);
                // The page is opened by another process, so the log is polled for up to about five
                // seconds.
                for (int i = 0; i < 50 && !File.Exists(w.P("explorer.log")); i++) Thread.Sleep(100);
                Assert.Equal(Work.Nowhere + "/apps/pdfmns/", File.ReadAllText(w.P("explorer.log")).Trim());
            }
        }

        [Fact]
        public void ReportDialogRefusesAnEmptyTextThenSendsWithTheFailures()
        {
            using (var w = new Work())
            {
                w.Serve("1.0.0.0");
                w.Pdf("a.pdf", 100);
                Environment.SetEnvironmentVariable("PDFMNS_SITE", w.Site);
                // step counts presses of 보내기: 0 before any, 1 after the empty send, 2 after the
                // filled one.
                int step = 0;
                bool refused = false;
                Show(() =>
                {
                    using (var dlg = new ReportForm(new Settings(), new[] { "안내문_11월.pdf: 암호 PDF" })) dlg.ShowDialog();
                }, forms =>
                {
                    var form = forms.OfType<ReportForm>().FirstOrDefault();
                    Form notice = forms.FirstOrDefault(f => !(f is ReportForm));
                    // Any other open form is the message box answering a send; at step 1 it must
                    // come while no reports folder exists, proving the empty text sent nothing.
                    if (notice != null)
                    {
                        // The answer to 보내기: the first time nothing was sent.
                        if (step == 1) refused = !Directory.Exists(w.P("reports"));
                        notice.Close();
                    }
                    else if (step == 0)
                    {
                        step = 1;
                        Click(form, "btnSend");
                    }
                    else if (step == 1)
                    {
                        step = 2;
                        // The text and the attachment go straight into the private controls, as a
                        // person would type and add them, before the second send.
                        Field<TextBox>(form, "txtBody").Text = "합치기가 멈춰요";
                        Field<ListBox>(form, "lstAttach").Items.Add(w.P("a.pdf"));
                        Click(form, "btnSend");
                    }
                });
                Environment.SetEnvironmentVariable("PDFMNS_SITE", Work.Nowhere);
                Assert.True(refused);
                Assert.Equal("합치기가 멈춰요", File.ReadAllText(w.P("reports/001/body.txt")));
                // The failure list given to the form reaches the report's info file as an error=
                // line.
                Assert.Contains("error=안내문_11월.pdf: 암호 PDF", File.ReadAllText(w.P("reports/001/info.txt")));
                Assert.True(File.Exists(w.P("reports/001/a.pdf")));
            }
        }
    }
}
