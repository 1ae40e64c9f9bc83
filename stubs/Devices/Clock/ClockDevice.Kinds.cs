// Stand-in clock, the clock kinds' part: a restaurant clock's day meals, valid-card list and reserve answers (text
// protocol), a GPS collector's 23-byte records and configuration (HDLC), a card collector's text records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TorleTor;

namespace Devices.Clock
{
    /// <summary>
    /// Restaurant (text): RSTW opens the meals data (OK), RF: the company name, RD: the day (1 Sunday .. 7 Saturday; it
    /// starts the day's meals anew), then each meal i sends seven lines R&lt;i&gt;;text (name, three foods, two desserts,
    /// HHMM-HHMM), answered S1 OK .. S7 OK. AVLS starts a new valid-card list, AV=line adds a line, AWVL makes it the
    /// clock's; each OK. OR, the reserve code byte and the 32 display characters answer a card's reserve check: G.
    /// GPS collector (HDLC): records are the 14-byte records and the latitude and longitude (4 bytes each, signed
    /// millionths of a degree) and a zero byte; 49 gives the Mifare address (4 bytes). A card collector's text records
    /// hold the card's serial number in hexadecimal (8 digits) in place of the ID.
    /// </summary>
    public partial class ClockDevice
    {
        private readonly Dictionary<Punch, byte[]> _positions = new Dictionary<Punch, byte[]>();
        private List<string> _newValidCards = new List<string>();
        private int _day;

        public bool GpsCollector { get; set; }
        public int MifareAddress { get; set; }
        public bool CardCollector { get; set; }

        public string CompanyName { get; private set; }

        /// <summary>Each day's meals, each as its seven fields without padding.</summary>
        public Dictionary<DayOfWeek, List<string[]>> Meals { get; } = new Dictionary<DayOfWeek, List<string[]>>();

        public List<string> ValidCards { get; private set; } = new List<string>();
        public byte ReserveCode { get; private set; }
        public string ReserveMessage { get; private set; }

        /// <summary>Stores a GPS collector's record taken at a position (degrees).</summary>
        public void AddGpsRecord(long id, DateTime time, IOType ioType, double latitude, double longitude)
        {
            AddRecord(id, time, ioType);
            lock (_records)
                _positions[_records.Last()] = BitConverter.GetBytes((int)Math.Round(latitude * 1e6)).Concat(BitConverter.GetBytes((int)Math.Round(longitude * 1e6))).Concat(new byte[1]).ToArray();
        }

        private void AddKindCommands()
        {
            On(49, data => GpsCollector ? BitConverter.GetBytes(MifareAddress) : new[] { Error });
        }

        /// <summary>The 9 bytes after a GPS collector's record.</summary>
        private IEnumerable<byte> Position(Punch record)
        {
            byte[] position;
            return !GpsCollector ? new byte[0] : _positions.TryGetValue(record, out position) ? position : new byte[9];
        }

        /// <summary>The replies of the kinds' text commands, or null for another command.</summary>
        private IEnumerable<byte[]> AnswerKinds(string command)
        {
            if (CardCollector && command == "C")
            {
                var record = TextRecord(ReadPointer);
                return Text(record.Length == 0 ? record : "A00000" + _records[ReadPointer].Id.ToString("X8") + record.Substring(record.IndexOf('X')));
            }
            var meal = Regex.Match(command, @"^R(\d);(.*)$", RegexOptions.Singleline);
            if (meal.Success && _day > 0)
            {
                var meals = Meals[(DayOfWeek)(_day - 1)];
                var index = int.Parse(meal.Groups[1].Value) - 1;
                if (index == meals.Count)
                    meals.Add(new string[0]);
                if (index >= meals.Count || meals[index].Length == 7)
                    return Text("ERROR");
                meals[index] = meals[index].Concat(new[] { meal.Groups[2].Value.Trim() }).ToArray();
                return Text("S" + meals[index].Length + " OK");
            }
            if (command.StartsWith("RD:") && int.TryParse(command.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out _day) && _day >= 1 && _day <= 7)
            {
                Meals[(DayOfWeek)(_day - 1)] = new List<string[]>();
                return Text("OK");
            }
            if (command.StartsWith("RF:"))
                CompanyName = command.Substring(3).Trim();
            else if (command.StartsWith("AV="))
                _newValidCards.Add(command.Substring(3));
            else if (command == "AVLS")
                _newValidCards = new List<string>();
            else if (command == "AWVL")
                ValidCards = _newValidCards;
            else if (command.StartsWith("OR") && command.Length == 35)
            {
                ReserveCode = (byte)command[2];
                ReserveMessage = command.Substring(3);
                return Text("G");
            }
            else if (command != "RSTW")
                return null;
            return Text("OK");
        }
    }
}
