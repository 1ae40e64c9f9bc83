// Stand-in for an E500/E512 clock terminal (TorleTor's EClock) on the HDLC stand-in: keeps a clock, a log, users with
// their fingerprint and face templates, daily and weekly schedules and the door, and answers EClock's text commands
// (UTF-8 in HDLC frames): Name(key="value" ...) -> Return(result="success" ...) or Return(result="fail" reason="...").
// Command line: Devices eclock [port | serial]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Devices.Hdlc;

namespace Devices.EClock
{
    /// <summary>
    /// The log and the user list go a page (<see cref="Page"/> entries) at a time from the index asked for. A user is kept
    /// as its tokens (id, name, ..., face_data..., finger_N...). Daily schedules 1..<see cref="DailyCount"/> hold
    /// start/end ranges; weekly schedules 1..<see cref="WeeklyCount"/> hold seven daily schedule indexes.
    /// </summary>
    public class E512Terminal : HdlcDevice
    {
        public const int Page = 4, DailyCount = 24, WeeklyCount = 8;

        public class Punch
        {
            public long Id;
            public string Name = "";
            public DateTime Time;
            /// <summary>In/out code (1 none, 2 enter, 3 exit, 4 leave, 5 mission) and verify code (1 finger, 3 card, 4 both, 8 face).</summary>
            public int Io = 2, Verify = 1;
        }

        private readonly Face.FaceTerminal _userTable = new Face.FaceTerminal();
        private TimeSpan _clockOffset;

        public E512Terminal()
        {
            Unknown = data =>
            {
                lock (Log)
                    return Encoding.UTF8.GetBytes(Execute(Encoding.UTF8.GetString(data)));
            };
        }

        public int Password { get; set; }
        public string Serial { get; set; } = "E512-0001";
        public string Model { get; set; } = "E512";
        public string Firmware { get; set; } = "Ver 6.60";
        /// <summary>Off while the PC has disabled the keypad and readers.</summary>
        public bool Enabled { get; set; } = true;
        /// <summary>The template that the sensor reads from the finger on it; null: no finger.</summary>
        public byte[] Finger { get; set; }
        public readonly List<Punch> Log = new List<Punch>();
        /// <summary>The users, kept and answered as the face terminal keeps them.</summary>
        public SortedDictionary<long, List<KeyValuePair<string, string>>> Users
        {
            get { return _userTable.Users; }
        }
        public readonly Dictionary<int, string> DailySchedules = new Dictionary<int, string>();
        public readonly Dictionary<int, string> WeeklySchedules = new Dictionary<int, string>();
        /// <summary>The delay (seconds) of each opening of the door.</summary>
        public readonly List<int> DoorOpenings = new List<int>();

        public DateTime Clock
        {
            get { return DateTime.Now + _clockOffset; }
            set { _clockOffset = value - DateTime.Now; }
        }

        public static void Run(string[] args)
        {
            new E512Terminal().Serve("E512 terminal", args.Length > 0 ? args[0] : "0");
        }

        private string Execute(string command)
        {
            var name = command.Substring(0, Math.Max(0, command.IndexOf('('))).Trim();
            var pairs = Face.FaceTerminal.Pairs(command);
            Func<string, string> arg = key => pairs.FirstOrDefault(p => p.Key == key).Value;
            Func<string, long> number = key => long.Parse(arg(key), CultureInfo.InvariantCulture);
            var reply = new StringBuilder();
            List<KeyValuePair<string, string>> user;
            switch (name)
            {
                case "Connect":
                    if (number("password") != Password)
                        return Face.FaceTerminal.Fail("wrong password");
                    break;
                case "GetDeviceInfo":
                    reply.AppendFormat(" serial=\"{0}\" model=\"{1}\" firmware=\"{2}\" time=\"{3}\" users=\"{4}\" fingerprints=\"{5}\" faces=\"{6}\" records=\"{7}\"",
                        Serial, Model, Firmware, Clock.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Users.Count,
                        Users.Values.Sum(u => u.Count(p => p.Key.StartsWith("finger_"))), Users.Values.Sum(u => u.Count(p => p.Key == "face_data")), Log.Count);
                    break;
                case "SetDeviceInfo":
                    Clock = DateTime.ParseExact(arg("time"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    break;
                case "EnableDevice":
                    Enabled = arg("enable") == "1";
                    break;
                case "GetRecord":
                    foreach (var p in Log.Skip((int)number("from")).Take(Page))
                        reply.AppendFormat(CultureInfo.InvariantCulture, " time=\"{0:yyyy-MM-dd HH:mm:ss}\" id=\"{1}\" name=\"{2}\" io=\"{3}\" verify=\"{4}\"", p.Time, p.Id, p.Name, p.Io, p.Verify);
                    break;
                case "DeleteAllRecord":
                    Log.Clear();
                    break;
                case "GetEmployeeList":
                    foreach (var u in Users.Values.Skip((int)number("from")).Take(Page))
                        reply.Append(Tokens(u.Where(p => arg("templates") == "1" || (p.Key != "face_data" && !p.Key.StartsWith("finger_")))));
                    break;
                case "GetEmployee":
                case "SetEmployee":
                case "DeleteEmployee":
                case "DeleteAllEmployee":
                    return _userTable.Execute(command);
                case "DeleteTemplate":
                    if (!Users.TryGetValue(number("id"), out user))
                        return Face.FaceTerminal.Fail("no such employee");
                    // A face template is the index-th face_data, a fingerprint template the finger_N of finger N.
                    var key = arg("type") == "face" ? "face_data" : "finger_" + arg("index");
                    var templates = user.Where(p => p.Key == key).ToList();
                    var index = key == "face_data" ? (int)number("index") : 0;
                    if (index >= templates.Count)
                        return Face.FaceTerminal.Fail("no such template");
                    user.Remove(templates[index]);
                    break;
                case "EnrollFinger":
                    if (!Users.TryGetValue(number("id"), out user))
                        return Face.FaceTerminal.Fail("no such employee");
                    if (Finger == null)
                        return Face.FaceTerminal.Fail("no finger");
                    user.RemoveAll(p => p.Key == "finger_" + arg("finger"));
                    user.Add(new KeyValuePair<string, string>("finger_" + arg("finger"), Convert.ToBase64String(Finger)));
                    reply.AppendFormat(" finger=\"{0}\"", arg("finger"));
                    break;
                case "GetDailySchedule":
                case "GetWeeklySchedule":
                case "SetDailySchedule":
                case "SetWeeklySchedule":
                    var daily = name.Contains("Daily");
                    var schedules = daily ? DailySchedules : WeeklySchedules;
                    var at = (int)number("index");
                    if (at < 1 || at > (daily ? DailyCount : WeeklyCount))
                        return Face.FaceTerminal.Fail("no such schedule");
                    if (name.StartsWith("Set"))
                        schedules[at] = Tokens(pairs.Where(p => p.Key != "index"));
                    else
                        reply.Append(schedules.ContainsKey(at) ? schedules[at] : daily ? "" : " days=\"0,0,0,0,0,0,0\"");
                    break;
                case "OpenDoor":
                    DoorOpenings.Add((int)number("delay"));
                    break;
                default:
                    return Face.FaceTerminal.Fail("unknown command");
            }
            return "Return(result=\"success\"" + reply + ")";
        }

        private static string Tokens(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            return string.Concat(pairs.Select(p => " " + p.Key + "=\"" + p.Value + "\""));
        }
    }
}
