/*
 * Tests run the real PdfMnS.exe through the Work helper, which builds a folder of PDFs whose page
 * widths mark each page, then read those widths back from the outputs.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// Explorer's right-click worker: one process per selected file, the first one takes them all.
    /// </summary>
    public class WorkerTests
    {
        [Fact]
        public void MergeOfFilesStartedTogetherMakesOneFileInNameOrder()
        {
            using (var w = new Work())
            {
                w.Pdf("c.pdf", 300);
                w.Pdf("a.pdf", 100, 101);
                w.Pdf("b10.pdf", 200);
                string exe = Path.Combine(Work.Bin, "PdfMnS.exe");
                // Three processes start at once, one file each, in the order c, a, b10, so the
                // merge must reorder pages by file name.
                var runs = new[] { "c.pdf", "a.pdf", "b10.pdf" }.Select(f => w.Start(exe, "--rc-merge", w.P(f))).ToList();
                foreach (var p in runs)
                {
                    Assert.True(p.WaitForExit(60000), "a worker did not end");
                    Assert.Equal(0, p.ExitCode);
                }
                // Widths 100, 101, 200, 300 mean a's pages, then b10's, then c's, saved under the
                // first name, a.
                Assert.Equal(new double[] { 100, 101, 200, 300 }, Work.Widths(w.P("a_합침.pdf")));
                // One merged file shows that a single worker took every file.
                Assert.Single(Directory.GetFiles(w.Dir, "*합침*"));
            }
        }

        [Fact]
        public void SplitIntoTheFirstFilesFolder()
        {
            using (var w = new Work())
            {
                w.Pdf("x.pdf", 100, 101);
                w.Pdf("y.pdf", 200);
                Assert.Equal(0, w.Run("--rc-split-sub", w.P("x.pdf"), w.P("y.pdf")));
                // Both inputs split into the folder named after x, one file per page, numbered
                // from 1.
                Assert.Equal(new[] { "x_1.pdf", "x_2.pdf", "y_1.pdf" }, Directory.GetFiles(w.P("x")).Select(Path.GetFileName).OrderBy(n => n));
                // x_2 holds x's second page, width 101.
                Assert.Equal(new double[] { 101 }, Work.Widths(w.P("x/x_2.pdf")));
            }
        }
    }
}
