using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace TorleTor
{
    public class GPS : Device
    {
        public GPS(int portNumber)
        {
            // Serial link at 9600 baud with no parity on the given port.
            SetConnection(ConnectionFactory.CreateSerialConnection(portNumber, 9600, Parity.None));
            SetProtocol(ProtocolType.RS232, 1);
            _connection.Connect();
            ConstructorLog();
        }

        public GPS(Connection connection)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.RS485_GPS, 1);
            _connection.Connect();
            ConstructorLog();
        }

        private static void ConstructorLog()
        {
        }

        /// <summary>
        ///     This function read infirmation of all people who cards has been read by gps After the last call function GetRecords.
        /// </summary>
        public GPSRecord[] GetRecords()
        {
            // Each command is sent first and then "J" is sent to fetch the device's reply; this
            // order is kept in every method below.
            _connection.SendCommand("C");
            var retStr = _connection.SendCommandAndGetResult("J");
            // A null reply or one containing "no" means there are no new records, so null is
            // returned instead of an empty array.
            if (retStr == null || retStr.IndexOf("no")>-1)
                return null;
            try
            {
                var splits = retStr.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                // The device is expected to answer with exactly six lines; any other count returns
                // null instead of a partial list.
                if (splits.Length != 6)
                    return null;
                var records = new GPSRecord[6];
                int realCount = 0;
                for (int i = 0; i < 6; i++)
                {
                    // Records that fail to parse are skipped and the next one is written into the
                    // same slot, so only the first realCount entries hold valid records before the
                    // resize.
                    if (GPSRecord.TryParse(splits[i], out records[realCount]))
                        realCount++;
                }

                Array.Resize(ref records, realCount);
                return records;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception generated in GPS class, GetRecords method :" + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// If you call the function read records twice and a times not read between calls, function return no record and you should call this function and again read records.
        /// </summary>
        public bool IncreasePointer()
        {
            _connection.SendCommand("I");
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok")>-1)
                return true;
            return false;
        }

        /// <summary>
        /// With this function call you can start Gps.
        /// </summary>
        public bool StartGPS()
        {
            _connection.SendCommand("O");
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok")>-1)
                return true;
            return false;
        }

        /// <summary>
        /// With this function call you can stop Gps.
        /// </summary>
        public bool StopGPS()
        {
            _connection.SendCommand("F");
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok") > -1)
                return true;
            return false;
        }

        /// <summary>
        /// Set definite delay between two read records.
        /// </summary>
        /// <param name="second">Maximum value of delay is 255 second.</param>
        public bool SetDelay(short second)
        {
            if (second > 255)
                throw new Exception("حداکثر مقدار مجاز تاخیر 255 ثانیه است");
            _connection.SendCommand("D");
            // Delay goes to the device as two uppercase hex digits, so 30 becomes "1E" and 5
            // becomes "05"; negative values are not rejected here.
            var str = Convert.ToString(second, 16).ToUpper();
            str = str.PadLeft(2, '0');
            _connection.SendCommand(str);
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok")>-1)
                return true;
            return false;
        }

        /// <summary>
        /// Read the delay time between two records.
        /// </summary>
        /// <returns>If can't catch delay time of device, return negative one.</returns>
        public short ReadDelay()
        {
            _connection.SendCommand("E");
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok")>-1)
                return Convert.ToInt16(retStr.Substring(0, retStr.Length-2), 16);
            return -1;
        }

        /// <summary>
        /// call this function if you want Gps read definit card number, after call this function when card read devic doesn't save information of card and only call start buzzer.
        /// </summary>
        /// <param name="tag">Maximum number of valid value is 25565535.</param>
        public bool SetTag(int tag)
        {
            if (tag > 25565535 || tag % 100000 > 65535)
                throw new Exception("حداکثر شماره کارت مجاز 25565535 می باشد");
            // The number is split as decimal text, not as binary: the first 3 decimal digits go in
            // the high part and the last 5 in the low part, so each part must fit its 2 or 4 hex
            // digits (at most 255 and 65535).
            string tagStr = tag.ToString().PadLeft(8, '0');

            string newTagHigh = Convert.ToString(Convert.ToInt32(tagStr.Substring(0, 3)), 16).ToUpper();
            string newTagLow = Convert.ToString(Convert.ToInt32(tagStr.Substring(3, 5)), 16).ToUpper();

            // High part is padded to 2 hex digits and low part to 4, giving the 6-character tag
            // sent after "T"; for 12345678 the parts 123 and 45678 become "7B" and "B26E".
            newTagHigh = newTagHigh.PadLeft(2, '0');
            newTagLow = newTagLow.PadLeft(4, '0');
            
            _connection.SendCommand("T");
            _connection.SendCommand(newTagHigh + newTagLow);
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.IndexOf("ok")>-1)
                return true;
            return false;
        }

        /// <summary>
        /// Read card number that sets.
        /// </summary>
        /// <returns>If can't catch tag number, return negative one.</returns>
        public int ReadTag()
        {
            _connection.SendCommand("U");
            var retStr = _connection.SendCommandAndGetResult("J");
            if (retStr != null && retStr.Length >= 8 && retStr.IndexOf("ok") > -1)
                return Convert.ToInt32( Convert.ToInt32(retStr.Substring(0,2), 16).ToString() + Convert.ToInt32(retStr.Substring(2,4), 16).ToString("D5"));
            return -1;
        }

        /// <summary>
        /// Read records from definit file.
        /// </summary>
        /// <param name="pathOfFile">Path of saved text file that contain of records.</param>
        public static GPSRecord[] GetRecordsFromFile(string pathOfFile)
        {
            if (!File.Exists(pathOfFile))
                throw new Exception("مسیر فایل موجود نیست");
            var allRecords = File.ReadAllText(pathOfFile);

            try
            {
                var splits = allRecords.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var records = new GPSRecord[splits.Length];
                int realCount = 0;
                for (int i = 0; i < records.Length; i++)
                {
                    // Unparseable lines are skipped in the same way as in GetRecords, so the
                    // result may be shorter than the number of lines in the file.
                    if (GPSRecord.TryParse(splits[i], out records[realCount]))
                        realCount++;
                }

                Array.Resize(ref records, realCount);
                return records;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception generated in GPS class, GetRecordsFromFile method :" + Environment.NewLine + ex.Message);
                throw ex;
            }
        }
    }
}
