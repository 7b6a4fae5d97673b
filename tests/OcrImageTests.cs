/*
 * Checks that OcrImage.Prepare with -1 writes an enlarged copy of a saved red-and-blue bitmap that
 * keeps its colours and adds a black frame.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class OcrImageTests {
    [Fact]
    public void UnbinarizedCopyIsEnlargedWithColoursInPlaceAndBlackBorder() {
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        try {
            using (var capture = new Bitmap(1000, 500)) {
                using (Graphics graphics = Graphics.FromImage(capture)) {
                    graphics.Clear(Color.Blue);
                    graphics.FillRectangle(Brushes.Red, 0, 0, 500, 250);
                }
                capture.Save(input);
            }
            OcrImage.Prepare(input, output, -1);
            using (var prepared = new Bitmap(output)) {
                // Width is 1000 × 1.95 + 2 × 24 = 1998 and height is 500 × 1.95 + 48 = 1023.
                Assert.Equal(new Size(1998, 1023), prepared.Size);
                // The capture is scaled by 1.95 and drawn 24 pixels in.
                Assert.Equal(Color.Red.ToArgb(), prepared.GetPixel(511, 267).ToArgb());
                // Red ends at 24 + 500 × 1.95 = 999 across and 24 + 250 × 1.95 = 511.5 down, so
                // these points are blue.
                Assert.Equal(Color.Blue.ToArgb(), prepared.GetPixel(1500, 267).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), prepared.GetPixel(511, 780).ToArgb());
                // Each point lies in the 24-pixel frame, and y 1012 is below the image's last row,
                // 998.
                foreach (Point border in new[] { new Point(0, 0), new Point(10, 511), new Point(1000, 1012), new Point(1997, 1022) })
                    Assert.Equal(Color.Black.ToArgb(), prepared.GetPixel(border.X, border.Y).ToArgb());
            }
        } finally { File.Delete(input); File.Delete(output); }
    }
}
