/*
 * Captures through BioScanner and checks its error reporting. UFScannerManager.FailNext makes the
 * next scanner call return a failing status, which BioScanner turns into -1 or null with the
 * status text in ScannerError.
 */
using System.Drawing;
using PictureConverter;
using Suprema;
using Suprema.BioScanner;
using Xunit;

namespace Tests
{
    public class SupremaBioScannerTests
    {
        [Fact]
        public void CapturesOneFingerprintAsBmp()
        {
            var scanner = new BioScanner(null);
            Assert.Equal(0, scanner.ScannerInitialize());
            // The capture comes back as BMP bytes, starting with "BM", for a 160 by 200 image.
            byte[] bmp = scanner.CaptureSignle();
            Assert.Equal((byte)'B', bmp[0]);
            Assert.Equal((byte)'M', bmp[1]);
            using (Image image = new Converter().ByteArrayToImage(bmp))
                Assert.Equal(new Size(160, 200), image.Size);
            Assert.Equal(0, scanner.ScannerUnInitializee());
        }

        [Fact]
        public void FailingStatusGivesItsTextAndMinusOne()
        {
            var scanner = new BioScanner(null);
            UFScannerManager.FailNext = UFS_STATUS.ERROR;
            Assert.Equal(-1, scanner.ScannerInitialize());
            Assert.Equal("General error", scanner.ScannerError);
            // FailNext affects one call only, so the retry succeeds.
            Assert.Equal(0, scanner.ScannerInitialize());
            UFScannerManager.FailNext = UFS_STATUS.ERROR;
            Assert.Null(scanner.CaptureSignle());
            UFScannerManager.FailNext = UFS_STATUS.ERROR;
            // ScannerError is cleared here, so the text checked next comes from
            // ScannerUnInitializee alone.
            scanner.ScannerError = null;
            Assert.Equal(-1, scanner.ScannerUnInitializee());
            Assert.Equal("General error", scanner.ScannerError);
        }
    }
}
