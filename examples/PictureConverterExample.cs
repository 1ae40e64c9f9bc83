/*
 * Draws a small picture, turns it into PNG bytes with Converter, reads those bytes back into an
 * Image and reports both sizes, optionally saving the bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using PictureConverter;

namespace Examples
{
    /// <summary>Turns a drawn picture into PNG bytes and back: pictureconverter [file.png to write].</summary>
    public static class PictureConverterExample
    {
        public static int Run(string[] args)
        {
            var converter = new Converter();
            using (var bmp = new Bitmap(64, 32))
            {
                // The Graphics is disposed before the conversion, so the bitmap is encoded only
                // after all drawing on it is done.
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.FillEllipse(Brushes.Blue, 8, 4, 48, 24);
                }
                byte[] png = converter.ImageToBayteArray(bmp, ImageFormat.Png);
                Image back = converter.ByteArrayToImage(png);
                Console.WriteLine("PNG bytes: " + png.Length + ", read back as " + back.Width + "x" + back.Height);
                // args[1] is the optional output path; index 0 holds the part name.
                if (args.Length > 1)
                {
                    System.IO.File.WriteAllBytes(args[1], png);
                    Console.WriteLine("written to " + args[1]);
                }
            }
            return 0;
        }
    }
}
