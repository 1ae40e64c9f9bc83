using System;
using AxMS_SMS;

namespace Examples
{
    /// <summary>Handlers on the MS SMS BAN control receive the container's events through the sink: axmssms.</summary>
    public static class AxMSSMSExample
    {
        public static int Run(string[] args)
        {
            using (var control = new AxMS_SMS_BAN())
            {
                control.OnClick += (s, e) => Console.WriteLine("OnClick from " + s.GetType().Name);
                control.OnAfterMonitorDpiChanged += (s, e) => Console.WriteLine("OnAfterMonitorDpiChanged " + e.oldDPI + " -> " + e.newDPI);
                control.OnKeyPress += (s, e) => { Console.WriteLine("OnKeyPress '" + (char)e.key + "', handler turns it upper case"); e.key = (short)char.ToUpper((char)e.key); };

                // The OCX calls its sink; without COM the example plays the OCX.
                var sink = new AxMS_SMS_BANEventMulticaster(control);
                sink.OnClick();
                sink.OnAfterMonitorDpiChanged(96, 144);
                short key = (short)'q';
                sink.OnKeyPress(ref key);
                Console.WriteLine("key handed back to the OCX: '" + (char)key + "'");
            }
            return 0;
        }
    }
}
