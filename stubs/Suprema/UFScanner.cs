// Stand-in for the Suprema scanner SDK: the members BioScanner calls, over one simulated scanner that draws a fingerprint.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace Suprema
{
    public enum UFS_STATUS
    {
        OK = 0,
        ERROR = -1,
    }

    public class UFScannerManager
    {
        /// <summary>When not OK, the next call of Init, Uninit or CaptureSingleImage returns it (set by tests).</summary>
        public static UFS_STATUS FailNext = UFS_STATUS.OK;

        public readonly List<UFScanner> Scanners = new List<UFScanner>();

        public UFScannerManager(ISynchronizeInvoke owner)
        {
        }

        public UFS_STATUS Init()
        {
            UFS_STATUS status = Fault();
            if (status == UFS_STATUS.OK && Scanners.Count == 0)
                Scanners.Add(new UFScanner());
            return status;
        }

        public UFS_STATUS Uninit()
        {
            UFS_STATUS status = Fault();
            if (status == UFS_STATUS.OK)
                Scanners.Clear();
            return status;
        }

        internal static UFS_STATUS Fault()
        {
            UFS_STATUS status = FailNext;
            FailNext = UFS_STATUS.OK;
            return status;
        }
    }

    public class UFScanner
    {
        private const int Resolution = 500;
        private static readonly Random random = new Random();
        private Bitmap image;

        /// <summary>Captures a whorl of ridges 9 pixels apart (0.46 mm at 500 dpi) around a center that moves a little each time.</summary>
        public UFS_STATUS CaptureSingleImage()
        {
            UFS_STATUS status = UFScannerManager.Fault();
            if (status != UFS_STATUS.OK)
                return status;
            image = new Bitmap(160, 200);
            int cx, cy;
            lock (random)
            {
                cx = 70 + random.Next(20);
                cy = 90 + random.Next(20);
            }
            using (Graphics g = Graphics.FromImage(image))
            using (Pen ridge = new Pen(Color.Black, 4))
            {
                g.Clear(Color.White);
                for (int r = 4; r < 140; r += 9)
                    g.DrawEllipse(ridge, cx - r, cy - r * 5 / 4, 2 * r, r * 5 / 2);
            }
            return UFS_STATUS.OK;
        }

        public UFS_STATUS GetCaptureImageBuffer(out Bitmap bitmap, out int resolution)
        {
            bitmap = image;
            resolution = Resolution;
            return image == null ? UFS_STATUS.ERROR : UFS_STATUS.OK;
        }

        public static UFS_STATUS GetErrorString(UFS_STATUS status, out string text)
        {
            text = status == UFS_STATUS.OK ? "No error" : "General error";
            return UFS_STATUS.OK;
        }
    }
}
