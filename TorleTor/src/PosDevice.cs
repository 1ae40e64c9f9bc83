/*
 * Drives a point-of-sale terminal over a Connection by sending one-letter commands and decoding
 * the replies. Queries for the clock, terminal IDs, firmware and records use
 * SendCommandAndGetResult and cut fixed-width digit fields out of the returned text. Other
 * commands use SendCommandAndGetHdlcResult, and GetResultType reads the first reply byte as a
 * PosDeviceResult. Records are read with GetRecord and advanced with NextRecord, and both throw
 * HardwareException when the device answers ServiceOpen. Card commands hand the status back to the
 * caller, while SetDateTime, SetSectorKey and ResetDeviceSaleLimit throw on any status other than
 * Success.
 */
using System;
using System.Text;
using System.Globalization;

namespace TorleTor
{
    public class PosDevice : Device
    {
        public PosDevice(Connection connection, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
			// Connection and protocol are both set on the base device before Connect is called, so
			// the link is opened only once both are configured.
			this.SetConnection(connection);
			this.SetProtocol(ProtocolType.Hdlc, sourceAddress, destAddress, encryptionMode);
			_connection.Connect();
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create PosDevice Successfully.");
        }

        /// <summary>
        /// Defaults both addresses to 1 and turns encryption off.
        /// </summary>
        public PosDevice(Connection connection)
            :this(connection, 1,1, EncryptionMode.None)
        {
        }

        #region Device Interface

        public override DateTime GetDateTime()
        {
            string result = _connection.SendCommandAndGetResult('D'.ToString());
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }

            // The reply is read as yyyyMMddHHmmss, so a reply shorter than 14 characters makes
            // Substring throw.
            int yy = int.Parse(result.Substring(0, 4));
            int mm = int.Parse(result.Substring(4, 2));
            int dd = int.Parse(result.Substring(6, 2));
            int hh = int.Parse(result.Substring(8, 2));
            int nn = int.Parse(result.Substring(10, 2));
            int ss = int.Parse(result.Substring(12, 2));

            // A year above 1800 is taken as Gregorian; anything else is converted through
            // PersianCalendar, which throws if the fields are out of its range.
            if (yy > 1800)
            {
                return new DateTime(yy, mm, dd, hh, nn, ss, 0);
            }

            PersianCalendar pc = new PersianCalendar();
            return pc.ToDateTime(yy, mm, dd, hh, nn, ss, 0);
        }

        public override void SetDateTime(DateTime dateTime)
        {
            // Sends 'E' followed by the 14-digit yyyyMMddHHmmss form of the given value, always in
            // Gregorian digits.
            byte[] result = _connection.SendCommandAndGetHdlcResult(Encoding.GetEncoding(1252).GetBytes(string.Format("{0}{1:yyyyMMddHHmmss}", 'E', dateTime)));
            if (GetResultType(result) != PosDeviceResult.Success)
            {
                throw new HardwareException("Set DateTime Error");
            }
        }

        public bool GetTerminalInfo(out int groupId, out int terminalId)
        {
            string result = _connection.SendCommandAndGetResult('B'.ToString());
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }

            // The first 8 characters hold two 4-digit fields, group then terminal; non-digit text
            // makes int.Parse throw.
            groupId = int.Parse(result.Substring(0, 4));
            terminalId = int.Parse(result.Substring(4, 4));

