using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public static class ImageHelper
{
    /// <summary>
    /// Safely converts an image to JPEG with 24bpp format, 480x640 resolution, and 96 DPI.
    /// The image is scaled to fit, centered on a white background, and saved as JPEG.
    /// </summary>
    /// <param name="inputPath">Path to the input image (any format, e.g., PNG, BMP, JPEG).</param>
    /// <param name="outputPath">Path to save the output JPEG file.</param>
    /// <param name="targetWidth">Target width in pixels (default: 480).</param>
    /// <param name="targetHeight">Target height in pixels (default: 640).</param>
    /// <param name="dpi">Target DPI (default: 96).</param>
    /// <returns>True if conversion succeeds.</returns>
    /// <exception cref="Exception">Thrown if the input file does not exist or the conversion fails.</exception>
    public static bool ConvertToJpegSafe(string inputPath, string outputPath, int targetWidth = 480, int targetHeight = 640, float dpi = 96f)
    {
        // Only true is ever returned; every failure, including a missing input, reaches the caller
        // as a plain Exception carrying the original's full text, so callers cannot catch by
        // specific type.
        try
        {
            // Checked up front so a missing input fails before any output directory is created.
            if (!File.Exists(inputPath))
                throw new FileNotFoundException("Input file does not exist", inputPath);

            string outputDir = Path.GetDirectoryName(outputPath);
            // Skipped when outputPath has no directory part, such as a bare file name.
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);

            // Load image
            using (Image sourceImage = Image.FromFile(inputPath))
            {

                // Calculate resizing
                float widthRatio = (float)targetWidth / sourceImage.Width;
                float heightRatio = (float)targetHeight / sourceImage.Height;
                // The smaller ratio keeps the whole image inside the target with its aspect ratio.
                // Example: a 1000x1000 source gives ratios 0.48 and 0.64, so it is drawn at
                // 480x480.
                float scaleFactor = Math.Min(widthRatio, heightRatio);

                int newWidth = (int)(sourceImage.Width * scaleFactor);
                int newHeight = (int)(sourceImage.Height * scaleFactor);

                // Calculate centering
                int x = (targetWidth - newWidth) / 2;
                // For the example above, x = 0 and y = 80, leaving white bands above and below.
                // Truncation can leave one extra pixel of margin.
                int y = (targetHeight - newHeight) / 2;

                // Create target bitmap with 24bpp RGB
                using (Bitmap targetBitmap = new Bitmap(targetWidth, targetHeight, PixelFormat.Format24bppRgb))
                {
                    // Set resolution
                    targetBitmap.SetResolution(dpi, dpi);

                    // The background is cleared first so the margins outside the drawn area are
                    // white rather than the bitmap's initial contents.
                    using (Graphics graphics = Graphics.FromImage(targetBitmap))
                    {
                        // Clear background
                        graphics.Clear(Color.White);

                        // Set high-quality rendering
                        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                        // Draw resized and centered image
                        graphics.DrawImage(sourceImage, x, y, newWidth, newHeight);

                        // Save as JPEG
                        SaveAsJpeg(targetBitmap, outputPath);
                    }
                }
            }
            return true;

        }
        catch (Exception ex)
        {
            throw new Exception(ex.ToString());
        }
    }


    /// <summary>
    /// Returns null when no codec matches; SaveAsJpeg falls back to the default JPEG save in that
    /// case.
    /// </summary>
    private static ImageCodecInfo GetEncoder(ImageFormat format)
    {
        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
            {
                return codec;
            }
        }
        return null;
    }
    /// <summary>
    /// This method does no existence check and creates no directory. A missing input fails inside
    /// Image.FromFile and is rethrown as a plain Exception.
    /// </summary>
    public static bool ConvertToJpeg24(string inputPath, string outputPath, int targetWidth = 480, int targetHeight = 640, float dpi = 96f)
    {
        try
        {
            // Load image
            using (Image sourceImage = Image.FromFile(inputPath))
            {
                // Check if conversion is needed
                bool needsConversion = sourceImage.Width != targetWidth ||
                                      sourceImage.Height != targetHeight ||
                                      Math.Abs(sourceImage.HorizontalResolution - dpi) > 0.1f ||
                                      Math.Abs(sourceImage.VerticalResolution - dpi) > 0.1f ||
                                      sourceImage.PixelFormat != PixelFormat.Format24bppRgb;

                // Only an exact size, a resolution within 0.1 DPI on both axes and a 24bpp format
                // skip the redraw. Even then the source is re-encoded as JPEG, not copied.
                if (!needsConversion)
                {
                    // No changes needed, save original as JPEG
                    SaveAsJpeg(sourceImage, outputPath);
                    return true;
                }

                // Create target bitmap
                using (Bitmap targetBitmap = new Bitmap(targetWidth, targetHeight, PixelFormat.Format24bppRgb))
                {
                    // Unlike ConvertToJpegSafe, the image is stretched over the full target with
                    // no centering or background, so the aspect ratio changes whenever it differs
                    // from the target's.
                    using (Graphics graphics = Graphics.FromImage(targetBitmap))
                    {
                        // Set resolution
                        targetBitmap.SetResolution(dpi, dpi);

                        // Set high-quality rendering
                        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                        // Draw resized image
                        graphics.DrawImage(sourceImage, 0, 0, targetWidth, targetHeight);

                        // Save as JPEG
                        SaveAsJpeg(targetBitmap, outputPath);
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.ToString());
        }
    }

    private static void SaveAsJpeg(Image image, string outputPath)
    {
        ImageCodecInfo jpegCodec = GetEncoder(ImageFormat.Jpeg);
        if (jpegCodec != null)
        {
            EncoderParameters encoderParams = new EncoderParameters(1);
            // The Quality parameter takes a long value on a 0-100 scale.
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L); // High quality
            image.Save(outputPath, jpegCodec, encoderParams);
        }
        else
        {
            // Saves with the encoder's default quality.
            image.Save(outputPath, ImageFormat.Jpeg); // Fallback to default
        }
    }
}
