/*
 * Builds an XML payload from the values set on a PosSaman, sends it through a TTerminal over the
 * configured port, and picks up the terminal's reply through an event. A caller sets the
 * properties, calls SendDataToPos, then polls Complete. When the terminal raises XMLReceived, the
 * handler stores the reply in the static returnArg and sets complete. Each transaction gets its
 * own TTerminal: the handler disposes and drops it, and SendDataToPos creates a new one when the
 * field is null.
 */
using System;
using SAMAN_PcToPos;
using System.Xml;
using System.Reflection;

namespace PosToPc
{
    public class PosSaman
    {

        /// <summary>
        /// Null from the moment a reply arrives until the next SendDataToPos, so TerminalSaman1 can
        /// return null between transactions.
        /// </summary>
        private TTerminal TerminalSaman;
        /// <summary>
        /// Each mablaqN pairs with printN. A non-empty mablaqN adds an ItemN/ValueN/PrintedN group
        /// and an AmountN element; an empty or null one adds nothing for that slot.
        /// </summary>
        private string mablaq1;
        private string print1;
        private string mablaq2;
        private string print2;
        private string mablaq3;
        private string print3;
        private string mablaq4;
        private string print4;
        /// <summary>
        /// Customer and factnum work like the mablaq slots, with their print flags going into
        /// Printed5 and Printed6.
        /// </summary>
        private string customer;
        private string printcustomer;
        private string factnum;
        private string printfact;
        /// <summary>
        /// Always written to the XML, so it must be set before sending; a null value throws inside
        /// CreateXML.
        /// </summary>
        private string totalFee;
        private string port;
        /// <summary>
        /// showMessage and confirmFlag are copied onto the terminal on every send, because the
        /// terminal may be a freshly created one.
        /// </summary>
        private bool showMessage;
        private bool confirmFlag;

        /// <summary>
        /// False while a send is pending and true once a reply has been stored in returnArg.
        /// </summary>
        private bool complete;

        public bool Complete
        {
            get { return complete; }
            set { complete = value; }
        }

        /// <summary>
        /// Static, so it is shared by every PosSaman instance and holds the last reply any of them
        /// received.
        /// </summary>
        public static XmlReceivedEventArgs returnArg;

        #region Properties

        public TTerminal TerminalSaman1
        {
            get { return TerminalSaman; }
            set { TerminalSaman = value; }
        }

        public string Mablaq1
        {
            get { return mablaq1; }
            set { mablaq1 = value; }
        }

        public string Print1
        {
            get { return print1; }
            set { print1 = value; }
        }

        public string Mablaq2
        {
            get { return mablaq2; }
            set { mablaq2 = value; }
        }

        public string Print2
        {
            get { return print2; }
            set { print2 = value; }
        }

        public string Mablaq3
        {
            get { return mablaq3; }
            set { mablaq3 = value; }
        }

        public string Print3
        {
            get { return print3; }
            set { print3 = value; }
        }

        public string Mablaq4
        {
            get { return mablaq4; }
            set { mablaq4 = value; }
        }

        public string Print4
        {
            get { return print4; }
            set { print4 = value; }
        }

        public string Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        public string Printcustomer
        {
            get { return printcustomer; }
            set { printcustomer = value; }
        }

        public string Factnum
        {
            get { return factnum; }
            set { factnum = value; }
        }

        public string Printfact
        {
            get { return printfact; }
            set { printfact = value; }
        }

        public string TotalFee
        {
            get { return totalFee; }
            set { totalFee = value; }
        }

        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        public bool ShowMessage
        {
            get { return showMessage; }
            set { showMessage = value; }
        }

        public bool ConfirmFlag
        {
            get { return confirmFlag; }
            set { confirmFlag = value; }
        }

        #endregion

        /// <summary>
        /// Creates the first terminal; later terminals are created by SendDataToPos after the reply
        /// handler has cleared the field.
        /// </summary>
        public PosSaman()
        {
            TerminalSaman = new TTerminal();
        }

        /// <summary>
        /// Returns the document as a single string with no XML declaration. Element order is fixed:
        /// all Item/Value/Printed groups, then Amount elements, then TotalFee and PrgVer. With only
        /// Mablaq1 and TotalFee set, ROOT holds Item1, Value1, Printed1, Amount1, TotalFee, PrgVer.
        /// </summary>
        private string CreateXML()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode rootNode = doc.CreateElement("ROOT");
            doc.AppendChild(rootNode);

            // mablaq
            if (!string.IsNullOrEmpty(Mablaq1))
            {
                XmlElement item1Node = doc.CreateElement("Item1");
                item1Node.InnerText = "مبلغ 1";
                rootNode.AppendChild(item1Node);
                XmlElement value1Node = doc.CreateElement("Value1");
                // Only Value1 is trimmed here; Value2 to Value4 keep their text as set.
                value1Node.InnerText = Mablaq1.Trim();
                rootNode.AppendChild(value1Node);
                XmlElement printed1Node = doc.CreateElement("Printed1");
                printed1Node.InnerText = Print1;
                rootNode.AppendChild(printed1Node);
            }

            if (!string.IsNullOrEmpty(Mablaq2))
            {
                XmlElement item2Node = doc.CreateElement("Item2");
                item2Node.InnerText = "مبلغ 2";
                rootNode.AppendChild(item2Node);
                XmlElement value2Node = doc.CreateElement("Value2");
                value2Node.InnerText = Mablaq2;
                rootNode.AppendChild(value2Node);
                XmlElement printed2Node = doc.CreateElement("Printed2");
                printed2Node.InnerText = Print2;
                rootNode.AppendChild(printed2Node);
            }

