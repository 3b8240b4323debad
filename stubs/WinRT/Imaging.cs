// Stand-in for Windows.Graphics.Imaging (WinRT, Windows only): System.Drawing decodes the image
// and hands out its pixels as Bgra8 rows.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Ignore }
    public enum ExifOrientationMode { IgnoreExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public class BitmapTransform
    {
    }

    public static class BitmapEncoder
    {
        public static Guid BmpEncoderId => ImageFormat.Bmp.Guid;
    }

    public class BitmapDecoder
    {
        private byte[] pixels;

        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }

        /// <summary>
        /// Decodes the image from the stream's current position.
        /// </summary>
        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            return Task.Run(() =>
            {
                using (var img = new Bitmap(stream.Data))
                {
                    var bd = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var buf = new byte[img.Width * img.Height * 4];
                        for (int y = 0; y < img.Height; y++) Marshal.Copy(bd.Scan0 + y * bd.Stride, buf, y * img.Width * 4, img.Width * 4);
                        return new BitmapDecoder { pixels = buf, PixelWidth = (uint)img.Width, PixelHeight = (uint)img.Height };
                    }
                    finally { img.UnlockBits(bd); }
                }
            });
        }

        /// <summary>
        /// Every argument is ignored in this stub: the pixels come back as decoded, Bgra8 with
        /// their alpha kept, whereas Windows applies the asked format, alpha mode and transform.
        /// </summary>
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
            BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode color)
        {
            return Task.FromResult(new PixelDataProvider(pixels));
        }
    }

    public class PixelDataProvider
    {
        private readonly byte[] data;

        internal PixelDataProvider(byte[] data)
        {
            this.data = data;
        }

        public byte[] DetachPixelData()
        {
            return data;
        }
    }
}
