/*
 * Resizes an image file to a fixed width and height and saves it as PNG or JPEG. Convert loads the
 * source, copies it into a bitmap, and corrects its EXIF orientation through ApplyOrientation. It
 * then scales the bitmap, centres it on a 32-bit ARGB canvas and passes the canvas to Save. Save
 * writes PNG directly and flattens every other format onto white for the JPEG encoder.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Ookiku {
    internal static class ImageConverter {
        public static void Convert(string source, string output, int width, int height, bool crop, string format, bool transparent, long quality) {
            using (Image raw = Image.FromFile(source))
            using (Bitmap input = new Bitmap(raw)) {
                // Orientation must be fixed before scaling, because a 90-degree rotation swaps
                // input.Width and input.Height.
                ApplyOrientation(raw, input);
                using (Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(result)) {
                    // The background stays transparent only for PNG with transparency requested,
                    // so any margins come out white otherwise.
                    g.Clear((transparent && format == "png") ? Color.Transparent : Color.White);
                    g.CompositingMode = CompositingMode.SourceOver;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Crop takes the larger ratio so the image covers the canvas and overflows,
                    // while fit takes the smaller ratio. For 400x200 into 100x100, crop gives 0.5,
                    // drawing 200x100 at x=-50, and fit gives 0.25, drawing 100x50 at y=25.
                    double scale = crop ? Math.Max((double)width / input.Width, (double)height / input.Height) : Math.Min((double)width / input.Width, (double)height / input.Height);
                    // Max keeps very small scales from producing a zero-size rectangle.
                    int drawWidth = Math.Max(1, (int)Math.Round(input.Width * scale));
                    int drawHeight = Math.Max(1, (int)Math.Round(input.Height * scale));
                    int x = (width - drawWidth) / 2;
                    int y = (height - drawHeight) / 2;
                    g.DrawImage(input, new Rectangle(x, y, drawWidth, drawHeight), 0, 0, input.Width, input.Height, GraphicsUnit.Pixel);
                    Save(result, output, format, quality);
                }
            }
        }

        private static void ApplyOrientation(Image raw, Bitmap bitmap) {
            try {
                // 0x0112 is the EXIF Orientation tag, and its values 2 to 8 are mapped to flips
                // and rotations below.
                if (!raw.PropertyIdList.Contains(0x0112)) return;
                int value = raw.GetPropertyItem(0x0112).Value[0];
                RotateFlipType flip = RotateFlipType.RotateNoneFlipNone;
                if (value == 2) flip = RotateFlipType.RotateNoneFlipX;
                else if (value == 3) flip = RotateFlipType.Rotate180FlipNone;
                else if (value == 4) flip = RotateFlipType.Rotate180FlipX;
                else if (value == 5) flip = RotateFlipType.Rotate90FlipX;
                else if (value == 6) flip = RotateFlipType.Rotate90FlipNone;
                else if (value == 7) flip = RotateFlipType.Rotate270FlipX;
                else if (value == 8) flip = RotateFlipType.Rotate270FlipNone;
                // Value 1 or any unlisted value leaves the flip as RotateNoneFlipNone. The empty
                // catch keeps the bitmap as loaded if reading the tag fails.
                bitmap.RotateFlip(flip);
            } catch {
            }
        }

        private static void Save(Bitmap image, string output, string format, long quality) {
            if (format == "png") {
                image.Save(output, ImageFormat.Png);
                return;
            }
            // JPEG has no alpha channel, so the canvas is drawn over opaque white first.
            using (Bitmap opaque = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(opaque)) {
                g.Clear(Color.White);
                g.DrawImageUnscaled(image, 0, 0);
                // First throws if no encoder has the JPEG format id.
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                using (EncoderParameters parameters = new EncoderParameters(1)) {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    opaque.Save(output, codec, parameters);
                }
            }
        }
    }
}
