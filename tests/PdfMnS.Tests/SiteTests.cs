/*
 * Runs the update check and the error report against a site the Work folder serves, whose address
 * each test hands to the program through PDFMNS_SITE.
 */
using System;
using System.IO;
using Xunit;

namespace PdfMnS.Tests
{
    /// <summary>
    /// The update check and the error report against the site stand-in.
    /// </summary>
    public class SiteTests
    {
        static string Check(Work w)
        {
            // Setting PDFMNS_SITE only around the call points the check at this test's site; the
            // finally resets it to Work.Nowhere even when the check throws.
            Environment.SetEnvironmentVariable("PDFMNS_SITE", w.Site);
            try { return UpdateCheck.NewerVersionAsync().GetAwaiter().GetResult(); }
            finally { Environment.SetEnvironmentVariable("PDFMNS_SITE", Work.Nowhere); }
        }

        [Fact]
        public void UpdateCheckNamesOnlyANewerVersion()
        {
            using (var w = new Work())
            {
                w.Serve("9.1.0.0");
                Assert.Equal("9.1.0.0", Check(w));
                w.StopServing();
                Assert.Null(Check(w));
                w.Serve(AppInfo.VersionText);
                Assert.Null(Check(w));
            }
        }

        [Fact]
        public void ReportCarriesTextAddressInfoAndFiles()
        {
            using (var w = new Work())
            {
                w.Serve("1.0.0.0");
                w.Pdf("a.pdf", 100);
                File.WriteAllText(w.P("b.txt"), "메모");
                string url = w.Site + "/apps/pdfmns/report";
                // Each attach= adds one file; the site stores the first report in folder 001 with
                // the text, the mail address, an info file with the version, and the files byte
                // for byte.
                Assert.Equal(0, w.Run("--test", "report=" + url, "body=합치기가 멈춰요", "mail=me@example.com", "attach=a.pdf", "attach=b.txt", "log=L"));
                Assert.Contains("REPORT OK", w.Log);
                string got = w.P("reports/001");
                Assert.Equal("합치기가 멈춰요", File.ReadAllText(Path.Combine(got, "body.txt")));
                Assert.Equal("me@example.com", File.ReadAllText(Path.Combine(got, "mail.txt")));
                Assert.Contains("version=" + AppInfo.VersionText, File.ReadAllText(Path.Combine(got, "info.txt")));
                Assert.Equal(File.ReadAllBytes(w.P("a.pdf")), File.ReadAllBytes(Path.Combine(got, "a.pdf")));
                Assert.Equal("메모", File.ReadAllText(Path.Combine(got, "b.txt")));

                w.StopServing();
                // With the server stopped the send fails with exit 1 and a REPORT FAIL line
                // holding the message the user sees.
                Assert.Equal(1, w.Run("--test", "report=" + url, "body=x", "log=L"));
                Assert.Contains("REPORT FAIL\t서버에 보내지 못했습니다", w.Log);
            }
        }
    }
}
