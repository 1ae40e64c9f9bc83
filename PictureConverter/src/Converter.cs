using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PictureConverter
{
    /// <summary>
    /// Image - Byte Array Converter
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Gives byte array of Image
        /// </summary>
        /// <param name="image">image object</param>
        /// <param name="format">format of this image</param>
        public byte[] ImageToBayteArray(Image image, ImageFormat format)
        {
            if (image == null)
            {
                throw new Exception("image Parameter can not be null ...!");
            }

            MemoryStream ms = new MemoryStream();
            image.Save(ms, format);
            // ToArray copies every written byte whatever the stream position, so no rewind is
            // needed.
            return ms.ToArray();
        }

        /// <summary>
        /// Gives Image of byte array
        /// </summary>
        /// <param name="imageArray">byte array of image</param>
        public Image ByteArrayToImage(byte[] imageArray)
        {
            // Null and empty arrays are rejected alike with a plain Exception.
            if (imageArray == null || imageArray.Length == 0)
            {
                throw new Exception("byte array length is zero ...!");
            }

            // The stream stays open on purpose, since GDI+ reads from it for the life of the
            // returned Image.
            return Image.FromStream(new MemoryStream(imageArray));
        }
    }
}
