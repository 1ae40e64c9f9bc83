/*
 * Wraps a Suprema fingerprint scanner manager bound to a Windows form and offers start-up,
 * shutdown and single-capture calls. Start-up and shutdown return 0 on success, or -1 after
 * storing the SDK's error text in ScannerError. A capture uses the first scanner in the manager's
 * list and returns its image as BMP-encoded bytes, or null if the capture fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Suprema;
using PictureConverter;

namespace Suprema.BioScanner
{
    public class BioScanner
    {
        private UFScannerManager uFScannerManager;
        public string ScannerError;
        public Image FingerPrintImage;

        public BioScanner(System.Windows.Forms.Form CurrentForm)
        {
            uFScannerManager = new UFScannerManager(CurrentForm);
        }


        public int ScannerInitialize()
        {



            UFS_STATUS uFS_STATUS;
            uFS_STATUS = uFScannerManager.Init();
            if (uFS_STATUS == UFS_STATUS.OK)
                return 0;
            else
            {
                // Only failing paths write ScannerError, so an old message can remain after a
                // later success.
                UFScanner.GetErrorString(uFS_STATUS, out ScannerError);
                return -1;

            }



        }

        public int ScannerUnInitializee()
        {
            FingerPrintImage = null;

            UFS_STATUS uFS_STATUS;
            uFS_STATUS = uFScannerManager.Uninit();
            if (uFS_STATUS == UFS_STATUS.OK)
                return 0;
            else
            {
                UFScanner.GetErrorString(uFS_STATUS, out ScannerError);
                return -1;

            }

        }

        public byte[] CaptureSignle()
        {
            // Takes the first entry, so the manager must list at least one scanner.
            UFScanner uFScanner = uFScannerManager.Scanners[0];
            UFS_STATUS uFS_STATUS;
            uFS_STATUS = uFScanner.CaptureSingleImage();
            // Any status other than OK returns null without filling ScannerError.
            if (uFS_STATUS == UFS_STATUS.OK)
            {
                Bitmap fpBitmap;
            
                int fpResolution;
                uFScanner.GetCaptureImageBuffer(out fpBitmap, out fpResolution);
                Converter fpConverter = new Converter();
                return fpConverter.ImageToBayteArray(fpBitmap, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            else
                return null;


        }
    }
}
