// Stand-in for Windows.Data.Pdf (WinRT, Windows only): pdfinfo reads the page count and page
// sizes, pdftoppm renders a page.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Size
    {
        public double Width, Height;
    }
}

namespace Windows.Data.Pdf
{
    public class PdfDocument
    {
        private readonly string path;

        private PdfDocument(string path, uint count)
        {
            this.path = path;
            PageCount = count;
        }

        public uint PageCount { get; }

        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return Task.Run(() =>
            {
                string info = Poppler.Text("pdfinfo", "\"" + file.Path + "\"");
                return new PdfDocument(file.Path, uint.Parse(Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value));
            });
        }

        public PdfPage GetPage(uint index)
        {
            uint n = index + 1;
            string info = Poppler.Text("pdfinfo", $"-f {n} -l {n} \"{path}\"");
            Match m = Regex.Match(info, @"size:\s+([\d.]+) x ([\d.]+)");
            double w = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            double h = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // A page turned a quarter is shown with its sides swapped.
            string rot = Regex.Match(info, @"rot:\s+(\d+)").Groups[1].Value;
            bool turned = rot == "90" || rot == "270";
            return new PdfPage(path, n, turned ? new Foundation.Size { Width = h, Height = w } : new Foundation.Size { Width = w, Height = h });
        }
    }

    public class PdfPage : IDisposable
    {
        private readonly string path;
        private readonly uint number;

        internal PdfPage(string path, uint number, Foundation.Size size)
        {
            this.path = path;
            this.number = number;
            Size = size;
        }

        public Foundation.Size Size { get; }

        /// <summary>
        /// Renders the page at the asked size and writes it into the stream in the asked format.
        /// </summary>
        public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
        {
            return Task.Run(() =>
            {
                byte[] png = Poppler.Run("pdftoppm", $"-f {number} -l {number} -singlefile -png -scale-to-x {options.DestinationWidth} -scale-to-y {options.DestinationHeight} \"{path}\"");
                using (var img = new Bitmap(new MemoryStream(png)))
                using (var flat = new Bitmap(img.Width, img.Height))
                using (var g = System.Drawing.Graphics.FromImage(flat))
                {
                    Windows.UI.Color c = options.BackgroundColor;
                    g.Clear(System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B));
                    g.DrawImage(img, 0, 0, img.Width, img.Height);
                    flat.Save(stream.Data, new ImageFormat(options.BitmapEncoderId));
                }
            });
        }

        /// <summary>
        /// Disposing does nothing in this stub: the page holds only the path and page number, and
        /// each render runs pdftoppm on the file anew.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
        public Guid BitmapEncoderId { get; set; }
    }

    /// <summary>
    /// Runs a poppler tool. Failures come out as Windows reports them: a password-protected file
    /// with 0x8007052B, any other file the tool can't read with E_FAIL.
    /// </summary>
    internal static class Poppler
    {
        public static string Text(string tool, string args)
        {
            return System.Text.Encoding.UTF8.GetString(Run(tool, args));
        }

        public static byte[] Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                Task<string> errTask = p.StandardError.ReadToEndAsync();
                var outp = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(outp);
                p.WaitForExit();
                string err = errTask.Result;
                if (err.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new COMException("The PDF is protected by a password.", unchecked((int)0x8007052B));
                if (p.ExitCode != 0) throw new COMException(tool + ": " + err.Trim(), unchecked((int)0x80004005));
                return outp.ToArray();
            }
        }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
    }
}
