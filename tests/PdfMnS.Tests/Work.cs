using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfMnS.Tests
{
    /// <summary>
    /// A folder of its own with made PDFs, and the program started from it as its users start it:
    /// a home of its own (settings, Mono's registry), the explorer.exe stand-in on PATH, and the
    /// site setting pointed at this machine.
    /// </summary>
    public sealed class Work : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pdfmns-" + Guid.NewGuid().ToString("N"));
        public const string Nowhere = "http://127.0.0.1:9";
        public string Site = Nowhere;
        private Process site;

        static Work()
        {
            // No test reaches the maker's site: in this process, as in the programs it starts, the
            // site setting points at this machine.
            Environment.SetEnvironmentVariable("PDFMNS_SITE", Nowhere);
        }

        public Work()
        {
            // The explorer.exe stand-in goes on PATH as the README puts it there.
            Directory.CreateDirectory(P("path"));
            File.WriteAllText(P("path/explorer.exe"), "#!/bin/sh\nexec mono \"" + Path.Combine(Bin, "explorer.exe") + "\" \"$@\"\n");
            Process.Start("chmod", "+x \"" + P("path/explorer.exe") + "\"").WaitForExit();
        }

        public string P(string name) => Path.Combine(Dir, name);

        public string Log => File.ReadAllText(P("L"));

        /// <summary>
        /// Pages of the given widths in points, so that their order can be read back.
        /// </summary>
        public string Pdf(string name, params double[] widths) => Make(name, null, widths);

        public string Locked(string name) => Make(name, "secret", 300);

        string Make(string name, string password, params double[] widths)
        {
            using (var doc = new PdfDocument())
            {
                foreach (double w in widths)
                {
                    PdfPage page = doc.AddPage();
                    page.Width = XUnit.FromPoint(w);
                    page.Height = XUnit.FromPoint(400);
                    using (XGraphics g = XGraphics.FromPdfPage(page)) g.DrawRectangle(XBrushes.Blue, 20, 20, w / 2, 100);
                }
                if (password != null) doc.SecuritySettings.UserPassword = password;
                doc.Save(P(name));
            }
            return P(name);
        }

        public static double[] Widths(string path)
        {
            using (PdfDocument d = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                return d.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)).ToArray();
        }

        public Process Start(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Dir,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["HOME"] = P("home");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = P("home/.config");
            psi.EnvironmentVariables["PATH"] = P("path") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["EXPLORER_LOG"] = P("explorer.log");
            psi.EnvironmentVariables["PDFMNS_SITE"] = Site;
            return Process.Start(psi);
        }

        /// <summary>
        /// Runs the program to its end and gives its exit code.
        /// </summary>
        public int Run(params string[] args)
        {
            using (Process p = Start(Path.Combine(Bin, "PdfMnS.exe"), args))
            {
                if (!p.WaitForExit(60000)) throw new TimeoutException("the program did not end");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Starts the site stand-in on a free loopback port and points Site at it.
        /// </summary>
        public void Serve(string version)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            site = Start(Path.Combine(Bin, "site.exe"), port.ToString(), version, P("reports"));
            site.StandardOutput.ReadLine();
            Site = "http://127.0.0.1:" + port;
        }

        public void StopServing()
        {
            site.Kill();
            site.WaitForExit();
        }

        public void Dispose()
        {
            if (site != null && !site.HasExited) StopServing();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
