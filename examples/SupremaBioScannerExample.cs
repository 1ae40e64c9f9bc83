/*
 * Initializes the scanner, captures one image as BMP bytes, optionally writes them to the file
 * named by args[1], then uninitializes and prints that result.
 */
using System;
using Suprema.BioScanner;

namespace Examples
{
    /// <summary>Captures one fingerprint from the (simulated) scanner as BMP bytes: supremabioscanner [file.bmp to write].</summary>
    public static class SupremaBioScannerExample
    {
        public static int Run(string[] args)
        {
            var scanner = new BioScanner(null);
            // Any non-zero result counts as failure, and the example stops before capturing.
            if (scanner.ScannerInitialize() != 0)
            {
                Console.WriteLine("initialize failed: " + scanner.ScannerError);
                return 1;
            }
            byte[] bmp = scanner.CaptureSignle();
            // A null capture is reported but still reaches uninitialize, and the exit code stays
            // 0.
            Console.WriteLine(bmp == null ? "capture failed" : "captured " + bmp.Length + " BMP bytes");
            if (bmp != null && args.Length > 1)
            {
                System.IO.File.WriteAllBytes(args[1], bmp);
                Console.WriteLine("written to " + args[1]);
            }
            Console.WriteLine("uninitialize: " + scanner.ScannerUnInitializee());
            return 0;
        }
    }
}
