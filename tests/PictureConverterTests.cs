/*
 * Round-trips a 16 by 8 bitmap through Converter's byte arrays in BMP, PNG and JPEG, and checks
 * the exceptions raised for a null image and an empty array.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using PictureConverter;
using Xunit;

namespace Tests
{
    public class PictureConverterTests
    {
        [Fact]
        public void ImageRoundTripsThroughBmpPngAndJpeg()
        {
            var converter = new Converter();
            using (var bmp = new Bitmap(16, 8))
            {
                bmp.SetPixel(3, 2, Color.Red);
                foreach (var format in new[] { ImageFormat.Bmp, ImageFormat.Png, ImageFormat.Jpeg })
                {
                    byte[] bytes = converter.ImageToBayteArray(bmp, format);
                    using (var back = converter.ByteArrayToImage(bytes))
                    {
                        // The decoded image keeps the requested format's Guid and the original
                        // size.
                        Assert.Equal(format.Guid, back.RawFormat.Guid);
                        Assert.Equal(new Size(16, 8), back.Size);
                    }
                }
                // PNG is lossless, so pixel (3,2) keeps its exact red, whereas JPEG compression
                // could shift it.
                var png = (Bitmap)converter.ByteArrayToImage(converter.ImageToBayteArray(bmp, ImageFormat.Png));
                Assert.Equal(Color.Red.ToArgb(), png.GetPixel(3, 2).ToArgb());
            }
        }

        [Fact]
        public void NullImageAndEmptyArrayAreRefused()
        {
            var converter = new Converter();
            // Both failures raise a plain Exception and are matched by their exact message text.
            Assert.Equal("image Parameter can not be null ...!", Assert.Throws<Exception>(() => converter.ImageToBayteArray(null, ImageFormat.Png)).Message);
            Assert.Equal("byte array length is zero ...!", Assert.Throws<Exception>(() => converter.ByteArrayToImage(new byte[0])).Message);
        }
    }
}
