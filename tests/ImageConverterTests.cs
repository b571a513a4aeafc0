/*
 * Checks ImageConverter.Convert against small solid-colour images made by Ui.Image by reading
 * single output pixels back. Fitting leaves a margin while cropping fills the frame, the margin is
 * transparent only for PNG, and an EXIF orientation tag turns the image before it is fitted.
 * Colours are compared with a tolerance, since JPEG output does not keep exact values.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Ookiku.Tests
{
    public class ImageConverterTests
    {
        private static Color PixelOf(string path, int x, int y)
        {
            using (var image = new Bitmap(path)) return image.GetPixel(x, y);
        }

        private static bool Near(Color expected, Color actual)
        {
            // Every channel, alpha included, must lie within 39 of the expected value; a
            // difference of exactly 40 fails.
            return new[] { expected.A - actual.A, expected.R - actual.R, expected.G - actual.G, expected.B - actual.B }.All(d => d > -40 && d < 40);
        }

        [Fact]
        public void FitLeavesAMarginAndCropFillsTheFrame()
        {
            string dir = Ui.Folder(), source = Ui.Image(Path.Combine(dir, "wide.png"), 40, 20, Color.Red);
            string fit = Path.Combine(dir, "fit.png"), crop = Path.Combine(dir, "crop.png");
            // The two calls differ only in the fifth argument. A 40 by 20 source fitted and
            // centred in 40 by 40 covers rows 10 to 29, so row 2 is margin and row 20 is image,
            // while the cropped output must be red even at row 2 and at the corner pixel (1, 38).
            ImageConverter.Convert(source, fit, 40, 40, false, "png", false, 92);
            ImageConverter.Convert(source, crop, 40, 40, true, "png", false, 92);
            Assert.True(Near(Color.White, PixelOf(fit, 20, 2)));
            Assert.True(Near(Color.Red, PixelOf(fit, 20, 20)));
            Assert.True(Near(Color.Red, PixelOf(crop, 20, 2)));
            Assert.True(Near(Color.Red, PixelOf(crop, 1, 38)));
        }

        [Fact]
        public void TheMarginIsTransparentOnlyInPng()
        {
            string dir = Ui.Folder(), source = Ui.Image(Path.Combine(dir, "wide.png"), 40, 20, Color.Blue);
            string png = Path.Combine(dir, "out.png"), jpg = Path.Combine(dir, "out.jpg");
            ImageConverter.Convert(source, png, 40, 40, false, "png", true, 92);
            ImageConverter.Convert(source, jpg, 40, 40, false, "jpg", true, 60);
            // With the seventh argument true the PNG margin has alpha 0, but JPEG has no alpha
            // channel, so the same margin comes out white and the file is still a real JPEG.
            Assert.Equal(0, PixelOf(png, 20, 2).A);
            Assert.True(Near(Color.Blue, PixelOf(png, 20, 20)));
            Assert.True(Near(Color.White, PixelOf(jpg, 20, 2)));
            Assert.True(Near(Color.Blue, PixelOf(jpg, 20, 20)));
            using (var image = Image.FromFile(jpg)) Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
        }

        [Fact]
        public void ExifOrientationSixTurnsAWideImageTall()
        {
            string dir = Ui.Folder(), plain = Ui.Image(Path.Combine(dir, "plain.jpg"), 40, 20, Color.Green);
            // An APP1 segment holding one little-endian IFD entry: tag 0x0112 (orientation), SHORT, 6.
            byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0 };
            byte[] jpeg = File.ReadAllBytes(plain);
            string source = Path.Combine(dir, "turned.jpg"), output = Path.Combine(dir, "out.png");
            // The segment goes straight after the two-byte start-of-image marker, ahead of the
            // rest of the original file.
            File.WriteAllBytes(source, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
            ImageConverter.Convert(source, output, 20, 40, false, "png", true, 92);
            // Turned to 20 by 40, the image fills the 20 by 40 frame, so rows 2 and 37 are both
            // green; left unturned it would fit as a 20 by 10 strip and those rows would be
            // margin.
            Assert.True(Near(Color.Green, PixelOf(output, 10, 2)));
            Assert.True(Near(Color.Green, PixelOf(output, 10, 37)));
        }
    }
}