            if (!string.IsNullOrEmpty(Mablaq3))
            {
                XmlElement item3Node = doc.CreateElement("Item3");
                item3Node.InnerText = "مبلغ 3";
                rootNode.AppendChild(item3Node);
                XmlElement value3Node = doc.CreateElement("Value3");
                value3Node.InnerText = Mablaq3;
                rootNode.AppendChild(value3Node);
                XmlElement printed3Node = doc.CreateElement("Printed3");
                printed3Node.InnerText = Print3;
                rootNode.AppendChild(printed3Node);
            }

            if (!string.IsNullOrEmpty(Mablaq4))
            {
                XmlElement item4Node = doc.CreateElement("Item4");
                item4Node.InnerText = "مبلغ 4";
                rootNode.AppendChild(item4Node);
                XmlElement value4Node = doc.CreateElement("Value4");
                value4Node.InnerText = Mablaq4;
                rootNode.AppendChild(value4Node);
                XmlElement printed4Node = doc.CreateElement("Printed4");
                printed4Node.InnerText = Print4;
                rootNode.AppendChild(printed4Node);
            }

            // customer
            if (!string.IsNullOrEmpty(Customer))
            {
                XmlElement item5Node = doc.CreateElement("Item5");
                item5Node.InnerText = "نام مشتری";
                rootNode.AppendChild(item5Node);
                XmlElement value5Node = doc.CreateElement("Value5");
                value5Node.InnerText = Customer;
                rootNode.AppendChild(value5Node);
                XmlElement printed5Node = doc.CreateElement("Printed5");
                printed5Node.InnerText = Printcustomer;
                rootNode.AppendChild(printed5Node);
            }

            // factnum
            if (!string.IsNullOrEmpty(Factnum))
            {
                XmlElement item6Node = doc.CreateElement("Item6");
                item6Node.InnerText = "شماره فاکتور";
                rootNode.AppendChild(item6Node);
                XmlElement value6Node = doc.CreateElement("Value6");
                value6Node.InnerText = Factnum;
                rootNode.AppendChild(value6Node);
                XmlElement printed6Node = doc.CreateElement("Printed6");
                printed6Node.InnerText = Printfact;
                rootNode.AppendChild(printed6Node);
            }

            // amount
            if (!string.IsNullOrEmpty(Mablaq1))
            {
                XmlElement amount1Node = doc.CreateElement("Amount1");
                amount1Node.InnerText = Mablaq1.Replace(",",string.Empty).Trim();
                rootNode.AppendChild(amount1Node);
            }

            if (!string.IsNullOrEmpty(Mablaq2))
            {
                XmlElement amount2Node = doc.CreateElement("Amount2");
                amount2Node.InnerText = Mablaq2.Replace(",", string.Empty).Trim();
                rootNode.AppendChild(amount2Node);
            }

            if (!string.IsNullOrEmpty(Mablaq3))
            {
                XmlElement amount3Node = doc.CreateElement("Amount3");
                amount3Node.InnerText = Mablaq3.Replace(",", string.Empty).Trim();
                rootNode.AppendChild(amount3Node);
            }

            if (!string.IsNullOrEmpty(Mablaq4))
            {
                XmlElement amount4Node = doc.CreateElement("Amount4");
                amount4Node.InnerText = Mablaq4.Replace(",", string.Empty).Trim();
                rootNode.AppendChild(amount4Node);
            }

            XmlElement totalFeeNode = doc.CreateElement("TotalFee");
            // Stripped the same way as the AmountN values; the total is not computed from the
            // mablaq values.
            totalFeeNode.InnerText = TotalFee.Replace(",", string.Empty).Trim();
            rootNode.AppendChild(totalFeeNode);

            XmlElement prgVerNode = doc.CreateElement("PrgVer");
            prgVerNode.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            rootNode.AppendChild(prgVerNode);

            return doc.OuterXml;
        }

        /// <summary>
        /// Returns once the XML has been handed to the terminal, without waiting for the reply;
        /// completion is reported later through Complete and returnArg.
        /// </summary>
        public void SendDataToPos()
        {
            try
            {
                // The XML is built before any terminal work, so a missing TotalFee fails before
                // the port is touched.
                string xmlData = CreateXML();
                // Reset only after CreateXML succeeds; if it throws, Complete keeps its value from
                // the previous transaction.
                complete = false;
                if (TerminalSaman == null)
                {
                    TerminalSaman = new TTerminal();
                }
                TerminalSaman.ShowMessages = showMessage;
                TerminalSaman.ConfirmFlag = confirmFlag;
                // The port name comes from Port and is given to the terminal before the port is
                // opened.
                TerminalSaman.SetPort(port);
                TerminalSaman.OpenPort(); //baraye nesbate port
                // Subscribed before the XML is sent, so a reply raised during the send is not lost; the
                // handler below is where complete and returnArg get set for this transaction.
                TerminalSaman.XMLReceived += new EventHandler<XmlReceivedEventArgs>(TerminalSaman_XMLReceived);
                TerminalSaman.SendToCOM(xmlData);//baraye ersalle datai ke amade shode
            }
            catch (Exception ex)
            {
                // Callers get a plain Exception carrying the caught exception's message and its
                // inner exception.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Runs when the terminal raises XMLReceived. The terminal is disposed and nulled here, so
        /// the next SendDataToPos call builds a fresh TTerminal through the null check below.
        /// returnArg is set before complete, so a caller polling Complete reads this reply in
        /// returnArg once it turns true.
        /// </summary>
        void TerminalSaman_XMLReceived(object sender, XmlReceivedEventArgs e)
        {
            TerminalSaman.Dispose();
            TerminalSaman = null;
            returnArg = e;
            complete = true;
        }
    }
}
