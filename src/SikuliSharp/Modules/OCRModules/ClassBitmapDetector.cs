/*
 * Finds a small bitmap inside a larger one by exact comparison of 32-bit ARGB pixel values,
 * without OpenCV, while tolerating a number of mismatched pixels that a percentage sets. GetPixels
 * flattens each bitmap into a gap-free row-major int array. Processed slides the small image over
 * every position, top to bottom and left to right, counts mismatches, and returns the
 * indexImage-th (zero-based) position that passes. It returns null on timeout or when too few
 * positions pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OCRModules
{
    // Поиск картинки попиксельным сравнением, без OpenCV
    public class ClassBitmapDetector : IDisposable
    {
        public MatchImageResult Processed(Bitmap bigBmp, Bitmap smallBmp, float percent, int indexImage, bool needCount, int maxTime)
        {
            int[] big = GetPixels(bigBmp);
            int[] small = GetPixels(smallBmp);
            int w = smallBmp.Width;
            int h = smallBmp.Height;
            int bigWidth = bigBmp.Width;
            // Сколько пикселей может не совпасть
            int allowed = small.Length - (int)Math.Ceiling(small.Length * percent / 100.0);
            int index = 0;
            Stopwatch watch = Stopwatch.StartNew();

            // If the template is wider or taller than the big image, the loop bounds go negative,
            // no position is tried, and the result is null.
            for (int y = 0; y <= bigBmp.Height - h; y++)
            {
                // maxTime is in seconds and is checked once per row of positions, so a row that
                // has started always finishes.
                if (watch.Elapsed.TotalSeconds > maxTime) return null;
                for (int x = 0; x <= bigWidth - w; x++)
                {
                    int mismatches = 0;
                    // Both inner loops stop as soon as mismatches exceed allowed, so a clearly
                    // wrong position costs only a few comparisons.
                    for (int sy = 0; sy < h && mismatches <= allowed; sy++)
                    {
                        int row = (y + sy) * bigWidth + x;
                        for (int sx = 0; sx < w && mismatches <= allowed; sx++)
                            if (big[row + sx] != small[sy * w + sx]) mismatches++;
                    }
                    // index counts passing positions in scan order, and overlapping positions each
                    // count; the post-increment makes indexImage 0 return the first one.
                    if (mismatches <= allowed && index++ == indexImage)
                        return new MatchImageResult { Rect = new Rectangle(x, y, w, h) };
                }
            }

            return null;
        }

        private static int[] GetPixels(Bitmap bitmap)
        {
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // LockBits converts to 32bppArgb, so each pixel is one int whatever the bitmap's own
            // format.
            BitmapData data = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] pixels = new int[bitmap.Width * bitmap.Height];
                for (int y = 0; y < bitmap.Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width, bitmap.Width);
                return pixels;
            }
            finally
            {
                // Unlocks in finally, so the bitmap is released even if the copy throws.
                bitmap.UnlockBits(data);
            }
        }

        public void Dispose()
        {
        }
    }
}
