/*
 * Picks an example by its first argument and returns that example's exit code; each example gets
 * the whole argument array, part name included.
 */
using System;

namespace Examples
{
    /// <summary>Runs the example of one part: Examples.exe &lt;part&gt; [arguments].</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // No arguments give empty text, which, like any unknown name, prints the usage and
            // returns 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "axmssms": return AxMSSMSExample.Run(args);
                case "efconnectiontools": return EFConnectionToolsExample.Run(args);
                case "pictureconverter": return PictureConverterExample.Run(args);
                case "postopc": return PosToPcExample.Run(args);
                case "supremabioscanner": return SupremaBioScannerExample.Run(args);
                case "torletor": return TorleTorExample.Run(args);
                default:
                    Console.WriteLine("usage: Examples.exe axmssms|efconnectiontools|pictureconverter|postopc|supremabioscanner|torletor [arguments]");
                    return 1;
            }
        }
    }
}
