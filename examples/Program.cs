using System;

namespace Examples
{
    /// <summary>Runs the example of one part: Examples.exe &lt;part&gt; [arguments].</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "efconnectiontools": return EFConnectionToolsExample.Run(args);
                case "pictureconverter": return PictureConverterExample.Run(args);
                default:
                    Console.WriteLine("usage: Examples.exe efconnectiontools|pictureconverter [arguments]");
                    return 1;
            }
        }
    }
}
