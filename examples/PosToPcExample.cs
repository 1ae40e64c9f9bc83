using System;
using System.Threading;
using PosToPc;

namespace Examples
{
    /// <summary>Sends a payment request to the POS terminal on a serial port and prints its reply: postopc &lt;port, e.g. COM100&gt; [total].</summary>
    public static class PosToPcExample
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Examples.exe postopc <port> [total]");
                return 1;
            }
            string total = args.Length > 2 ? args[2] : "1,250,000";
            var pos = new PosSaman { Mablaq1 = total, Print1 = "1", Factnum = "4711", Printfact = "1", TotalFee = total, Port = args[1] };
            pos.SendDataToPos();
            Console.WriteLine("sent " + total + " to " + args[1]);
            for (int i = 0; i < 300 && !pos.Complete; i++)
                Thread.Sleep(100);
            Console.WriteLine(pos.Complete ? "reply: " + PosSaman.returnArg.Xml : "no reply");
            return pos.Complete ? 0 : 1;
        }
    }
}
