using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BaskiDiz {
    /// <summary>
    /// Gives a photo the look of a scanned page: grey, with its levels stretched so the darkest
    /// few percent become black and the brightest few percent white.
    /// </summary>
    static class DocumentScanner {
        /// <summary>
        /// Share of the pixels at each end of the histogram that is pushed to pure black or white.
        /// </summary>
        const double Clip = 0.03;

        /// <summary>
        /// Returns a new bitmap of the same size; the source is left as it is.
        /// </summary>
        public static Bitmap Enhance(Bitmap source) {
            var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            var area = new Rectangle(0, 0, source.Width, source.Height);
            using (var g = Graphics.FromImage(result)) g.DrawImage(source, area);
            var data = result.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try {
                var pixels = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                var histogram = new int[256];
                for (int y = 0; y < data.Height; y++) for (int x = 0; x < data.Width; x++) {
                    int i = y * data.Stride + x * 4;
                    // Luma weights of BT.601; bytes are stored blue, green, red, alpha.
                    byte grey = (byte)((pixels[i + 2] * 299 + pixels[i + 1] * 587 + pixels[i] * 114) / 1000);
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = grey; histogram[grey]++;
                }
                long clip = (long)(Clip * data.Width * data.Height);
                int low = 0, high = 255; long seen = 0;
                while (low < 255 && (seen += histogram[low]) <= clip) low++;
                seen = 0;
                while (high > 0 && (seen += histogram[high]) <= clip) high--;
                // A flat image has no spread to stretch; it only turns grey.
                if (high > low) {
                    var map = new byte[256];
                    for (int v = 0; v < 256; v++) map[v] = (byte)Math.Max(0, Math.Min(255, (v - low) * 255 / (high - low)));
                    for (int y = 0; y < data.Height; y++) for (int x = 0; x < data.Width; x++) {
                        int i = y * data.Stride + x * 4;
                        pixels[i] = pixels[i + 1] = pixels[i + 2] = map[pixels[i]];
                    }
                }
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            } finally { result.UnlockBits(data); }
            return result;
        }
    }
}
