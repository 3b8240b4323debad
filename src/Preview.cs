/*
 * Opens PDFs through the Windows PDF API to count their pages and to render the first page as a
 * thumbnail, and turns failures into short reason texts. CountPagesAsync and RenderFirstAsync both
 * load through OpenAsync. When loading fails for a reason other than the ones ErrorText
 * recognises, counting falls back to PdfOps.CountPages on a pool thread. Rendering converts the
 * page to a BMP stream, then to BGRA pixels, then to a GDI+ bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace PdfMnS
{
    /// <summary>
    /// Windows.Data.Pdf 기반 미리보기 & 쪽 수(.NET Framework 4.8 확인됨).
    /// </summary>
    static class Preview
    {
        static async Task<PdfDocument> OpenAsync(string path)
        {
            // StorageFile.GetFileFromPathAsync needs an absolute path, so a relative path is first
            // resolved against the current directory.
            var f = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            return await PdfDocument.LoadFromFileAsync(f);
        }

        public static async Task<int> CountPagesAsync(string path)
        {
            try { return (int)(await OpenAsync(path)).PageCount; }
            catch (Exception ex)
            {
                string reason = ErrorText(ex);
                // These reasons describe the file's state rather than its structure, so they are
                // not retried with the fallback parser. They are wrapped in InvalidDataException,
                // and ErrorText passes its message through unchanged.
                if (reason == "암호 PDF" || reason == "파일 없음" || reason == "접근 권한 없음"
                                         || reason == "다른 프로그램이 사용 중") throw new InvalidDataException(reason, ex);

                // 포맷 이슈(손상 교차 참조 등) - Sharp 파서 폴백.
                try { return await Task.Run(() => CountBySharp(path)); }
                catch (Exception ex2) { throw new InvalidDataException(PdfOps.ErrorText(ex2), ex2); }
            }
        }
        static int CountBySharp(string path)
        {
            return PdfOps.CountPages(path);
        }

        /// <summary>
        /// boxW×boxH 안에 맞춰 렌더(BMP 파이프라인) → GDI+ Bitmap(Format32bppRgb).
        /// </summary>
        public static async Task<Bitmap> RenderFirstAsync(string path, int boxW, int boxH)
        {
            PdfDocument doc = await OpenAsync(path);
            using (var page = doc.GetPage(0))
            {
                // Math.Max(1, …) keeps a zero-sized page from causing a division by zero in the
                // scale below.
                double w = Math.Max(1, page.Size.Width), h = Math.Max(1, page.Size.Height);
                // The smaller ratio fits the whole page inside the box and keeps its aspect. For
                // example, 612×792 into 180×240 gives 180/612≈0.294 and 240/792≈0.303, so the
                // scale is 0.294 and the output is 180×233.
                double scale = Math.Min(boxW / w, boxH / h);
                // Rounding an extreme aspect ratio could give 0, so each side is kept at least 1
                // pixel.
                uint pw = (uint)Math.Max(1, Math.Round(w * scale));
                uint ph = (uint)Math.Max(1, Math.Round(h * scale));
                var opt = new PdfPageRenderOptions
                {
                    DestinationWidth = pw,
                    DestinationHeight = ph,
                    BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
                    BitmapEncoderId = BitmapEncoder.BmpEncoderId
                };
                using (var mem = new InMemoryRandomAccessStream())
                {
                    await page.RenderToStreamAsync(mem, opt);
                    // Rendering leaves the stream positioned at its end, so it must be rewound
                    // before decoding.
                    mem.Seek(0);
                    var decoder = await BitmapDecoder.CreateAsync(mem);
                    // Bgra8 with alpha ignored has the same byte order as Format32bppRgb (B, G, R,
                    // unused). Because of that, rows can be copied without conversion, and the
                    // empty transform keeps the decoded size.
                    var data = await decoder.GetPixelDataAsync(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                        new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
                        ColorManagementMode.DoNotColorManage);
                    byte[] buf = data.DetachPixelData();
                    int dw = (int)decoder.PixelWidth, dh = (int)decoder.PixelHeight;
                    var bmp = new Bitmap(dw, dh, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    var bd = bmp.LockBits(new Rectangle(0, 0, dw, dh),
                        System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    try
                    {
                        // The source rows are packed at dw*4 bytes each, but the GDI+ Stride can
                        // include padding. Each row is therefore copied to its own Scan0 +
                        // y*Stride offset.
                        for (int y = 0; y < dh; y++) Marshal.Copy(buf, y * dw * 4, bd.Scan0 + y * bd.Stride, dw * 4);
                    }
                    finally { bmp.UnlockBits(bd); }
                    // The caller owns the returned bitmap and must dispose it.
                    return bmp;
                }
            }
        }

        /// <summary>
        /// The checks run in order: an existing InvalidDataException reason first, then the known
        /// HRESULTs and exception types. Anything unrecognised gets the generic unreadable-PDF
        /// text.
        /// </summary>
        public static string ErrorText(Exception ex)
        {
            if (ex is InvalidDataException) return ex.Message;         // 이유 보존
            // HResult is a signed int, so the hex constants are compared through unchecked casts.
            int hr = ex.HResult;
            if (hr == unchecked((int)0x8007052B) || hr == unchecked((int)0x80070056)) return "암호 PDF";
            if (ex is FileNotFoundException || hr == unchecked((int)0x80070002) || hr == unchecked((int)0x80070003)) return "파일 없음";
            if (ex is UnauthorizedAccessException || hr == unchecked((int)0x80070005)) return "접근 권한 없음";
            if (hr == unchecked((int)0x80070020)) return "다른 프로그램이 사용 중";
            return "열 수 없는 PDF";
        }
    }
}