            // Always true on return; failures surface only as exceptions.
            return true;
        }

        public override string GetFirmwareVersion()
        {
            string result = _connection.SendCommandAndGetResult('A'.ToString());
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }

            return result;
        }

        public override bool IsEmpty()
        {
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'O' });
            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);

            // ServiceOpen is checked first, so that status throws instead of counting as empty.
            if (result[0] == (byte)PosDeviceResult.ServiceOpen)
                throw new PosDeviceServiceIsOpenException("Please Close Service.");

            // Any status other than Success, including unknown codes, is reported as empty.
            return result[0] != (byte)PosDeviceResult.Success;
        }

        public override Record GetRecord()
        {
            string result = _connection.SendCommandAndGetResult('M'.ToString());
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }

            // The first reply character is compared with the numeric ServiceOpen code before the
            // reply is parsed as a record.
            if (result.Length > 0 && result[0] == (byte)PosDeviceResult.ServiceOpen)
                throw new HardwareException("Not In Dump Mode Error");
            PosDeviceRecord r;
            if (PosDeviceRecord.TryParse(result, out r) == false)
                throw new InvalidRecordException(result);
            return r;
        }

        public override void NextRecord()
        {
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'N' });
            if (GetResultType(result) != PosDeviceResult.Success)
            {
                // An empty reply never reaches this check, because GetResultType has already
                // thrown InvalidRecordException for it.
                if (result.Length != 0 && result[0] == (byte)PosDeviceResult.ServiceOpen)
                    throw new HardwareException("Not In Dump Mode Error");
                throw new HardwareException("NextRecord Error");
            }
        }
        #endregion

        #region Pos Device Specific Method
        public bool SetSectorKey(byte sectorNo, MifareDeviceKeyType keyType, string key)
        {
            // Only the length is checked here. For example, sector 5 with KeyA is sent as "L05A"
            // followed by the 12 key characters.
            if (key.Length != 12)
                throw new HardwareException("Invalid Key : Key(000000000000-FFFFFFFFFFFF)");
            byte[] data = Encoding.GetEncoding(1252).GetBytes(string.Format("{0}{1:D2}{2}{3}", 
                'L', 
                sectorNo, 
                keyType == MifareDeviceKeyType.KeyA ? 'A' : 'B',
                key));

            byte[] result = _connection.SendCommandAndGetHdlcResult(data);
            if (GetResultType(result) != PosDeviceResult.Success)
            {
                throw new HardwareException("Set Sector Key Error");
            }
            return true;
        }

        public bool ResetDeviceSaleLimit()
        {
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'P' });
            if (GetResultType(result) != PosDeviceResult.Success)
            {
                throw new HardwareException("Reset Device Sale Limit Error");
            }
            return true;
        }

        /// <summary>
        /// Null or empty replies throw, so callers can index packet[0] safely after this returns.
        /// </summary>
        static PosDeviceResult GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);
            return (PosDeviceResult)packet[0];
        }

        /// <summary>
        /// Joins each byte's two-digit hex form and parses the result. For example, bytes 12 34
        /// give "1234", which is 4660.
        /// </summary>
        static int HexToInt32(byte[] buffer, int index, int count)
        {
            string hexNum = string.Empty;
            for (int i = 0; i < count; i++)
                hexNum += buffer[index + i].ToString("X2");
            return int.Parse(hexNum, System.Globalization.NumberStyles.HexNumber);
        }

        public PosDeviceResult GetCardUId(out long uid)
        {
            uid = -1;
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'Y' });
            PosDeviceResult resultType = GetResultType(result);
            if (resultType == PosDeviceResult.Success)
                uid = (uint)HexToInt32(result, 1, 4);
            return resultType;
        }

        /// <summary>
        /// Uses the same reply layout as GetCardUId: a status byte, then four bytes read as an
        /// unsigned 32-bit value, with -1 left when the status is not Success.
        /// </summary>
        public PosDeviceResult GetCardCredit(out long uid)
        {
            uid = -1;
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'X' });
            PosDeviceResult resultType = GetResultType(result);
            if (resultType == PosDeviceResult.Success)
                uid = (uint)HexToInt32(result, 1, 4);
            return resultType;
        }

        public PosDeviceResult DecrementCredit(int value)
        {
            // The value is zero-padded to 8 ASCII digits, so 250 is sent as 'V' followed by
            // "00000250".
            string strValue = value.ToString().PadLeft(8, '0');
            byte[] bValue = Encoding.GetEncoding(1252).GetBytes(strValue);
            byte[] buffer = new byte[9];
            buffer[0] = (byte)'V';
            for (int i = 0; i < 8; i++)
                buffer[1 + i] = bValue[i];
            byte[] result = _connection.SendCommandAndGetHdlcResult(buffer);
            return GetResultType(result);
        }

        public PosDeviceResult GetSaleInfo(out long totalSale, out int saleCount)
        {
            totalSale = -1;
            saleCount = -1;
            byte[] result = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'W' });
            PosDeviceResult resultType = GetResultType(result);
            if (resultType == PosDeviceResult.Success)
            {
                // After the status byte, bytes 1 to 8 hold the total and bytes 9 to 13 hold the
                // count, both as ASCII decimal.
                totalSale = long.Parse(Encoding.GetEncoding(1252).GetString(result, 1, 8));
                saleCount = int.Parse(Encoding.GetEncoding(1252).GetString(result, 9, 5));
            }
            return resultType;
        }
        #endregion
    }
}
