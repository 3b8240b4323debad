/*
 * Calls the program's rule classes directly, without starting the exe: PageSelector for range
 * checks, page groups and name order, PdfOps for merge, split and output folders, and Settings for
 * saving and loading. Merge and split get an IProgress that cancels at a chosen page, so a stop in
 * the middle of a run can be checked against the files left in the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// The rules the jobs rest on: ranges, page groups, name order, cancel and error texts, and
    /// the settings file.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("1-3, 5", true)]
        [InlineData("4", true)]
        [InlineData("", false)]
        [InlineData("3-1", false)]
        [InlineData("a", false)]
        [InlineData("0-2", false)]
        [InlineData("1-2-3", false)]
        [InlineData("1,,2", false)]
        public void RangeIsCheckedPartByPart(string range, bool ok)
        {
            // Validate gives null for a good range and an error text otherwise; the cases show
            // that 0, reversed bounds, two dashes and an empty part are each refused, while a
            // space after a comma is allowed.
            Assert.Equal(ok, PageSelector.Validate(range) == null);
        }

        [Theory]
        [InlineData("EveryPage", "Each", "", "1:1|2:2|3:3|4:4|5:5")]
        [InlineData("Odd", "Each", "", "1,3,5:홀수")]
        [InlineData("Even", "Page", "", "2:2|4:4")]
        [InlineData("Range", "Each", "1-2,4,9", "1,2,4:1-2,4")]
        [InlineData("Range", "Range", "1-2,4,9", "1,2:1-2|4:4")]
        [InlineData("Range", "Page", "4-9", "4:4|5:5")]
        public void GroupsFollowHowAndOutAndSkipMissingPages(string how, string @out, string range, string expected)
        {
            var s = new Settings { How = (SplitHow)Enum.Parse(typeof(SplitHow), how), Out = (SplitOut)Enum.Parse(typeof(SplitOut), @out), Range = range };
            // Each group prints as its pages, a colon and its file-name suffix, groups joined by
            // |; for 5 pages, Range with Range on "1-2,4,9" gives "1,2:1-2|4:4" as 9 drops out,
            // while Each puts all kept pages in one group whose suffix lists only the parts that
            // had pages.
            string got = string.Join("|", PageSelector.Groups(s, 5).Select(g => string.Join(",", g.Pages) + ":" + g.Suffix));
            Assert.Equal(expected, got);
        }

        [Fact]
        public void NamesSortWithNumbersAsNumbers()
        {
            var names = new[] { "b.pdf", "a10.pdf", "A2.pdf", "a2b.pdf", "a02.pdf", "문서1.pdf" }.ToList();
            // The expected order compares digit runs by value, 2 before 10, without regard to
            // case, and puts the Hangul name after every Latin one.
            names.Sort(PageSelector.CompareNames);
            Assert.Equal(new[] { "A2.pdf", "a02.pdf", "a2b.pdf", "a10.pdf", "b.pdf", "문서1.pdf" }, names);
        }

        /// <summary>
        /// Cancels the run when the given page is reported, as the stop button does midway.
        /// </summary>
        class StopAt : IProgress<OpProgress>
        {
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            private readonly int page;
            public StopAt(int page) { this.page = page; }
            /// <summary>
            /// Cancels only on an exact match of Done, so progress that skips that number never
            /// stops the run.
            /// </summary>
            public void Report(OpProgress p) { if (p.Done == page) Cts.Cancel(); }
        }

        [Fact]
        public void StoppedRunsLeaveNoHalfFile()
        {
            using (var w = new Work())
            {
                w.Pdf("a.pdf", 100, 101);
                w.Pdf("b.pdf", 102, 103);
                // Two files of two pages each, stopped when the third page is reported, which is
                // partway into the second file.
                var stop = new StopAt(3);
                OpResult m = PdfOps.Merge(new[] { w.P("a.pdf"), w.P("b.pdf") }, SaveMode.SameFolder, null, stop, stop.Cts.Token);
                // A canceled run is neither Ok nor blamed on a file, so BadFile stays null.
                Assert.True(m.Canceled && !m.Ok && m.BadFile == null);

                stop = new StopAt(1);
                var s = new Settings { How = SplitHow.Range, Range = "1,2", Out = SplitOut.Each };
                OpResult r = PdfOps.Split(w.P("a.pdf"), s, stop, stop.Cts.Token);
                Assert.True(r.Canceled && !r.Ok);
                // Only the two inputs remain, sorted by name for the compare, so neither stopped
                // run left an output behind.
                Assert.Equal(new[] { "a.pdf", "b.pdf" }, Directory.GetFiles(w.Dir, "*.pdf").Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void FailuresNameTheFileAndTheReason()
        {
            using (var w = new Work())
            {
                w.Pdf("a.pdf", 100);
                // The missing file comes second, after a readable one; still the Fixed out folder
                // is never made, and the error is the file name, a colon and the reason.
                OpResult m = PdfOps.Merge(new[] { w.P("a.pdf"), w.P("없음.pdf") }, SaveMode.Fixed, w.P("out"), null, CancellationToken.None);
                Assert.Equal("없음.pdf: 파일 없음", m.Error);
                Assert.Equal(w.P("없음.pdf"), m.BadFile);
                Assert.False(Directory.Exists(w.P("out")));

                w.Locked("locked.pdf");
                OpResult r = PdfOps.Split(w.P("locked.pdf"), new Settings(), null, CancellationToken.None);
                Assert.Equal("암호 PDF", r.Error);
                // Error holds the short reason for the user, while Detail keeps the underlying
                // message, here one that mentions a password.
                Assert.Contains("password", r.Detail);
            }
        }

        [Fact]
        public void OutputGoesBesideUnderOrIntoTheChosenFolder()
        {
            // The paths are only built, never touched, so the rule runs without files: SameFolder
            // keeps the file's folder, SubFolder adds one named after the file without .pdf, and
            // Fixed takes the given folder.
            string file = Path.Combine("/docs", "보고서.pdf");
            Assert.Equal("/docs", PdfOps.OutputDir(file, SaveMode.SameFolder, "/x"));
            Assert.Equal(Path.Combine("/docs", "보고서"), PdfOps.OutputDir(file, SaveMode.SubFolder, "/x"));
            Assert.Equal("/x", PdfOps.OutputDir(file, SaveMode.Fixed, "/x"));
        }

        [Fact]
        public void SettingsComeBackAndABrokenFileGivesDefaults()
        {
            using (var w = new Work())
            {
                string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                // Settings are found through XDG_CONFIG_HOME, so pointing it into the work folder
                // leaves the user's own settings file alone; the finally puts the old value back.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", w.P("config"));
                try
                {
                    var s = new Settings { Mode = WorkMode.Split, Range = "1-3", WinW = 900, WinMax = true };
                    s.SetSave(WorkMode.Split, SaveMode.Fixed, "/tmp/나눔");
                    s.Save();
                    Settings back = Settings.Load();
                    Assert.Equal(s.Describe(), back.Describe());
                    Assert.True(back.Mode == WorkMode.Split && back.WinW == 900 && back.WinMax);

                    // One appended line with an unknown How value makes the whole file count as
                    // broken: Load then returns every default, not a mix of saved and default
                    // values.
                    File.AppendAllText(w.P("config/PdfMnS/settings.txt"), "How=Sideways\n");
                    Assert.Equal(new Settings().Describe(), Settings.Load().Describe());
                }
                finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
            }
        }
    }
}
