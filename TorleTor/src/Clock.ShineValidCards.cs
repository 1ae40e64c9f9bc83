/*
 * Extends the Clock device with commands that work only over the HDLC protocol: enrolling a full
 * person record, switching PC control and device enable, reading and writing numeric and string
 * parameters, sending public and per-user messages, exchanging PC-check records and templates, and
 * moving whole files to and from the device. Most commands check the protocol, connect if needed,
 * clear pending input, send a command byte plus payload through _connection, and map a one-byte
 * reply to a result. SendFileToShineDevice uploads a file in three steps: an opening packet
 * carrying a daily password from GetCurrentPass, numbered data packets of up to 240 bytes, and a
 * closing packet. GetFile downloads a file as indexed, checksummed packets. The valid-card list is
 * stored in ValidList.bin as a fixed five-byte header plus five bytes per card; the
 * SendShineValidCards overloads build, upload and verify it, and ReadShineValidCards and
 * GetCurrentListString decode it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TorleTor.Enum;
using TorleTor.Utilities;

namespace TorleTor
{
    public partial class Clock : Device
    {
        /// <summary>
        /// Builds a single command-100 packet that holds the section, the employee fields, an
        /// optional personal image and every fingerprint template, then returns the device's
        /// verdict. The checks before the try block throw to the caller. Any failure inside the try
        /// block, such as an oversized length byte, a bad reply or a connection error, returns
        /// HdlcFullPersonItemResults.Error instead.
        /// </summary>
        public HdlcFullPersonItemResults AddFullPersonItem(SectionRecord section, EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // An employee with no templates throws here rather than returning Error. Template data
            // is required because its layout is taken from Templates[0] further down.
            if (employee.Templates.Count == 0)
                throw new Exception("No fingerprint exists.");
            // The limit counts string characters, not UTF-8 bytes, so multi-byte names can encode
            // to more than 199 bytes. The length prefix is a UInt16, so such names still fit.
            if (section.Name.Length > 199)
                throw new ArgumentException(string.Format("SectionRecord.Name must be less than {0}", 199));

            try
            {
                // Text fields are UTF-8 encoded. Each one is written after a length prefix whose
                // width differs by field: two bytes for names and one byte for the card id and
                // manager password.
                var sectionNameByte = System.Text.Encoding.UTF8.GetBytes(section.Name);
                var employeeNumberByte = BitConverter.GetBytes(employee.EmployeeId);
                var employeeNameByte = System.Text.Encoding.UTF8.GetBytes(employee.FirstName);
                var employeeFamilyByte = System.Text.Encoding.UTF8.GetBytes(employee.LastName);
                var employeeCardIdByte = System.Text.Encoding.UTF8.GetBytes(employee.CardId);
                var getIoImageByte = BitConverter.GetBytes(employee.GetIoImage);
                var managerByte = BitConverter.GetBytes(employee.Manager);
                var isIoAllowedByte = BitConverter.GetBytes(employee.IsIoAllowed);
                var managerPasswordByte = System.Text.Encoding.UTF8.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
                var isIsRelayAllowedByte = BitConverter.GetBytes(employee.IsRelayAllowed);
                var payload = new List<byte>();
                // BitConverter writes the UInt16 prefix in host byte order. For a section name of
                // 6 bytes, this emits 06 00 on a little-endian machine.
                payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(sectionNameByte.Length)));
                payload.AddRange(sectionNameByte);
                payload.AddRange(employeeNumberByte);
                payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employeeNameByte.Length)));
                payload.AddRange(employeeNameByte);
                payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employeeFamilyByte.Length)));
                payload.AddRange(employeeFamilyByte);
                // Convert.ToByte throws OverflowException when the card id (or, below, the manager
                // password) encodes to more than 255 bytes. The catch turns that into Error.
                payload.Add(BitConverter.GetBytes(Convert.ToByte(employeeCardIdByte.Length))[0]);
                payload.AddRange(employeeCardIdByte);
                payload.AddRange(getIoImageByte);
                payload.AddRange(managerByte);
                payload.AddRange(isIoAllowedByte);
                payload.Add(BitConverter.GetBytes(Convert.ToByte(managerPasswordByte.Length))[0]);
                payload.AddRange(managerPasswordByte);
                payload.AddRange(isIsRelayAllowedByte);
                //Adding Person Image Size and Data
                if (employee.PersonalImage != null & moveEmployeeImage)
                {
                    // An image larger than a UInt16 can describe is not sent. Its length is
                    // written as 0 and no data follows, the same as when no image is requested.
                    if (employee.PersonalImage.Length > 65535)
                        payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                    else
                    {
                        payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.PersonalImage.Length)));
                        payload.AddRange(employee.PersonalImage);
                    }
                }
                else
                    payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));

                //Adding Personal Templates Number & Finger Templates
                payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.Templates[0].Template1.Length)));
                // The template length prefix is written once and comes from
                // Templates[0].Template1. The count is a single byte, so more than 255 templates
                // overflow and the method returns Error.
                payload.Add(BitConverter.GetBytes(Convert.ToByte(employee.Templates.Count))[0]);
                foreach (var template in employee.Templates)
                {
                    // Each template is written as finger index byte, quality byte, Template1,
                    // Template2, then a UInt16 image length and the image bytes (or a zero
                    // length).
                    payload.Add(BitConverter.GetBytes(Convert.ToByte(template.FingerIndex))[0]);
                    payload.Add(BitConverter.GetBytes(Convert.ToByte(template.Quality))[0]);
                    payload.AddRange(template.Template1);
                    payload.AddRange(template.Template2);

                    // Fingerprint images follow the same rule as the personal image: they are sent
                    // only when present, when moveFingerprintImage is true and when they are no
                    // larger than 65535 bytes.
                    if (template.TemplateImage != null && moveFingerprintImage)
                    {
                        if (template.TemplateImage.Length > 65535)
                            payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                        else
                        {
                            payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(template.TemplateImage.Length)));
                            payload.AddRange(template.TemplateImage);   
                        }
                    }
                    else
                        payload.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                }
                // The payload is shifted one position so that command byte 100 can occupy index 0.
                var tempData = new byte[payload.Count + 1];
                tempData[0] = 100;
                Array.Copy(payload.ToArray(), 0, tempData, 1, payload.Count);
                if (!_connection.Connected)
                    _connection.Connect();
                // Clearing stale input first keeps an earlier unread reply from being taken as the
                // answer to this command.
                _connection.ClearInputBuffer(false);

                // The packet-size limit is lifted on whichever connection type is in use, because
                // a full person record with images can be far larger than ordinary commands.
                if (_connection is TCPIPConnection)
                    (_connection as TCPIPConnection).MaxPacketSize = Int32.MaxValue;
                else
                    (_connection as SerialConnection).MaxPacketSize = Int32.MaxValue;
                // The extended send is told whether the link is TCP/IP and whether images are
                // included.
                var res = _connection.SendCommandAndGetHdlcResultExtended(tempData, this.Connection is TCPIPConnection, moveEmployeeImage, moveFingerprintImage);

                if (res == null || res.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // Only a one-byte reply is accepted. Its value is mapped by
                // Hdlc.GetHdlcFullPersonItemResultType.
                if (res.Length != 1)
                    throw new InvalidRecordException(res.ToString());
                return Hdlc.GetHdlcFullPersonItemResultType(res);
            }
            catch
            {
                return HdlcFullPersonItemResults.Error;
            }
        }

        /// <summary>
        /// Asks the device to wait for PC control (bWait true) or to stop waiting (false). It
        /// returns true only when the device replies with success.
        /// </summary>
        public bool WaitForPcControl(bool bWait)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // The code value is 1 to wait and 2 to release. Only the first byte of
            // Hdlc.Int16ToBytes is copied into the packet; bytes 2 to 4 stay zero.
            var waitData = Hdlc.Int16ToBytes(bWait ? (short)1 : (short)2);
            var tempData = new byte[5]; //byte 1: command, byte 2-5: data
            try
            {
                tempData[0] = 104;
                Array.Copy(waitData, 0, tempData, 1, 1);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                var res = _connection.SendCommandAndGetHdlcResult(tempData);
                if (res == null || res.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (res.Length != 1)
                    throw new InvalidRecordException(res.ToString());
                // After a valid reply the method pauses 100 ms before returning, so the device has
                // time to change mode before the next command.
                Thread.Sleep(100);
                return Hdlc.GetResultType(res) == HdlcResults.Success;
            }
            catch (Exception)
            {
                // A bad reply or a connection error returns false, while a non-HDLC device throws
                // before the try block.
                return false;
            }
        }

        /// <summary>
        /// Writes the ResetTime parameter as four bytes: schedule, hour and minute, followed by a
        /// zero pad byte.
        /// </summary>
        public bool SetShineResetTime(byte scadule, byte hour, byte minute)
        {
            var tempData = new byte[4];
            tempData[0] = scadule;
            tempData[1] = hour;
            tempData[2] = minute;
            tempData[3] = 0;

            return WriteHdlcParameter(HdlcParameters.ResetTime, tempData);
        }

        public int GetShineResetTime()
        {
            // The same four-byte ResetTime parameter is returned as a single int by
            // Hdlc.BytesToInt32, so the schedule, hour and minute are packed together in the
            // result.
            var tempData = ReadHdlcParameter(HdlcParameters.ResetTime);
            return Hdlc.BytesToInt32(tempData);
        }

        /// <summary>
        /// Reads the valid-list status from the parameter slot that SetShineValidListStatus writes.
        /// Any value not below the numeric value of ShineValidListStatusType.Error is reported as
        /// Error.
        /// </summary>
        public ShineValidListStatusType GetShineValidListStatus()
        {
            var data = ReadHdlcParameter(HdlcParameters.Sensitivity);
            if (Hdlc.BytesToInt32(data) < (int)ShineValidListStatusType.Error)
            {

                return (ShineValidListStatusType)Hdlc.BytesToInt32(data);
            }
            else
            {

                return ShineValidListStatusType.Error;
            }
        }


        public bool SetShineValidListStatus(ShineValidListStatusType status)
        {
            // The status goes in the first byte and the other three bytes of the four-byte
            // parameter stay zero.
            var tempData = new byte[4];
            tempData[0] = (byte)status;
            return WriteHdlcParameter(HdlcParameters.Sensitivity, tempData);
        }

        /// <summary>
        /// اگر رمز غلط باشد و یا روی دستگاه باگ باشد صفر را برمی گرداند
        /// </summary>
        /// <param name="serialNumber">شماره سریال دستگاه</param>
        /// <returns>رمز روزانه فعلی دستگاه</returns>
        private uint GetCurrentPass(uint serialNumber)
        {
            try
            {
                // The daily password is derived from the device's own clock, so it follows the
                // device's time rather than the PC's. Any exception, such as GetDateTime failing,
                // yields 0, which callers treat as failure.
                uint retVal = 0;
                uint currentTime = 0;
                DateTime now = GetDateTime();
                retVal = serialNumber;

                // Packs the time into one uint: the minute in bits 0 to 7, the hour in bits 8 to
                // 15, the day in bits 16 to 23 and the month in bits 24 to 31. For hour 0x0A and
                // minute 0x1E, the low half is 0x0A1E.
                currentTime = (uint)(now.Minute | now.Hour << 8 | now.Day << 16 | now.Month << 24);
                // The serial is XORed with the packed time, then with the year, and a fixed
                // constant is added to the result.
                retVal = retVal ^ currentTime;
                retVal = retVal ^ (uint)now.Year;
                retVal = retVal + 305402420;
                return retVal;
            }
            catch
            {
                return 0;
            }
        }


        /// <summary>
        /// فعلا به صورت موقت فقط در آدرس \ بر روی فایل پشتیبانمی شود Validlist.bin می توانیم آدرس
        /// </summary>
        /// <param name="DailyPass"></param>
        /// <param name="pathOnDevice"></param>
        /// <param name="fileNameOnDevice"></param>
        /// <param name="content"></param>
        /// <returns></returns> 
        public bool SendFileToShineDevice(uint DailyPass, string pathOnDevice, string fileNameOnDevice, byte[] content)
        {
            // Uploads content as a file in three steps: an opening packet carrying the password
            // and the target path, numbered data packets, and a closing packet. Every step uses
            // command 61. The method returns false on a rejected reply or on any exception,
            // including HardwareException, which is caught here.
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                // The path and file name are measured separately for the length bytes but are
                // copied below as one concatenated string, placed right after the nine-byte
                // header.
                byte[] path = Hdlc.StringToBytes(pathOnDevice);
                byte[] filename = Hdlc.StringToBytes(fileNameOnDevice);
                int pathSize = path.Length;
                int filenameSize = filename.Length;

                // INITIAL transaction:
                // COMMAND(61) + TransId(2) + Pass(4) + PathSize(1) + filesize(1) + path + [\]Filename
                byte[] dailyPassBytes = Hdlc.Int64ToBytes(DailyPass);
                // Opening packet layout: byte 0 is command 61, bytes 1 and 2 are a zero
                // transaction id, bytes 3 to 6 are the password, byte 7 is the path length and
                // byte 8 is the name length, followed by the path and name bytes.
                byte[] packet = new byte[9 + pathSize + filenameSize];
                packet[0] = 61;
                packet[1] = 0;
                packet[2] = 0;
                // Only the first four bytes of Hdlc.Int64ToBytes are used, which matches the uint
                // range of DailyPass.
                packet[3] = dailyPassBytes[0];
                packet[4] = dailyPassBytes[1];
                packet[5] = dailyPassBytes[2];
                packet[6] = dailyPassBytes[3];
                // Each length is cast to one byte, so a path or name longer than 255 bytes wraps
                // around.
                packet[7] = (byte)path.Length;
                packet[8] = (byte)filename.Length;
                var t = Hdlc.StringToBytes(pathOnDevice + fileNameOnDevice);
                Array.Copy(t, 0, packet, 9, t.Length);
                var result = _connection.SendCommandAndGetHdlcResult(packet);

                // A reply whose first byte is 1, or no reply at all, is logged as a password
                // failure and ends the upload before any data is sent.
                if (result == null || result[0] == 1)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on SendFileToShineDevice: Daily password not correct");
                    return false;
                }


                result = null;
                //transf packet:COMMAND(61) + packetSeq(2) + data(240byte)
                if (content.Length < 240)
                {
                    // Content shorter than 240 bytes, including empty content, is sent as a single
                    // packet numbered 1: command 61, a two-byte index, then the data.
                    packet = new byte[content.Length + 3];
                    packet[0] = 61;
                    packet[1] = Hdlc.Int16ToBytes(1)[0];
                    packet[2] = Hdlc.Int16ToBytes(1)[1];
                    Array.Copy(content, 0, packet, 3, content.Length);
                    result = _connection.SendCommandAndGetHdlcResult(packet);
                    if (result == null || result[0] == 1)
                    {
                        Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on SendFileToShineDevice:send file packet error ");
                        return false;
                    }
                }
                else
                {
                    // Data is sent in 240-byte slices numbered from 1, and the final slice carries
                    // the remainder. For example, 500 bytes are sent as packet 1 (240 bytes),
                    // packet 2 (240 bytes) and packet 3 (20 bytes). Exactly 240 bytes becomes a
                    // single final packet numbered 1.
                    int cnt = 0;
                    short index = 1;
                    while (cnt < content.Length)
                    {
                        if ((content.Length - cnt) > 240)
                        {
                            packet = new byte[243];
                            packet[0] = 61;
                            packet[1] = Hdlc.Int16ToBytes(index)[0];
                            packet[2] = Hdlc.Int16ToBytes(index)[1];
                            Array.Copy(content, cnt, packet, 3, 240);
                            cnt += 240;
                        }
                        else
                        {
                            packet = new byte[content.Length - cnt + 3];
                            packet[0] = 61;
                            packet[1] = Hdlc.Int16ToBytes(index)[0];
                            packet[2] = Hdlc.Int16ToBytes(index)[1];
                            Array.Copy(content, cnt, packet, 3, content.Length - cnt);

                            cnt += (content.Length - cnt);
                        }
                        result = _connection.SendCommandAndGetHdlcResult(packet);
                        // Each slice must be acknowledged, and a reply whose first byte is 1
                        // aborts the upload with false. Unlike the opening and closing packets,
                        // there is a 50 ms pause between slices.
                        if (result == null || result[0] == 1)
                        {
                            Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on SendFileToShineDevice:send file packet error ");
                            return false;
                        }
                        index++;
                        System.Threading.Thread.Sleep(50);
                    }
                }


                //close transaction: COMMAND(61) + LastPacket(2) 
                packet = new byte[3];
                // The closing packet uses index 0xFFFF (bytes 255, 255) to mark the last packet.
                // Its reply is not checked, and the method returns true after a 200 ms pause.
                packet[0] = 61;

                packet[1] = 255;
                packet[2] = 255;
                result = _connection.SendCommandAndGetHdlcResult(packet);
                System.Threading.Thread.Sleep(200);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// کارتهای مجاز شاین را از یک لیست رشته به دستگاه می فرستد
        /// </summary>
        /// <param name="personCards"></param>
        /// <returns></returns>
        public bool SendShineValidCards(List<string> personCards)
        {
            // Replaces the whole valid-card list on the device with the given cards. Every
            // exception, including a failed read-back check, is logged and then rethrown.
            try
            {

                List<string> ValidList = new List<string>();
                long i = 0;
                foreach (var item in personCards)
                {
                    // Only entries that parse as a long are kept. Helper.GetNumericChars then
                    // supplies the number that is stored, and a result of 0 is dropped. Duplicates
                    // are kept in this overload.
                    if (long.TryParse(item, out i))
                    {
                        // اگر کاراکتر نامناسبی بود در رابط برگردانده می شود
                        long cardID = TorleTor.Utilities.Helper.GetNumericChars(item);
                        if (cardID != 0)
                            ValidList.Add(cardID.ToString());
                    }

                }
                // first we should get machine number and password
                uint serial = uint.Parse(GetSerial());
                // The buffer holds one five-byte header record plus five bytes per card. For 3
                // cards this is (3 + 1) * 5 = 20 bytes.
                byte[] res = new byte[(ValidList.Count + 1) * 5];
                // Fixed five-byte header that begins the file. ReadShineValidCards and
                // GetCurrentListString skip these bytes when decoding.
                res[0] = 0x44;
                res[1] = 0x55;
                res[2] = 0x66;
                res[3] = 0x77;
                res[4] = 0x88;
                for (int index = 0; index < ValidList.Count; index++)
                {
                    // Only the first five bytes of Hdlc.Int64ToBytes are stored per card, so any
                    // card number needing more than five bytes is cut to those five.
                    byte[] tmp = Hdlc.Int64ToBytes(long.Parse(ValidList[index]));
                    Array.Copy(new byte[] { tmp[0], tmp[1], tmp[2], tmp[3], tmp[4] }, 0, res, index * 5 + 5, 5);
                }
                // GetCurrentPass returns 0 on failure, so a password of 0 is treated as an error
                // before anything is uploaded.
                uint dailyPass = GetCurrentPass(serial);
                if (dailyPass == 0)
                    throw new Exception("cannot create DailyPassword");
                var sent = SendFileToShineDevice(dailyPass, @"\", "ValidList.bin", res);
                // After a 200 ms pause the file is read back. Success requires both an accepted
                // upload and a read-back file with exactly the expected byte length; the byte
                // contents themselves are not compared.
                System.Threading.Thread.Sleep(200);
                var fileContent = GetFile(@"\", "ValidList.bin");
                if (sent && fileContent != null && fileContent.Length == res.Length)
                    return true;
                else
                    throw new Exception("can not validate file on device");
            }
            catch (Exception e)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on SendShineValidCards: " + e.ToString());
                throw e;
            }
        }


        /// <summary>
        /// کارتهای مجاز شاین را از یک لیست رشته به دستگاه می فرستد
        /// </summary>
        /// <param name="personCards"></param>
        /// <returns></returns>
        public bool SendShineValidCards(List<string> personCards, bool added)
        {
            // Adds the given cards to (added true) or removes them from (added false) the list
            // already on the device, then uploads and verifies the merged file as the single-list
            // overload does.
            try
            {

                List<string> ValidList = new List<string>();
                long i = 0;
                foreach (var item in personCards)
                {
                    if (long.TryParse(item, out i))
                    {
                        // اگر کاراکتر نامناسبی بود در رابط برگردانده می شود
                        long cardID = TorleTor.Utilities.Helper.GetNumericChars(item);
                        if (cardID != 0)
                            ValidList.Add(cardID.ToString());
                    }

                }
                // first we should get machine number and password

                int retryCounter = 0;
                int retryLimit = 5;
                uint serial = 0;
                // The pre-increment allows at most four attempts (counter values 1 to 4), with 200
                // ms between them. A serial that never parses stays 0, and the method still goes
                // on to compute the password from it.
                while (serial == 0 && (++retryCounter) < retryLimit)
                {
                    try
                    {
                        serial = uint.Parse(GetSerial());
                    }
                    catch
                    {

                    }
                    if (serial == 0)
                        System.Threading.Thread.Sleep(200);
                    else
                        break;

                }
                List<string> newList = new List<string>();

                // The current list is decoded from ValidList.bin on the device, so adding and
                // removing work against what the device actually holds.
                var currentList = GetCurrentListString();

                // Union keeps the device's cards in order and appends only new distinct entries.
                // Except removes the given cards and also collapses duplicates in the current
                // list.
                if (added)
                    newList = currentList.Union(ValidList).ToList();
                else
                    newList = currentList.Except(ValidList).ToList();

                byte[] res = new byte[(newList.Count + 1) * 5];
                res[0] = 0x44;
                res[1] = 0x55;
                res[2] = 0x66;
                res[3] = 0x77;
                res[4] = 0x88;
                for (int index = 0; index < newList.Count; index++)
                {
                    byte[] tmp = Hdlc.Int64ToBytes(long.Parse(newList[index]));
                    Array.Copy(new byte[] { tmp[0], tmp[1], tmp[2], tmp[3], tmp[4] }, 0, res, index * 5 + 5, 5);
                }
                retryCounter = 0;
                uint dailyPass = 0;
                // The same four-attempt retry as for the serial. GetCurrentPass already catches
                // its own errors and signals failure with 0.
                while (dailyPass == 0 && (++retryCounter) < retryLimit)
                {
                    try
                    {
                        dailyPass = GetCurrentPass(serial);
                    }
                    catch
                    {
                    }
                    if (dailyPass == 0)
                        System.Threading.Thread.Sleep(200);
                    else
                        break;

                }
                if (dailyPass == 0)
                    throw new Exception("cannot create DailyPassword");
                var sent = SendFileToShineDevice(dailyPass, @"\", "ValidList.bin", res);
                System.Threading.Thread.Sleep(200);
                var fileContent = GetFile(@"\", "ValidList.bin");
                if (sent && fileContent != null && fileContent.Length == res.Length)
                    return true;
                else
                    throw new Exception("can not validate file on device");
            }
            catch (Exception e)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on SendShineValidCards: " + e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Returns the distinct items of list2 that do not appear in list1.
        /// </summary>
        private List<string> GetItemsNotInList1(List<string> list1, List<string> list2)
        {
            return list2.Except(list1).ToList();
        }

        /// <summary>
        /// Decodes ValidList.bin into card-number strings. It skips the five-byte header and
        /// decodes only when the rest is a whole number of five-byte records; otherwise it returns
        /// an empty list. Errors from GetFile propagate to the caller.
        /// </summary>
        private List<string> GetCurrentListString()
        {
            List<string> stringList = new List<string>();
            var fileContent = GetFile(@"\", "ValidList.bin");
            if (fileContent.Length > 5)
            {
                byte[] cardBytes = new byte[fileContent.Length - 5];
                Array.Copy(fileContent, 5, cardBytes, 0, fileContent.Length - 5);
                if (cardBytes.Length % 5 == 0)
                {
                    // Each five-byte record is passed as it is to Hdlc.BytesToInt64 and rendered
                    // as a decimal string.
                    for (int step = 0; step < cardBytes.Length; step += 5)
                    {
                        byte[] bytes = new byte[5];
                        Array.Copy(cardBytes, step, bytes, 0, 5);
                        stringList.Add(Hdlc.BytesToInt64(bytes).ToString());
                    }
                }
            }
            return stringList;
        }


        /// <summary>
        /// لیست کارتهای مجاز را میخواند
        /// </summary>
        public List<string> ReadShineValidCards()
        {
            // Unlike GetCurrentListString, this method pads each five-byte record with three zero
            // bytes to form eight bytes before decoding. Errors are logged and rethrown.
            List<string> res = new List<string>();
            try
            {
                // COMMAND(58) + PathSize(1) + filenameSize(1) + path + [\]Filename
                var fileContent = GetFile(@"\", "ValidList.bin");
                // اولین بایت همیشه 44 است و بر اساس پروتکل 5 بایت ابتدایی فایل است
                if (fileContent != null && fileContent.Length > 5)
                {
                    // Records are read in steps of five starting just after the header.
                    for (int i = 5; i < fileContent.Length; i += 5)
                        res.Add((Hdlc.BytesToInt64(new byte[] { fileContent[i], fileContent[i + 1], fileContent[i + 2], fileContent[i + 3], fileContent[i + 4], 0, 0, 0 })).ToString());
                }
                return res;
            }
            catch (Exception e)
            {
                Logger.Log(System.Diagnostics.TraceEventType.Error, "Error on ReadShineValidCards: " + e.ToString());
                throw e;
            }
        }

        #region Clock Specific Methods

        public int GetSensorModuleType()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // Sensor module type is stored in the MagenetModule numeric parameter;
            // SetSensorModuleType writes it with width 4.
            return GetClockNumberParameter(HdlcParameters.MagenetModule);
        }

        public bool SetSensorModuleType(int intValue)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            return SetClockNumberParameter(HdlcParameters.MagenetModule, intValue, 4);
        }
        /// <summary>
        /// An old-version device takes the daily pass as a 4-byte Int32, and a newer one takes it
        /// as an 8-byte Int64. Non-numeric or out-of-range text throws from Convert.
        /// </summary>
        public bool ResetShShineCoreSerial(string dailyPass, bool bIsOldVersion = true)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            if (bIsOldVersion)
                return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt32(dailyPass), 4);
            else
                return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt64(dailyPass), 8);
        }

        /// <summary>
        /// Uses the same old/new width choice as ResetShShineCoreSerial, applied to the
        /// ActiveSyncStatus parameter.
        /// </summary>
        public bool SetActiveSyncStatus(string activeSyncParam, bool bIsOldVersion = true)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (bIsOldVersion)
                return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt32(activeSyncParam), 4);
            else
                return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt64(activeSyncParam), 8);
        }

        public int GetActiveSyncStatus()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            return GetClockNumberParameter(HdlcParameters.ActiveSyncStatus);
        }
        public bool IsElectricityAdapterConnected()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // The firmware version and model are fetched only when the cached fields are empty, so
            // later calls reuse the cached strings.
            if (string.IsNullOrEmpty(_hdlcDevVer))
                HdlcGetFirmwareVersion();
            if (string.IsNullOrEmpty(_hdlcDevModel))
                HdlcGetModel();
            if (_hdlcDevModel.ToUpper().Equals("ST_SHINE"))
            {
                var temp = _hdlcDevVer.Split('.');
                if (temp[0].ToUpper().Equals("VER 95") && temp[1].ToUpper().Equals("0") && temp[2].ToUpper().Equals("1") && (temp[3].ToUpper().Equals("4") || temp[3].ToUpper().Equals("3") || temp[3].ToUpper().Equals("2")))
                    return true;
            }
            var val = GetClockNumberParameter(HdlcParameters.ElectricityAdapterState, 0);
            if (val == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Sends the two-byte query 0x51 0x50 and expects exactly two bytes back, where 1 in the
        /// second byte means disabled. Unlike the other commands, it does not connect or clear
        /// input first.
        /// </summary>
        public bool IsDeviceDisable()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            var packetc = new byte[2];
            packetc[0] = 0x51;
            packetc[1] = 0x50;
            var resultSendCommand = _connection.SendCommandAndGetHdlcResult(packetc);
            if (resultSendCommand == null)
                throw new InvalidRecordException(string.Empty);
            if (resultSendCommand.Length != 2)
                throw new InvalidRecordException(string.Empty);
            else
                if (resultSendCommand[1] == 1)
                    return true;
                else
                    return false;
        }

        public bool SetDeviceAbility(bool enable)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var packetc = new byte[2];
            // Command 0xEE takes an inverted flag: 0 enables the device and 1 disables it.
            packetc[0] = 0xEE;
            if (enable)
                packetc[1] = 0;
            else
                packetc[1] = 1;
            var resultSendCommand = _connection.SendCommandAndGetHdlcResult(packetc);
            if (resultSendCommand == null || resultSendCommand.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (resultSendCommand.Length != 1)
                throw new InvalidRecordException(resultSendCommand.ToString());

            var ret = Hdlc.GetResultType(resultSendCommand);
            if (ret == HdlcResults.Success)
                return true;
            else
                return false;
        }

        #endregion

        #region Clock Public Messages Methods

        public string GetPublicMessage()
        {
            if (IsHdlcProtocol())
                return GetClockStringParameter(HdlcParameters.PublicMessage);
            throw new HardwareException(NotSupported);
        }

        public bool SetPublicMessage(string message)
        {
            if (IsHdlcProtocol())
            {
                // A NUL terminator is appended before measuring, so it counts toward the 100-byte
                // limit.
                message = message + Convert.ToChar(0x00);
                // روی شاین جایی که ظرفیت حافظه پایین است بیشتر از این حجم برای پیام ایجاد خطا می کند
                var messageBytes = Hdlc.StringToBytes(message);
                if (messageBytes.Length > 100)
                    throw new System.IO.InvalidDataException("Message length is too long");
                return SetClockStringParameter(HdlcParameters.PublicMessage, message);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sends command 75 with a five-byte user id and a message of up to 100 bytes in a fixed
        /// 106-byte packet.
        /// </summary>
        public bool SetUserMessage(long userId, string message)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            // Bytes left over after a short message stay zero, which terminates the text. A
            // 100-byte message fills the packet to its end.
            var tempData = new byte[106];
            tempData[0] = 75;
            var id = Hdlc.Int64ToBytes(userId);
            // Only the first five bytes of Hdlc.Int64ToBytes(userId) are sent, which is the same
            // five-byte id width used in the valid-card file.
            Array.Copy(id, 0, tempData, 1, 5);
            var messageBytes = Hdlc.StringToBytes(message);
            // روی شاین جایی که ظرفیت حافظه پایین است بیشتر از این حجم برای پیام ایجاد خطا می کند
            if (messageBytes.Length > 100)
                throw new System.IO.InvalidDataException("Message length is too long");
            Array.Copy(messageBytes, 0, tempData, 6, messageBytes.Length);

            var res = _connection.SendCommandAndGetHdlcResult(tempData);

            if (res == null || res.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (res.Length != 1)
                throw new InvalidRecordException(res.ToString());
            var ret = Hdlc.GetResultType(res);
            if (ret == HdlcResults.Success)
                return true;
            return false;
        }

        #endregion

        #region Clock File Methods


        /// <summary>
        /// Requests a file with command 58, then collects reply packets until one reports a payload
        /// size of 0. Each packet holds a two-byte index (low byte first), a size byte, a checksum
        /// byte and the payload from offset 4.
        /// </summary>
        public byte[] GetFile(string directory, string fileName)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var directoryBytes = Hdlc.StringToBytes(directory);
            var fileNameBytes = Hdlc.StringToBytes(fileName);
            // Request layout: byte 0 is the command, byte 1 is the directory length and byte 2 is
            // the file-name length, followed by the directory and then the name. Each length is
            // stored in one byte.
            var tempData = new byte[3 + directoryBytes.Length + fileNameBytes.Length];
            tempData[0] = 58;
            tempData[1] = (byte)directoryBytes.Length;
            tempData[2] = (byte)fileNameBytes.Length;
            Array.Copy(directoryBytes, 0, tempData, 3, directoryBytes.Length);
            Array.Copy(fileNameBytes, 0, tempData, 3 + directoryBytes.Length, fileNameBytes.Length);
            var res = _connection.SendCommandAndGetHdlcResult(tempData);
            var lastReceivedPacketIndex = -1;
            var fileData = new byte[] { };
            byte packetSize = 1;
            while (packetSize != 0)
            {
                if (res == null || res.Length == 0)
                    throw new Exception("Packet Error");
                //EOF
                if (res[2] == 0)
                {
                    break;
                }
                packetSize = res[2];
                // Indexes must run 0, 1, 2 and so on without gaps. Any gap clears the input buffer
                // and throws, so a partial file is never returned. For example, bytes 01 00 give
                // index 1.
                int index = (res[1] << 8) + res[0];
                if (index != (lastReceivedPacketIndex) + 1)
                {
                    _connection.ClearInputBuffer();
                    throw new Exception(String.Format("Packet Index Error packetIndex={0} lastRecievedIndex={1}", index, lastReceivedPacketIndex));
                }
                lastReceivedPacketIndex = index;
                var tempPacket = new byte[packetSize];
                Array.Copy(res, 4, tempPacket, 0, packetSize);
                // A payload whose byte sum does not match the checksum throws CheckSumError, and
                // the whole transfer is abandoned.
                if (HasCheckSumError(tempPacket, res[3]))
                    throw new CheckSumError();
                // The file buffer grows by exactly the payload size, and the payload is copied
                // onto the new tail.
                Array.Resize(ref fileData, fileData.Length + packetSize);
                Array.Copy(tempPacket, 0, fileData, fileData.Length - packetSize, packetSize);
                // The next packet is read directly from the connection without sending another
                // request; the device streams the rest of the file.
                var pck = _connection.GetHdlcPacket(out res);
                res = pck.GetData();
            }
            return fileData;
        }

        /// <summary>
        /// The checksum is the sum of all payload bytes modulo 256. For payload 10 F5 01 the sum is
        /// 0x106, so a checksum of 0x06 passes.
        /// </summary>
        private bool HasCheckSumError(byte[] packet, byte checkSum)
        {
            long tempCheckSum = 0;
            for (var i = 0; i < packet.Length; i++)
                tempCheckSum += packet[i];
            if ((tempCheckSum & 0xFF) != checkSum)
                return true;
            return false;
        }

        public byte[] GetDeviceLogFiles(DateTime dateTime, out string fileName)
        {
            // Builds "year-MM.log" from the Gregorian date with the month zero-padded, so month 3
            // gives "03", and reads that file from the "Logs" directory.
            var strMonth = dateTime.Month.ToString();
            if (strMonth.Length == 1) strMonth = "0" + strMonth;
            fileName = dateTime.Year + "-" + strMonth + ".log";
            return GetFile("Logs", fileName);
        }

        public byte[] GetDeviceRecordFiles(DateTime dateTime, out string fileName)
        {
            var strMonth = dateTime.Month.ToString();
            var year = dateTime.Year;
            // When the year is above 1500, the year and month are converted with PersianCalendar,
            // and the record file name is built from those Persian values instead.
            if (year > 1500)
            {
                var pc = new PersianCalendar();
                year = pc.GetYear(dateTime);
                strMonth = pc.GetMonth(dateTime).ToString();
            }
            if (strMonth.Length == 1) strMonth = "0" + strMonth;
            fileName = year + "-" + strMonth + ".txt";

            return GetFile("Records", fileName);
        }
        #endregion
        #region Clock PcCheck Methods

        /// <summary>
        /// GetPcCheckRecord checks this flag on every pass of its wait loop, so clearing it makes
        /// that method return null after its current read ends.
        /// </summary>
        public bool InPcCheckMode { get; set; }

        public Record GetPcCheckRecord()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!InPcCheckMode)
                throw new PcCheckModeException("Device is not in PC check mode");

            // With PcCheckRecordWaitForRefresh greater than 0, each empty read uses up one wait
            // and the method returns null when the count reaches 0; for example, 3 allows three
            // empty reads. A value of 0 waits for as long as InPcCheckMode stays true.
            var pcCheckRecordWaitForRefreshCounter = PcCheckRecordWaitForRefresh;
            while (InPcCheckMode)
            {
                if (!_connection.Connected)
                    _connection.Connect();
                // A keepalive is sent before every wait so the device keeps the PC-check session
                // open while no record arrives.
                KeepAlive();
                byte[] rp;
                // The wait for a packet is 900 ms (the value passed to the connection), followed
                // by a 500 ms pause after an empty read.
                var pck = _connection.GetHdlcPacketWithNewReadTimeout(out rp, 900);
                if ((rp == null || rp.Length == 0))
                {
                    if (pcCheckRecordWaitForRefreshCounter > 0 && --pcCheckRecordWaitForRefreshCounter == 0)
                        return null;
                    Thread.Sleep(500);
                    continue;
                }
                var data = pck.GetData();
                // The raw packet is first adjusted for the device model and then parsed into a
                // Record by ProccessRecordData.
                data = SetRecivedPacketBasedOnDeviceModel(data);
                return ProccessRecordData(data);
            }
            return null;
        }
        public byte[] GetPcCheckTemplate()
        {
            try
            {
                // The model is loaded only when not yet known, and a failure here is ignored
                // because the model is used only to shape the received data.
                if (String.IsNullOrEmpty(_deviceModel))
                    _deviceModel = GetModel();

            }
            catch (Exception)
            {
            }
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] rp;
            // Gives up as GetPcCheckRecord does, after PcCheckRecordWaitForRefresh waits in vain (0: waits on).
            var pcCheckRecordWaitForRefreshCounter = PcCheckRecordWaitForRefresh;
            // Unlike GetPcCheckRecord, this loop does not check InPcCheckMode. It also waits 5000
            // ms per read.
            while (true)
            {
                if (!_connection.Connected)
                    _connection.Connect();
                KeepAlive();
                var packet = _connection.GetHdlcPacketWithNewReadTimeout(out rp, 5000);
                if ((rp == null || rp.Length == 0) || packet == null)
                {
                    if (pcCheckRecordWaitForRefreshCounter > 0 && --pcCheckRecordWaitForRefreshCounter == 0)
                        return null;
                    Thread.Sleep(500);
                    continue;
                }
                var data = packet.GetData();
                data = SetRecivedPacketBasedOnDeviceModel(data);
                // A packet shorter than 384 bytes is not treated as a template and returns null at
                // once, without waiting for another packet.
                if (data == null || data.Length < 384)
                    return null;
                // The last byte of the packet is dropped before the template is returned.
                Array.Resize(ref data, data.Length - 1);
                return data;
            }
        }

        public bool SendPcCheckAnswer(PcCheckResopnse pcCheckResopnse, string notAuthorizedMessage = null)
        {
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                // A null message is treated as empty. For NotAuthorized, the message must encode
                // to 99 bytes or fewer.
                notAuthorizedMessage = notAuthorizedMessage ?? string.Empty;
                if (pcCheckResopnse == TorleTor.Enum.PcCheckResopnse.NotAuthorized && Hdlc.StringToBytes(notAuthorizedMessage).Length > 99)
                    throw new Exception("Message Lenght is big");
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                 
                // Without a message the packet is six bytes: command 59, the response code, then
                // zeros.
                var tempData = new byte[6];
                tempData[0] = 59;
                if (pcCheckResopnse == TorleTor.Enum.PcCheckResopnse.NotAuthorized && notAuthorizedMessage.Length > 0)
                {
                    var data = Hdlc.StringToBytes(notAuthorizedMessage);
                    Array.Resize(ref tempData, 3 + data.Length);
                    // With a message the packet is resized to 3 + n bytes, laid out as 59, code,
                    // message, 0. A 5-byte message gives an 8-byte packet.
                    Array.Copy(data, 0, tempData, 2, data.Length);
                }
                tempData[1] = (byte)pcCheckResopnse;
                tempData[tempData.Length - 1] = 0x00;
                var resSendCommand = _connection.SendCommandAndGetHdlcResult(tempData);
                if (resSendCommand == null || resSendCommand.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (resSendCommand.Length != 1)
                    throw new InvalidRecordException(resSendCommand.ToString());
                var ret = Hdlc.GetResultType(resSendCommand);
                if (ret == HdlcResults.Success)
                    return true;
                return false;
            }
            finally
            {
            }
        }
        /// <summary>
        /// Answers a PC check with a user id using command 60, the id's four bytes in BitConverter
        /// (host) order at positions 1 to 4, and a trailing zero.
        /// </summary>
        public bool SendPcCheckAnswerByID(uint ID)
        {
            try
            {
                var tempData = new byte[6];
                tempData[0] = 60;
                byte[] iArray = BitConverter.GetBytes(ID);
                tempData[5] = 0;
                tempData[4] = iArray[3];
                tempData[3] = iArray[2];
                tempData[2] = iArray[1];
                tempData[1] = iArray[0];
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                var resSendCommand = _connection.SendCommandAndGetHdlcResult(tempData);
                // The method pauses 100 ms after the reply arrives and before interpreting it.
                System.Threading.Thread.Sleep(100);
                if (resSendCommand == null || resSendCommand.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (resSendCommand.Length != 1)
                    throw new InvalidRecordException(resSendCommand.ToString());
                var ret = Hdlc.GetResultType(resSendCommand);
                if (ret == HdlcResults.Success)
                    return true;
                return false;
            }
            finally
            {
            }
        }
        /// <summary>
        /// Sends the keepalive used during the PC-check waits. It reuses command byte 59 with 0xEE
        /// as the code and does not read a reply, so pending input is left for the next reader.
        /// </summary>
        public void KeepAlive()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.Connected)
                _connection.Connect();
            var pck = new byte[2];
            pck[0] = 59;
            pck[1] = 0xEE;
            var resSendCommand = _connection.SendCommand(pck);  //send keepalive and do not wait for response
        }



        /// <summary>
        /// Sends 0xE2 to enter PC mode for sensor connection or 0xE3 to leave it. The reply must be
        /// one byte, and after it the method pauses 1000 ms when entering or 300 ms when leaving,
        /// whatever the result.
        /// </summary>
        public bool GoToConnectToSensorModeStShine(bool gotoPcmode)
        {


            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var packet = new byte[1];
            if (gotoPcmode)
                packet[0] = 0xE2;
            else packet[0] = 0xE3;
            var resSendCommand = _connection.SendCommandAndGetHdlcResult(packet);
            if (resSendCommand == null || resSendCommand.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (resSendCommand.Length != 1)
                throw new InvalidRecordException(resSendCommand.ToString());
            var ret = Hdlc.GetResultType(resSendCommand);
            if (gotoPcmode)
                System.Threading.Thread.Sleep(1000);
            else
                System.Threading.Thread.Sleep(300);
            if (ret == HdlcResults.Success)
                return true;
            
            else
                return false;
        }
        #endregion
    }
}
