/*
 * Drives merge, split, count and preview through the program's `--test` command line on small PDFs
 * made in a Work folder, each page given its own width. The exit code, the tab-separated log lines
 * and the page widths of the written files are checked, so page order and page selection show up
 * as a list of widths.
 */
using System.IO;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// Merge, split, count and preview as `--test` runs them.
    /// </summary>
    public class PdfJobTests
    {
        [Fact]
        public void MergeInNameOrderIntoSubFolder()
        {
            using (var w = new Work())
            {
                w.Pdf("b.pdf", 400);
                w.Pdf("a10.pdf", 300, 310);
                w.Pdf("a2.pdf", 200);
                // Name order compares digit runs as numbers, so a2 comes before a10 and both
                // before b; the output is named after the first file and, with save=subfolder,
                // lands in a folder of that name.
                Assert.Equal(0, w.Run("--test", "op=merge", "order=name", "save=subfolder", "log=L", "b.pdf", "a10.pdf", "a2.pdf"));
                Assert.Contains("OK\tmerge\tpages=4", w.Log);
                // Widths 200, then a10's 300 and 310 in their own order, then 400, trace the order
                // a2, a10, b.
                Assert.Equal(new double[] { 200, 300, 310, 400 }, Work.Widths(w.P("a2/a2_합침.pdf")));
            }
        }

        [Fact]
        public void MergeStopsAtAnEncryptedFile()
        {
            using (var w = new Work())
            {
                w.Pdf("a.pdf", 200);
                w.Locked("잠김.pdf");
                // One encrypted input fails the whole merge with exit code 1 and no pages; the log
                // names the file in the error text and again as bad, and no 합침 file is left
                // behind.
                Assert.Equal(1, w.Run("--test", "op=merge", "log=L", "a.pdf", "잠김.pdf"));
                Assert.Contains("FAIL\tmerge\tpages=0", w.Log);
                Assert.Contains("err=잠김.pdf: 암호 PDF\tbad=잠김.pdf", w.Log);
                Assert.Empty(Directory.GetFiles(w.Dir, "*합침*"));
            }
        }

        [Fact]
        public void SplitByRangesSkipsMissingPages()
        {
            using (var w = new Work())
            {
                w.Pdf("x.pdf", 101, 102, 103, 104, 105);
                // On a five-page file, part 9 is past the end and dropped, so out=range writes one
                // file per part that has pages: two, not three.
                Assert.Equal(0, w.Run("--test", "op=split", "how=range:1-2,4,9", "out=range", "log=L", "x.pdf"));
                Assert.Contains("out=x_1-2.pdf|x_4.pdf", w.Log);
                Assert.Equal(new double[] { 101, 102 }, Work.Widths(w.P("x_1-2.pdf")));
                Assert.Equal(new double[] { 104 }, Work.Widths(w.P("x_4.pdf")));
                Assert.Equal(2, Directory.GetFiles(w.Dir, "x_*").Length);
            }
        }

        [Fact]
        public void SplitRefusesABadRangeBeforeAnyFile()
        {
            using (var w = new Work())
            {
                w.Pdf("x.pdf", 101, 102, 103);
                // A range that counts down is refused with exit 1 before any split, and the log
                // carries the very text Validate returns for it.
                Assert.Equal(1, w.Run("--test", "op=split", "how=range:3-1", "log=L", "x.pdf"));
                Assert.Contains("FAIL\trange\terr=" + PageSelector.Validate("3-1"), w.Log);
                Assert.Empty(Directory.GetFiles(w.Dir, "x_*"));
            }
        }

        [Fact]
        public void CountGivesPagesOrTheReason()
        {
            using (var w = new Work())
            {
                w.Pdf("a.pdf", 100, 100, 100);
                w.Pdf("b.pdf", 100, 100, 100, 100, 100);
                w.Locked("locked.pdf");
                File.WriteAllText(w.P("broken.pdf"), "%PDF-1.4 not really");
                // The exit code 3 equals the number of files that could not be counted; each of
                // those still gets a COUNT line with -1 and its reason.
                Assert.Equal(3, w.Run("--test", "count", "log=L", "a.pdf", "b.pdf", "locked.pdf", "missing.pdf", "broken.pdf"));
                Assert.Contains("COUNT\ta.pdf\t3\n", w.Log);
                Assert.Contains("COUNT\tb.pdf\t5\n", w.Log);
                Assert.Contains("COUNT\tlocked.pdf\t-1\terr=암호 PDF", w.Log);
                Assert.Contains("COUNT\tmissing.pdf\t-1\terr=파일 없음", w.Log);
                Assert.Contains("COUNT\tbroken.pdf\t-1\terr=열 수 없는 PDF", w.Log);
            }
        }

        [Fact]
        public void PreviewRendersTheFirstPageInTheBox()
        {
            using (var w = new Work())
            {
                w.Pdf("p.pdf", 300);
                Assert.Equal(0, w.Run("--test", "preview=p.png", "log=L", "p.pdf"));
                Assert.Contains("PREVIEW OK\t180x240", w.Log);
                using (var bmp = new System.Drawing.Bitmap(w.P("p.png")))
                {
                    // The box drawn on the page is blue, the paper white.
                    Assert.Equal(System.Drawing.Color.FromArgb(0, 0, 255).ToArgb(), bmp.GetPixel(20, 20).ToArgb() | unchecked((int)0xFF000000));
                    // -1 is 0xFFFFFFFF as a signed int, opaque white, here near the far corner of
                    // the 180x240 image.
                    Assert.Equal(-1, bmp.GetPixel(170, 230).ToArgb());
                }
            }
        }
    }
}
