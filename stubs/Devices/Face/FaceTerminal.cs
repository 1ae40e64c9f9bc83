// Stand-in for a face terminal (FaceId, ST-Face 110/710): a loopback TCP server keeping a clock, a record log with
// pictures, users, work codes and statuses and the daylight-saving setting, and answering the text commands that the
// HwDevComm stand-in (stubs/HwDevComm) brings: each command and reply is a 4-byte little-endian length and UTF-8 text.
// Replies read Return(result="success" name="value" ...); dates are "yyyy-MM-dd HH:mm:ss" in the terminal's calendar.
// Command line: Devices face <port> [persian]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices.Face
{
    /// <summary>
    /// Keeps all its state in memory and answers one command at a time. The function that Attach
    /// returns gathers incoming bytes, cuts off each complete length-prefixed command, and runs
    /// Execute on it under a lock on Log. It sends back the reply with the same kind of prefix, so
    /// a command split over several reads waits until all of it has arrived, and a format,
    /// argument, null or index error becomes a "bad command" failure. Execute takes the name before
    /// the first parenthesis and the key="value" tokens from Pairs. Format and Parse pass dates
    /// through the Persian calendar when Persian is set, and the clock is kept as an offset from
    /// the system time, so setting it does not stop it.
    /// </summary>
    public class FaceTerminal : StandIn
    {
        public class Punch
        {
            public long Id;
            public string Name = "";
            public DateTime Time;
            /// <summary>How the user was checked: card, face, photo, finger, joined by '&amp;'.</summary>
            public string CheckType = "face";
            /// <summary>The picture taken, JPEG, or null; PictureType is face (success), photo (failure) or card.</summary>
            public byte[] Picture;
            public string PictureType = "face";
        }

        private static readonly Regex Token = new Regex("(\\w+)\\s*=\\s*\"([^\"]*)\"");
        private readonly PersianCalendar _persian = new PersianCalendar();
        private TimeSpan _clockOffset;

        /// <summary>Keeps and speaks its dates in the Persian calendar (years below 1800) instead of the Gregorian.</summary>
        public bool Persian { get; set; }
        public string Serial { get; set; } = "FT20240001";
        /// <summary>Firmware edition; its first five characters tell the model (1.007 710N, 1.004 and 1.100 110).</summary>
        public string Edition { get; set; } = "3.006.200";
        public int Capacity { get; set; } = 1000;
        public readonly List<Punch> Log = new List<Punch>();
        /// <summary>User id, then the user's tokens in order (id, name, calid, card_num, authority, ..., face_data...).</summary>
        public readonly SortedDictionary<long, List<KeyValuePair<string, string>>> Users = new SortedDictionary<long, List<KeyValuePair<string, string>>>();
        public readonly Dictionary<string, string> WorkCodes = new Dictionary<string, string>();
        public readonly Dictionary<string, string> WorkStatuses = new Dictionary<string, string>();
        /// <summary>Daylight saving: on, and its start and end ("MM-dd HH").</summary>
        public bool DayLight { get; set; }
        public string DayLightStart { get; set; } = "";
        public string DayLightEnd { get; set; } = "";

        public DateTime Clock
        {
            get { return DateTime.Now + _clockOffset; }
            set { _clockOffset = value - DateTime.Now; }
        }

        public static void Run(string[] args)
        {
            new FaceTerminal { Persian = args.Contains("persian") }.Serve("face terminal", args.Length > 0 ? args[0] : "0");
        }

        public override Action<byte[]> Attach(Action<byte[]> send)
        {
            var received = new List<byte>();
            return bytes =>
            {
                received.AddRange(bytes);
                while (received.Count >= 4 && received.Count >= 4 + BitConverter.ToInt32(received.ToArray(), 0))
                {
                    int length = BitConverter.ToInt32(received.ToArray(), 0);
                    var command = Encoding.UTF8.GetString(received.GetRange(4, length).ToArray());
                    received.RemoveRange(0, 4 + length);
                    string reply;
                    try
                    {
                        lock (Log)
                            reply = Execute(command);
                    }
                    catch (Exception e) when (e is FormatException || e is ArgumentException || e is NullReferenceException || e is IndexOutOfRangeException)
                    {
                        reply = Fail("bad command");
                    }
                    var text = Encoding.UTF8.GetBytes(reply);
                    send(BitConverter.GetBytes(text.Length).Concat(text).ToArray());
                }
            };
        }

        /// <summary>Answers one command, e.g. GetEmployee(id="7"); Return(result="fail" ...) for what it cannot do.</summary>
        internal string Execute(string command)
        {
            int open = command.IndexOf('(');
            var name = open < 0 ? command.Trim() : command.Substring(0, open).Trim();
            var pairs = Pairs(command);
            Func<string, string> arg = key => pairs.FirstOrDefault(p => p.Key == key).Value;
            var reply = new StringBuilder();
            switch (name)
            {
                case "GetDeviceInfo":
                    reply.AppendFormat(" dev_id=\"{0}\" time=\"{1}\" edition=\"{2}\" max_faceregist=\"{3}\" real_faceregist=\"{4}\"", Serial, Format(Clock),
                        Edition, Capacity, Users.Values.Count(u => u.Any(p => p.Key == "face_data")));
                    break;
                case "SetDeviceInfo":
                    Clock = Parse(arg("time"));
                    break;
                case "GetRecord":
                    DateTime start = Parse(arg("start_time")), end = Parse(arg("end_time"));
                    var punches = Log.Where(p => p.Time >= start && p.Time <= end).ToList();
                    reply.AppendFormat(" total=\"{0}\"", punches.Count);
                    foreach (var p in punches)
                        reply.AppendFormat(" time=\"{0}\" id=\"{1}\" name=\"{2}\" check_type=\"{3}\"", Format(p.Time), p.Id, p.Name, p.CheckType);
                    break;
                case "DeleteAllRecord":
                    Log.Clear();
                    break;
                case "GetPictureName":
                    foreach (var p in Log.Where(p => p.Picture != null && p.PictureType == arg("type") && Format(p.Time).StartsWith(arg("time") ?? "-")))
                        reply.AppendFormat(" name=\"{0}\"", PictureName(p));
                    break;
                case "GetPicture":
                    var picture = Log.FirstOrDefault(p => p.Picture != null && PictureName(p) == arg("name"));
                    if (picture == null)
                        return Fail("no such picture");
                    reply.AppendFormat(" photo=\"{0}\"", Convert.ToBase64String(picture.Picture));
                    break;
                case "GetEmployeeID":
                    reply.AppendFormat(" total=\"{0}\"", Users.Count);
                    foreach (var id in Users.Keys)
                        reply.AppendFormat(" id=\"{0}\"", id);
                    break;
                case "GetEmployee":
                    List<KeyValuePair<string, string>> user;
                    if (!Users.TryGetValue(long.Parse(arg("id") ?? "-1"), out user))
                        return Fail("no such employee");
                    foreach (var p in user)
                        reply.AppendFormat(" {0}=\"{1}\"", p.Key, p.Value);
                    break;
                case "SetEmployee":
                    long userId;
                    if (!long.TryParse(arg("id"), out userId))
                        return Fail("id");
                    if (!Users.ContainsKey(userId) && Users.Count >= Capacity)
                        return Fail("memory full");
                    Users[userId] = pairs;
                    break;
                case "SetNameTable":
                    foreach (var p in pairs)
                    {
                        long key = long.Parse(p.Key);
                        if (!Users.ContainsKey(key))
                            Users[key] = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("id", p.Key) };
                        Users[key].RemoveAll(t => t.Key == "name");
                        Users[key].Insert(1, new KeyValuePair<string, string>("name", p.Value));
                    }
                    break;
                case "DeleteEmployee":
                    if (!Users.Remove(long.Parse(arg("id") ?? "-1")))
                        return Fail("no such employee");
                    break;
                case "DeleteAllEmployee":
                    Users.Clear();
                    break;
                case "GetDayLight":
                    if (DayLight)
                        reply.AppendFormat(" support=\"1\" start_time=\"{0}\" end_time=\"{1}\"", DayLightStart, DayLightEnd);
                    else
                        reply.Append(" info=\"daylight disabled\"");
                    break;
                case "SetDayLight":
                    DayLight = arg("support") == "1";
                    DayLightStart = arg("start_time");
                    DayLightEnd = arg("end_time");
                    break;
                case "SetWorkCode":
                case "SetWorkStatus":
                    if (pairs.Any(p => p.Value.Length > 12))
                        return Fail("name longer than 12");
                    foreach (var p in pairs)
                        (name == "SetWorkCode" ? WorkCodes : WorkStatuses)[p.Key] = p.Value;
                    break;
                case "ClearWorkCode":
                    WorkCodes.Clear();
                    break;
                default:
                    return Fail("unknown command");
            }
            return "Return(result=\"success\"" + reply + ")";
        }

        /// <summary>The key="value" tokens of a command, in order.</summary>
        internal static List<KeyValuePair<string, string>> Pairs(string command)
        {
            return Token.Matches(command).Cast<Match>().Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
        }

        internal static string Fail(string reason)
        {
            return "Return(result=\"fail\" reason=\"" + reason + "\")";
        }

        private static string PictureName(Punch p)
        {
            return p.Id + "_" + p.Time.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + p.PictureType + ".jpg";
        }

        /// <summary>A time as the terminal writes it, in its calendar.</summary>
        public string Format(DateTime time)
        {
            if (!Persian)
                return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3:HH:mm:ss}", _persian.GetYear(time), _persian.GetMonth(time), _persian.GetDayOfMonth(time), time);
        }

        private DateTime Parse(string text)
        {
            var f = text.Split('-', ' ', ':').Select(int.Parse).ToArray();
            return (Persian ? _persian : (Calendar)new GregorianCalendar()).ToDateTime(f[0], f[1], f[2], f[3], f[4], f[5], 0);
        }
    }
}
