/*
 * Reads a picture file into a row-major RGBA byte buffer, four bytes per pixel, and wraps it in an
 * RgbaImage. On Windows it reads through System.Drawing with LockBits. Elsewhere it uses an Eto
 * bitmap and reads one pixel at a time. Only the Windows path reads a resolution from the file.
 */
using System.Runtime.InteropServices;
using Rhino.Runtime;
using RhinoOutline.Core;
using Eto.Drawing;

namespace RhinoOutline {
    /// Reads a picture file into a 4-channel RGBA buffer.
    internal static class ImageLoader {
        /// Loads the picture and reports its approximate horizontal DPI when its metadata has one.
        public static RgbaImage Load(string path, out double dpi) {
            if (HostUtils.RunningOnWindows) return LoadGdi(path, out dpi);
            return LoadEto(path, out dpi);
        }

        static RgbaImage LoadGdi(string path, out double dpi) {
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(path)) {
                int width = bitmap.Width, height = bitmap.Height;
                // A horizontal resolution of 1 or less counts as missing and falls back to 96.
                dpi = bitmap.HorizontalResolution > 1f ? bitmap.HorizontalResolution : 96.0;
                // Requesting Format32bppArgb makes the locked data four bytes per pixel whatever
                // the file's own format, so the byte swap below holds for every input.
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try {
                    // Computed in long arithmetic so that large dimensions do not wrap around in
                    // int before the allocation.
                    byte[] rgba = new byte[4L * width * height];
                    byte[] row = new byte[4 * width];
                    for (int y = 0; y < height; y++) {
                        // Rows are addressed through Stride because rows in memory can be padded,
                        // and only the first 4 * width bytes of each row are taken.
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, 4 * width);
                        // GDI+ is BGRA in memory and the core's buffer is R, G, B, A.
                        for (int x = 0, i = 4 * y * width; x < width; x++, i += 4) {
                            rgba[i] = row[4 * x + 2];
                            rgba[i + 1] = row[4 * x + 1];
                            rgba[i + 2] = row[4 * x];
                            rgba[i + 3] = row[4 * x + 3];
                        }
                    }
                    return new RgbaImage(width, height, rgba);
                } finally {
                    // Unlocking in finally leaves the bitmap unlocked even when the copy throws,
                    // before the using block disposes it.
                    bitmap.UnlockBits(data);
                }
            }
        }

        static RgbaImage LoadEto(string path, out double dpi) {
            // This path never reads a resolution, so it always reports 96.
            dpi = 96.0;
            using (Bitmap bitmap = new Bitmap(path)) {
                BitmapData data = bitmap.Lock();
                try {
                    int width = bitmap.Width, height = bitmap.Height;
                    byte[] rgba = new byte[4L * width * height];
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++) {
                            // GetPixel is read per pixel, so the result does not depend on the
                            // bitmap's storage format.
                            Color color = data.GetPixel(x, y);
                            int i = 4 * (y * width + x);
                            rgba[i] = (byte)color.Rb;
                            rgba[i + 1] = (byte)color.Gb;
                            rgba[i + 2] = (byte)color.Bb;
                            rgba[i + 3] = (byte)color.Ab;
                        }
                    return new RgbaImage(width, height, rgba);
                } finally {
                    data.Dispose();
                }
            }
        }
    }
}
