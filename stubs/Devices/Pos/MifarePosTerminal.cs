// Stand-in of a POS terminal that sells against the credit on Mifare cards, on the HDLC stand-in: its clock, terminal
// numbers, firmware, the sale records it keeps, the sector keys it reads cards with, the card on its reader, and the
// sale total and count that its sale limit bounds. Text replies carry the text; the others start with a status byte.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Devices.Hdlc;

namespace Devices.Pos
{
    /// <summary>
    /// Commands: A firmware, B group and terminal (4 digits each), D time (yyyyMMddHHmmss), E + time, O any records,
    /// M first record, N drop it, L + sector (2 digits) + A|B + key (12 hex), P reset the sale total, Y card UID, X card
    /// credit (4 bytes, high byte first), V + amount (8 digits) takes it from the card, W sale total (8 digits) and count (5).
    /// While the service menu is open, O, M and N get <see cref="ServiceOpen"/>.
    /// </summary>
    public class MifarePosTerminal : HdlcDevice
    {
        /// <summary>Status bytes: success, service menu open, and failed (no card, wrong key, no credit, no records...).</summary>
        public const byte Success = 0, ServiceOpen = 1, Failed = 2;

        private const string DefaultKey = "FFFFFFFFFFFF";
        private TimeSpan _clockOffset;
        private readonly Dictionary<int, string> _keys = new Dictionary<int, string>();

        public string Firmware { get; set; } = "POS 2.10";
        public int GroupId { get; set; } = 12;
        public int TerminalId { get; set; } = 34;
        public bool IsServiceOpen { get; set; }

        /// <summary>Sale records as the terminal sends them: UID (8 hex), yyyyMMddHHmmss, amount (8 digits).</summary>
        public Queue<string> Records { get; } = new Queue<string>();

        /// <summary>The card on the reader (null: none), its credit, the sector holding the credit and that sector's key.</summary>
        public uint? CardUid { get; set; }
        public long CardCredit { get; set; }
        public int CardSector { get; set; } = 1;
        public string CardKey { get; set; } = DefaultKey;

        /// <summary>Sales are refused once they would take the total past the limit, until P resets the total.</summary>
        public long SaleLimit { get; set; } = 10000000;
        public long TotalSale { get; private set; }
        public int SaleCount { get; private set; }

        public DateTime Now => DateTime.Now + _clockOffset;

        public MifarePosTerminal()
        {
            On((byte)'A', data => Text(Firmware));
            On((byte)'B', data => Text(GroupId.ToString("D4") + TerminalId.ToString("D4")));
            On((byte)'D', data => Text(Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
            On((byte)'E', data =>
            {
                DateTime time;
                if (!DateTime.TryParseExact(Arguments(data), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    return new[] { Failed };
                _clockOffset = time - DateTime.Now;
                return new[] { Success };
            });
            On((byte)'O', data => new[] { IsServiceOpen ? ServiceOpen : Records.Count > 0 ? Success : Failed });
            On((byte)'M', data => IsServiceOpen ? new[] { ServiceOpen } : Records.Count > 0 ? Text(Records.Peek()) : new[] { Failed });
            On((byte)'N', data =>
            {
                if (IsServiceOpen)
                    return new[] { ServiceOpen };
                if (Records.Count == 0)
                    return new[] { Failed };
                Records.Dequeue();
                return new[] { Success };
            });
            On((byte)'L', data =>
            {
                var text = Arguments(data);
                int sector;
                if (text.Length != 15 || !int.TryParse(text.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out sector)
                    || (text[2] != 'A' && text[2] != 'B') || !text.Substring(3).All(Uri.IsHexDigit))
                    return new[] { Failed };
                _keys[sector] = text.Substring(3).ToUpperInvariant();
                return new[] { Success };
            });
            On((byte)'P', data =>
            {
                TotalSale = 0;
                SaleCount = 0;
                return new[] { Success };
            });
            On((byte)'Y', data => CardUid == null ? new[] { Failed } : WithNumber(CardUid.Value));
            On((byte)'X', data => !CanReadCard() ? new[] { Failed } : WithNumber((uint)CardCredit));
            On((byte)'V', data =>
            {
                long amount;
                if (!long.TryParse(Arguments(data), NumberStyles.None, CultureInfo.InvariantCulture, out amount) || !CanReadCard()
                    || amount > CardCredit || TotalSale + amount > SaleLimit)
                    return new[] { Failed };
                CardCredit -= amount;
                TotalSale += amount;
                SaleCount++;
                Records.Enqueue(CardUid.Value.ToString("X8") + Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + amount.ToString("D8"));
                return new[] { Success };
            });
            On((byte)'W', data => new[] { Success }.Concat(Encoding.ASCII.GetBytes(TotalSale.ToString("D8") + SaleCount.ToString("D5"))).ToArray());
        }

        /// <summary>Command line: pos [port | serial], with a card of 50000 credit on the reader.</summary>
        public new static void Run(string[] args)
        {
            new MifarePosTerminal { CardUid = 0x1A2B3C4D, CardCredit = 50000 }.Serve("POS terminal", args.Length > 0 ? args[0] : "0");
        }

        /// <summary>The card's credit sector opens only with the key the terminal holds for it (by default the transport key).</summary>
        private bool CanReadCard()
        {
            string key;
            return CardUid != null && (_keys.TryGetValue(CardSector, out key) ? key : DefaultKey) == CardKey.ToUpperInvariant();
        }

        private static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static string Arguments(byte[] data)
        {
            return Encoding.ASCII.GetString(data, 1, data.Length - 1);
        }

        private static byte[] WithNumber(uint value)
        {
            return new[] { Success, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
