using System;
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
    /// The main window, driven as a person does: files on its command line, then 합치기.
    /// </summary>
    public class WindowTests
    {
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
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
                string status = null;
                var ui = new Thread(() =>
                {
                    var form = new MainForm(s, new[] { "b.pdf", "a10.pdf", "a2.pdf" }.Select(w.P));
                    var tick = new System.Windows.Forms.Timer { Interval = 200 };
                    bool started = false;
                    tick.Tick += delegate
                    {
                        var jobs = Field<List<Job>>(form, "jobs");
                        if (!started && Field<ToolStripStatusLabel>(form, "status").Text == "PDF 3개 · 4쪽")
                        {
                            started = true;
                            Field<RoundButton>(form, "btnGo").PerformClick();
                        }
                        else if (started && jobs.All(j => j.State == JobState.Done))
                        {
                            status = Field<ToolStripStatusLabel>(form, "status").Text;
                            tick.Stop();
                            form.Close();
                        }
                    };
                    tick.Start();
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(ui.Join(60000), "the window did not finish");
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);

                Assert.StartsWith("PDF 3개 → 1개로 합침 완료 (4쪽)", status);
                Assert.Equal(new double[] { 200, 300, 301, 400 }, Work.Widths(w.P("out/a2_합침.pdf")));
                Assert.Contains("Order=Name", File.ReadAllText(w.P("config/PdfMnS/settings.txt")));
            }
        }
    }
}
