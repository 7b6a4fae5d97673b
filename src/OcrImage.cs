/*
 * Loads an image, rescales it so its longer side is about 1950 pixels (enlarging at most
 * threefold), and places it on a canvas with a 24-pixel margin, saved as PNG. A non-negative
 * threshold also binarizes the image area by luminance, while a negative one skips that and makes
 * the margin black.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

public static class OcrImage
{
    public static void Prepare(string input, string output, int threshold)
    {
        using (Bitmap source = new Bitmap(input))
        {
            // A 650x400 source gives 1950/650 = 3, so 1950x1200, and a 3900-wide source gives 0.5.
            double scale = Math.Min(3.0, 1950.0 / Math.Max(source.Width, source.Height));
            int width = Math.Max(1, (int)(source.Width * scale));
            int height = Math.Max(1, (int)(source.Height * scale));
            using (Bitmap canvas = new Bitmap(width + 48, height + 48, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(canvas))
                {
                    graphics.Clear(threshold < 0 ? Color.Black : Color.White);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 24, 24, width, height);
                }
                if (threshold >= 0)
                {
                    Rectangle rect = new Rectangle(24, 24, width, height);
                    // Only the inner rectangle is locked, so the margin keeps its white fill.
                    BitmapData data = canvas.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        byte[] row = new byte[width * 4];
                        for (int y = 0; y < height; y++)
                        {
                            // Rows are addressed by Stride, which may exceed width*4 because of
                            // padding.
                            IntPtr ptr = IntPtr.Add(data.Scan0, y * data.Stride);
                            Marshal.Copy(ptr, row, 0, row.Length);
                            for (int x = 0; x < row.Length; x += 4)
                            {
                                // Bytes sit as blue, green, red, alpha in memory, so red is
                                // weighted 0.299, green 0.587 and blue 0.114.
                                int value = (row[x] * 114 + row[x + 1] * 587 + row[x + 2] * 299) / 1000;
                                // Pixels at or above the threshold turn black and darker ones
                                // white, which inverts brightness, and alpha is made opaque.
                                byte ocrValue = (byte)(value >= threshold ? 0 : 255);
                                row[x] = row[x + 1] = row[x + 2] = ocrValue;
                                row[x + 3] = 255;
                            }
                            Marshal.Copy(row, 0, ptr, row.Length);
                        }
                    }
                    finally
                    {
                        canvas.UnlockBits(data);
                    }
                }
                canvas.Save(output, ImageFormat.Png);
            }
        }
    }
}
