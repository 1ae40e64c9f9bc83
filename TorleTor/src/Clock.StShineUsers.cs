/*
 * Extends the Clock device with the HDLC command set for one family of clock models. It covers
 * moving the clock in and out of PC control around its fingerprint sensor, adding, reading and
 * deleting users, listing users with template counts, and moving 384-byte templates in four
 * 96-byte parts. It also handles erasing records, reading and writing Wi-Fi parameters, streaming
 * firmware, and driving the face detection LCD and buzzer. Nearly every method checks
 * IsHdlcProtocol, usually opens _connection and clears its input buffer, then sends a command byte
 * with a fixed-layout payload and checks the reply length. User payloads share one byte layout,
 * written by CreatePersonCommandStShine through SetStShinePacket and read back by
 * GetUserInfoStShine. Listing is a two-step sequence in which the packet count from
 * GetCountOfUsersAndTemplatesStShine drives GetUserListAndUserTemplateCountStShine.
 */
using System;
using TorleTor;
using System.Net.Sockets;
using BrirariaCommon;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace TorleTor
{
    /// <summary>
    /// The Clock class.
    /// This class is inherited by all the clock models.
    /// </summary>
    public partial class Clock : Device
    {
        /// <summary>
        /// Go to waiting state for PC FPM
        /// </summary>
        /// <param name="gotoPcFpm">Go to PC mode or exit</param>
        /// <returns>true if command success</returns>
        public bool WaitForPcControlStShine(bool gotoPcFpm, bool changeFreeScanMode, bool forceFreeScanOn)
        {
            // Non-HDLC clocks are rejected before any sensor or connection work is done, so the
            // caller gets HardwareException rather than a false result.
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // Two-byte command: the W command byte followed by 1 to enter PC control or 0 to leave
            // it.
            byte[] sendPacket = new byte[2];
            sendPacket[0] = (byte)Commands.W;

            if (gotoPcFpm)
                sendPacket[1] = 1;
            else
            {
                // Leaving PC control: the sensor is put back into scanning here, before the W
                // command is sent to the clock further down.
                sendPacket[1] = 0;
                try
                {
                    // StEliteClock instances skip this first attempt, but the retry loop in the
                    // catch below does not look at the clock type.
                    if (!(this is StEliteClock))
                    {
                        // Inside this branch gotoPcFpm is already false, so only
                        // changeFreeScanMode decides whether the sensor is touched.
                        if (!gotoPcFpm & changeFreeScanMode)
                        {
                            // Each sensor type resumes differently: Suprema sensors turn free scan
                            // on, ZK and SilkId sensors are enabled, and any other sensor type is
                            // left as it is.
                            if (Sensor is SensorSuprema)
                            {
                                Sensor.SetFreeScanState(true);
                            }
                            else if (Sensor is ZkSensor)
                            {
                                Sensor.Enable();
                            }
                            else if (Sensor is SensorSilkId)
                            {
                                Sensor.Enable();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // If the first attempt threw, the same sensor step is retried up to RetryCount
                    // times, stopping at the first call that returns without throwing. Exceptions
                    // inside the loop are swallowed, this loop runs whatever changeFreeScanMode
                    // is, and after the last retry the method still goes on to send W.
                    int retries = 0;
                    while (retries < RetryCount)
                    {
                        try
                        {
                            if (Sensor is SensorSuprema)
                            {
                                forceFreeScanOn = Sensor.SetFreeScanState(true);
                                break;
                            }
                            else if (Sensor is ZkSensor)
                            {
                                Sensor.Enable();
                                break;
                            }
                            else if (Sensor is SensorSilkId)
                            {
                                Sensor.Enable();
                                break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        retries++;
                    }
                }
            }
            // The clock link is opened only after the sensor step, and reopened if it had dropped.
            if (!_connection.Connected)
                _connection.Connect();

            // For FugeSensor setups whose read timeout is above 1000 ms, the socket timeout is
            // lowered (500 ms on serial, 1000 ms on TCP) only while the input buffer is drained,
            // then the socket's own previous value is put back.
            if (Sensor is FugeSensor && _connection.ReadTimeout > 1000)
            {
                // This starting value is overwritten in both branches below by the socket's own
                // timeout, and that socket value is what gets restored afterwards.
                int readTimeout = _connection.ReadTimeout;
                if (Connection is SerialConnection)
                {
                    readTimeout = (Connection as SerialConnection).Socket.ReadTimeout;
                    (Connection as SerialConnection).Socket.ReadTimeout = 500;
                }
                else
                {
                    readTimeout = (Connection as TCPIPConnection).Socket.ReceiveTimeout;
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = 1000;
                }
                // Errors while draining are ignored in this branch, whereas in the else branch a
                // ClearInputBuffer failure propagates to the caller.
                try
                {
                    _connection.ClearInputBuffer(false);
                }
                catch
                { }
                if (Connection is SerialConnection)
                    (Connection as SerialConnection).Socket.ReadTimeout = readTimeout;
                else
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = readTimeout;
            }
            else
                _connection.ClearInputBuffer(false);

            // The reply must be exactly one status byte; empty or longer replies raise
            // InvalidRecordException straight to the caller, since this method has no outer catch.
            byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(sendPacket);

            if (CommandResult == null || CommandResult.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (CommandResult.Length != 1)
                throw new InvalidRecordException(CommandResult.ToString());
            // One-second pause after the reply arrives and before the result is acted on or the
            // sensor is touched again.
            Thread.Sleep(1000);
            HdlcResults res = Hdlc.GetResultType(CommandResult);

            // Precedence makes this gotoPcFpm && ((res == Success) & changeFreeScanMode), so the
            // sensor is only taken out of scanning after a successful entry into PC control with
            // changeFreeScanMode set.
            if (gotoPcFpm && res == HdlcResults.Success & changeFreeScanMode)
            {
                // A serial sensor link is closed and reopened before the sensor command is sent;
                // other link types are used as they are.
                if (Sensor.Connection is SerialConnection)
                {
                    Sensor.Disconnect();
                    Sensor.Connect();
                }
                Thread.Sleep(200); //Sleep for completion of WaitForPCControl process 
                // Mirror of the leave step: Suprema free scan off, ZK and SilkId disabled, other
                // sensor types untouched.
                if (Sensor is SensorSuprema)
                    Sensor.SetFreeScanState(false);
                else if (Sensor is ZkSensor)
                    Sensor.Disable();
                else if (Sensor is SensorSilkId)
                    Sensor.Disable();
            }

            // A non-success status from the clock gives false without throwing, and in that case
            // the sensor is not switched off.
            return res == HdlcResults.Success;
        }

        /// <summary>
        /// Go to waiting state for PC FPM without opening session with clock
        /// </summary>
        public void WaitForPcControlStShineWithoutOpenSession()
        {

            byte[] byteRespData;
            try
            {
                // The sensor is switched to scanning first (Suprema free scan on, ZK and SilkId
                // enabled) unless this is an StEliteClock.
                if (!(this is StEliteClock))
                {
                    if (Sensor is SensorSuprema)
                        Sensor.SetFreeScanState(true);
                    else if (Sensor is ZkSensor)
                    {
                        Sensor.Enable();
                    }
                    else if (Sensor is SensorSilkId)
                    {
                        Sensor.Enable();
                    }
                }
            }
            catch (SocketException ex)
            {
                // When the sensor cannot be reached at all (refused, timed out, address
                // unavailable, host not found), the method returns at once and nothing is sent to
                // the clock. Other socket errors and every other exception fall through to the
                // clock command.
                if ((ex.SocketErrorCode == SocketError.ConnectionRefused ||
                    ex.SocketErrorCode == SocketError.TimedOut ||
                    ex.SocketErrorCode == SocketError.AddressNotAvailable ||
                    ex.SocketErrorCode == SocketError.HostNotFound))
                    return;
            }
            catch (Exception)
            {
                //ignore the error
            }

            // Here the HDLC check comes after the sensor step, so a non-HDLC clock still has its
            // sensor switched before NotSupported is thrown.
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // A complete prebuilt frame is sent raw through SendData instead of being wrapped by
            // SendCommandAndGetHdlcResult, so its bytes go out exactly as written here.
            byte[] packet = new byte[11] { 0x7e, 0x01, 0x01, 0x00, 0x02, 0x00, 0x52, 0x00, 0x36, 0xC9, 0x7E };

            // Serial links are always dropped and reopened before the frame is sent; the Connected
            // check below then covers a TCP link that is closed.
            if ((_connection as SerialConnection) != null)
            {
                _connection.Disconnect(true);
                _connection.Connect();
            }
            if (!_connection.Connected)
                _connection.Connect();

            // Same temporary timeout reduction around ClearInputBuffer as in
            // WaitForPcControlStShine, for FugeSensor setups with a read timeout above 1000 ms.
            if (Sensor is FugeSensor && _connection.ReadTimeout > 1000)
            {
                int readTimeout = _connection.ReadTimeout;
                if (Connection is SerialConnection)
                {
                    readTimeout = (Connection as SerialConnection).Socket.ReadTimeout;
                    (Connection as SerialConnection).Socket.ReadTimeout = 500;
                }
                else
                {
                    readTimeout = (Connection as TCPIPConnection).Socket.ReceiveTimeout;
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = 1000;
                }
                try
                {
                    _connection.ClearInputBuffer(false);
                }
                catch
                { }
                if (Connection is SerialConnection)
                    (Connection as SerialConnection).Socket.ReadTimeout = readTimeout;
                else
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = readTimeout;
            }
            else
                _connection.ClearInputBuffer(false);

            // The reply is read but its content is never checked; only an empty or missing reply
            // triggers one resend of the same frame.
            _connection.SendData(packet);
            _connection.GetHdlcPacket(out byteRespData);

            if (byteRespData == null || byteRespData.Length == 0)
            {
                _connection.SendData(packet);
                _connection.GetHdlcPacket(out byteRespData);
            }
            // The method ends with a one-second pause and reports no outcome to its caller.
            Thread.Sleep(1000);
            
        }
        /// <summary>
        ///For ST,STM,STP clock for Adding Full Person Item by Device Command.
        /// </summary>
        /// <param name="section">object of section</param>
        /// <param name="employee">object of employee</param>
        /// <param name="moveEmployeeImage">true to move employee image</param>
        /// <param name="moveFingerprintImage">true to move fingerprint image</param>
        /// <exception cref="HardwareException">NotSupported</exception>
        public HdlcFullPersonItemResults AddFullPersonItemStShine(SectionRecord section,
                       EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
           
            // The HDLC check sits outside the try, so NotSupported reaches the caller while every
            // later failure becomes HdlcFullPersonItemResults.Error.
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            try
            {
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                // Lifts the packet size limit on the connection, TCP or serial, before the user
                // payload is sent; the raised limit is not reset when the method returns.
                if (_connection is TCPIPConnection)
                    (_connection as TCPIPConnection).MaxPacketSize = Int32.MaxValue;
                else
                    (_connection as SerialConnection).MaxPacketSize = Int32.MaxValue;


                // Same payload that AddUpdateUserStShine sends; CreatePersonCommandStShine fixes
                // its byte layout, and a null CardId makes it throw, which ends up as Error here.
                byte[] cmdData = CreatePersonCommandStShine(employee);

                byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(cmdData);

                if (CommandResult == null || CommandResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (CommandResult.Length != 1)
                    throw new InvalidRecordException(CommandResult.ToString());

                // The single status byte is mapped to the full-person-item result set, whereas
                // AddUpdateUserStShine maps the same kind of reply to HdlcResults.
                return Hdlc.GetHdlcFullPersonItemResultType(CommandResult);
            }
            catch
            {
                return HdlcFullPersonItemResults.Error;
            }
        }
        /// <summary>
        ///For ST,STM,STP Prepare stuff for Person Enrollment Command
        ///called from function AddFullPersonItemStShine
        ///This command is Device commands
        /// </summary>
        /// <param name="employee">object of employee</param>
        private byte[] CreatePersonCommandStShine(EmployeeRecord employee)
        {
            //Employee ID
            byte[] packetUid = BitConverter.GetBytes(employee.EmployeeId);
            // Every text or number field is cut or zero-padded to a fixed width by
            // SetStShinePacket; the employee ID keeps only the first five bytes BitConverter
            // produces.
            packetUid = SetStShinePacket(packetUid, 5);
            //Card ID
            byte[] packetCardId = Encoding.ASCII.GetBytes(employee.CardId);
            // Card ID is ASCII in 10 bytes. Unlike the names there is no null fallback, and
            // Encoding.GetBytes throws on a null string.
            packetCardId = SetStShinePacket(packetCardId, 10);
            //FirstName

            byte[] packetFirstName = Encoding.UTF8.GetBytes(employee.FirstName??"");
            // Names are UTF-8 with null taken as empty. The first name gets 40 bytes, so "Ann"
            // becomes 3 bytes followed by 37 zeros.
            packetFirstName = SetStShinePacket(packetFirstName, 40);
            //LastName
            byte[] packetLastName = Encoding.UTF8.GetBytes(employee.LastName??"");
            // The last name gets 60 bytes, padded or cut the same way.
            packetLastName = SetStShinePacket(packetLastName, 60);

            // Four bytes that are always zero in this payload.
            byte[] arrSecId = new byte[4];

            // Four flags, each a single byte from BitConverter.GetBytes(bool), 1 for true and 0
            // for false. GetUserInfoStShine reads them back from offsets 121 to 124.
            byte[] packetIoImage = BitConverter.GetBytes(employee.GetIoImage);
            byte[] packetAdmin = BitConverter.GetBytes(employee.Manager);
            byte[] packetIsIoAllowed = BitConverter.GetBytes(employee.IsIoAllowed);
            byte[] packetIsRelayAllowed = BitConverter.GetBytes(employee.IsRelayAllowed);
            // Manager PIN is ASCII, cut or padded to 5 bytes, then Array.Resize appends two more
            // zero bytes to make a 7-byte field.
            byte[] packetManagerPin = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
            packetManagerPin = SetStShinePacket(packetManagerPin, 5);
            Array.Resize(ref packetManagerPin, 7);
            // Payload order and widths: UID 5, card 10, first name 40, last name 60, sensor port
            // 1, zero block 4, zero flag 1, four flags 4, PIN 7, giving 132 bytes.
            List<byte> packetCommand = new List<byte>();

            packetCommand.AddRange(packetUid);//5Bytes


            packetCommand.AddRange(packetCardId);//10Bytes


            packetCommand.AddRange(packetFirstName);//40Bytes


            packetCommand.AddRange(packetLastName);//60Bytes


            // The sensor port byte is always 2, whatever the employee record holds.
            packetCommand.Add(2);//1Byte sensorPort

            packetCommand.AddRange(arrSecId);//4Bytes

            packetCommand.Add(0);//1byte isAllTemplateDlted


            packetCommand.AddRange(packetIoImage);
            packetCommand.AddRange(packetAdmin);
            packetCommand.AddRange(packetIsIoAllowed);
            packetCommand.AddRange(packetIsRelayAllowed);
            packetCommand.AddRange(packetManagerPin);

            // The final command is the C command byte followed by the 132-byte payload, 133 bytes
            // in total.
            byte[] cmdData = new byte[packetCommand.Count + 1];
            cmdData[0] = (byte)Commands.C;
            Array.Copy(packetCommand.ToArray(), 0, cmdData, 1, packetCommand.Count);
            return cmdData;
        }

        /// <summary>
        /// Fits a byte array to exactly packetSize bytes. Longer input is cut to its first
        /// packetSize bytes, for example 12 card bytes into 10 keeps the first 10. Shorter input is
        /// copied with the rest left zero. Input of exactly that size is returned as the same array
        /// instance, not a copy.
        /// </summary>
        private byte[] SetStShinePacket(byte[] sourcePacket, int packetSize)
        {
            byte[] dstPacket = new byte[packetSize];
            if (sourcePacket.Length > packetSize)
            {
                Array.Copy(sourcePacket, 0, dstPacket, 0, packetSize);
            }
            else if (sourcePacket.Length < packetSize)
            {
                Array.Copy(sourcePacket, 0, dstPacket, 0, sourcePacket.Length);
                for (int i = sourcePacket.Length; i < packetSize; i++)
                {
                    dstPacket[i] = 0;
                }
            }
            else
                dstPacket = sourcePacket;

            return dstPacket;
        }
        /// <summary>
        /// For  ST,STM,STP retrives user info matching uid.
        /// </summary>
        /// <param name="employeeId">employee id to retrive info of</param>
        /// <param name="employeeRecord">out parameter containing object of employee</param>
        /// <returns></returns>
        public bool GetUserInfoStShine(long employeeId, out EmployeeRecord employeeRecord)
        {
            
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // A fresh empty record is set before the exchange, so a bare status reply still
            // returns a non-null record.
            employeeRecord = new EmployeeRecord();

            // The A command carries the first five bytes of Hdlc.Int64ToBytes(employeeId), the
            // same width the add command uses for the UID.
            byte[] uid = Hdlc.Int64ToBytes(employeeId);
            byte[] sendData = new byte[6];
            try
            {
                sendData[0] = (byte)Commands.A;
                Array.Copy(uid, 0, sendData, 1, 5);

                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);

                byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(sendData);

                if (CommandResult == null || CommandResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                // A one-byte reply is a bare status: the method returns whether it is Success,
                // with employeeRecord left empty. A full record is exactly 125 bytes, matching the
                // first 125 bytes of the payload CreatePersonCommandStShine writes, without the
                // PIN. Any other length fails.
                if (CommandResult.Length == 1)
                    return Hdlc.GetResultType(CommandResult) == HdlcResults.Success;
                else if (CommandResult.Length != 125)
                    throw new InvalidRecordException(CommandResult.ToString());

                employeeRecord.EmployeeId = Hdlc.BytesToInt64(CommandResult, 0 , 5);

                int firstNull;
                try
                {
                    byte[] arrCardId = new byte[10];
                    Array.Copy(CommandResult, 5, arrCardId, 0, 10);
                    // Card ID trim: IndexOf finds the first zero byte. "1234" plus six zeros gives
                    // IndexOf 4 and removeCharacters 6, so 4 characters are kept. With no zero
                    // byte, IndexOf is -1 and removeCharacters 11, which is reset to 0 so all 10
                    // bytes are kept.
                    int removeCharacters = 10 - Array.IndexOf(arrCardId, (byte)0);
                    if (removeCharacters > 10)
                        removeCharacters = 0;
                    employeeRecord.CardId = Encoding.ASCII.GetString(arrCardId, 0, 10 - removeCharacters);
                    // An empty card field becomes "0". The round trip through Convert.ToInt64 then
                    // drops leading zeros, so "00123" becomes "123", and non-numeric text lands in
                    // the catch and also becomes "0".
                    if (employeeRecord.CardId == null || string.Compare(employeeRecord.CardId, string.Empty) == 0)
                        employeeRecord.CardId = "0";
                    employeeRecord.CardId = Convert.ToInt64(employeeRecord.CardId).ToString();
                }
                catch (Exception)
                {
                    employeeRecord.CardId = "0";
                }

                // Names are UTF-8, read from offset 15 (40 bytes) and offset 55 (60 bytes), each
                // cut at its first NUL character.
                employeeRecord.FirstName = Encoding.UTF8.GetString(CommandResult, 15, 40);
                firstNull = employeeRecord.FirstName.IndexOf((char)0);
                employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, firstNull);
                employeeRecord.LastName = Encoding.UTF8.GetString(CommandResult, 55, 60);
                firstNull = employeeRecord.LastName.IndexOf((char)0);
                employeeRecord.LastName = employeeRecord.LastName.Substring(0, firstNull);
                // SectionId is always set to 0; bytes 115 to 120 of the reply are not read.
                employeeRecord.SectionId = 0;
                employeeRecord.GetIoImage = CommandResult[121] != 0;
                employeeRecord.Manager = CommandResult[122] != 0;
                employeeRecord.IsIoAllowed = CommandResult[123] != 0;
                employeeRecord.IsRelayAllowed = CommandResult[124] != 0;

                return true;
            }
            catch (Exception)
            {
                // Any failure after the HDLC check, including a bad reply length, sets
                // employeeRecord to null and returns false.
                employeeRecord = null;
                return false;
            }
        }
        /// <summary>
        ///  For  ST,STM,STP Add or Update User by Device command
        /// </summary>
        /// <param name="emRecord"></param>
        /// <exception cref="HardwareException">NotSupported</exception>
        public HdlcResults AddUpdateUserStShine(EmployeeRecord emRecord)
        {

            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            try
            {
                byte[] CommandResult;
                // Builds the same 133-byte command as AddFullPersonItemStShine before connecting,
                // so a record that cannot be encoded fails before anything is sent.
                byte[] cmdData = CreatePersonCommandStShine(emRecord);


                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                CommandResult = _connection.SendCommandAndGetHdlcResult(cmdData);

                if (CommandResult == null || CommandResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (CommandResult.Length != 1)
                    throw new InvalidRecordException(CommandResult.ToString());

                // Returns the clock's raw status; every exception after the HDLC check becomes
                // HdlcResults.Error.
                return Hdlc.GetResultType(CommandResult);
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }

        }

        /// <summary>
        /// For  ST,STM,STP for Get users and templates count.
        /// It also retrives the packet count to send request subsequently.
        /// </summary>
        /// <param name="usersCount">Retrieving users count</param>
        /// <param name="templatesCount">Retrieving templates count</param>
        /// <param name="packetCount">Retrieving packet count</param>
        public HdlcResults GetCountOfUsersAndTemplatesStShine(out int usersCount,
            out int templatesCount, out int packetCount)
        {
            // The outputs are zeroed first, so they hold 0 on every error path.
            usersCount = 0;
            templatesCount = 0;
            packetCount = 0;
            try
            {
                // Here the HDLC check is inside the try, so a non-HDLC clock yields Error instead
                // of an exception.
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();

                // CheckContinue is sent with SendCommand and the reply is collected separately
                // below, without clearing the input buffer first.
                byte[] Command = new byte[] { (byte)Commands.CheckContinue };
                _connection.SendCommand(Command);

                // Up to 40 read attempts with a one-second sleep after each failed read, so a slow
                // clock gets roughly 40 seconds plus read timeouts to answer.
                int Retry = 40, count = 0;
                while (count < Retry)
                {
                    try
                    {
                        byte[] rspData;
                        HdlcPacket packet = _connection.GetHdlcPacket(out rspData);
                        if (rspData == null || rspData.Length == 0)
                            throw new InvalidRecordException(string.Empty);

                        byte[] commandResult = packet.GetData();

                        // A five-byte reply holds the template count (2 bytes), the user count (2
                        // bytes) and the packet count (1 byte). A packet count of 3 means
                        // GetUserListAndUserTemplateCountStShine must request packets 0, 1 and 2.
                        // Any other length returns Error at once without further reads.
                        if (commandResult.Length == 5)
                        {
                            templatesCount = Hdlc.BytesToInt32(commandResult, 0, 2);
                            usersCount = Hdlc.BytesToInt32(commandResult, 2, 2);
                            packetCount = Hdlc.BytesToInt32(commandResult, 4, 1);
                            return HdlcResults.Success;
                        }

                        return HdlcResults.Error;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        count++;
                    }
                }

            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }

            // Reached only after all 40 reads have failed.
            return HdlcResults.Error;
        }

        /// <summary>
        ///For  ST,STM,STP Retrives the user list with the templates onboard and populates the parameter 
        /// </summary>
        /// <param name="userIdList">Retrieved user id list</param>
        /// <param name="packetCount">Packet count to iterate through</param>
        /// <returns>true if command succesful</returns>
        public bool GetUserListAndUserTemplateCountStShine(out Dictionary<long, int> userIdList, int packetCount)
        {
            // The dictionary is created up front and keeps the entries from packets read before a
            // failure, even when false is returned.
            userIdList = new Dictionary<long, int>();
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();

                // Packets are requested by index 0 to packetCount - 1, with the index sent as the
                // first byte of Hdlc.Int32ToBytes(i). A packetCount of zero sends nothing and
                // returns true with an empty list.
                for (int i = 0; i < packetCount; i++)
                {
                    byte[] sendData = new byte[] { (byte)Commands.M, Hdlc.Int32ToBytes(i)[0] };
                    byte[] commandResult = _connection.SendCommandAndGetHdlcResult(sendData);
                    if (commandResult == null || commandResult.Length == 0)
                        throw new InvalidRecordException(string.Empty);

                    // Replies whose length is not a multiple of 5 are skipped without error, and
                    // the walk moves on to the next packet.
                    if ((commandResult.Length % 5) == 0)
                    {
                        // Each 5-byte entry holds a UID from its first 4 bytes and a template
                        // count from the fifth. A 10-byte reply gives two entries, at offsets 0
                        // and 5.
                        for (int j = 0; j <= (commandResult.Length - 5); j += 5)
                        {
                            byte[] entry = new byte[5];
                            Array.Copy(commandResult, j, entry, 0, 5);
                            long uid = Hdlc.BytesToInt64(entry, 0, 4);
                            int templateCount = Hdlc.BytesToInt32(entry, 4, 1);
                            // Dictionary.Add throws on a repeated UID, which ends the walk and
                            // makes the method return false.
                            userIdList.Add(uid, templateCount);
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// For  ST,STM,STP Get template of employee specified by uid and finger index.
        /// </summary>
        /// <param name="userId">uid of employee to retrive templates of</param>
        /// <param name="fingerIndex">finger index to retrive template of</param>
        /// <returns>template data, or null on failure</returns>
        public byte[] GetTemplateStShine(long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();

                // A template is 384 bytes, fetched as four 96-byte parts.
                byte[] responseTemp = new byte[384];
                byte[] uidBytes = Hdlc.Int64ToBytes(userId);
                // Request layout: GetTemplate command byte, four UID bytes, finger index byte,
                // then a part index byte from 0 to 3 filled in by the loop.
                byte[] sendData = new byte[7];
                sendData[0] = (byte)Commands.GetTemplate;
                Array.Copy(uidBytes, 0, sendData, 1, 4);
                sendData[5] = Hdlc.Int32ToBytes(fingerIndex)[0];
                int startIndex = 0;

                for (int i = 0; i < 4; i++)
                {
                    sendData[6] = Hdlc.Int32ToBytes(i)[0];
                    byte[] commandResult = _connection.SendCommandAndGetHdlcResult(sendData);
                    // Every part must be exactly 96 bytes; one short or missing part makes the
                    // whole call return null rather than a partial template.
                    if (commandResult == null || commandResult.Length != 96)
                        throw new InvalidRecordException(string.Empty);
                    // Part i lands at offset i * 96, so part 2 starts at byte 192.
                    Array.Copy(commandResult, 0, responseTemp, startIndex, 96);
                    startIndex += 96;
                }

                return responseTemp;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        ///For  ST,STM,STP. Enroll by template provided. Templates obtained from other IDR clock can be used to enroll.
        /// This command is used by central software and through communication protocol.
        /// </summary>
        /// <param name="template">Template data to enroll</param>
        /// <param name="userId">useruId to enroll</param>
        /// <param name="fingerIndex">fingerIndex to enroll</param>
        /// <returns>Success if all template parts were accepted</returns>
        public virtual HdlcResults EnrollUserByTemplateStShine(byte[] template, long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();

                byte[] uidBytes = Hdlc.Int64ToBytes(userId);
                HdlcResults res = HdlcResults.Error;
                // 103 bytes: the same seven header bytes as GetTemplateStShine (SetTemplate
                // instead of GetTemplate, UID, finger, part index) plus one 96-byte template
                // slice.
                byte[] sendData = new byte[103];
                sendData[0] = (byte)Commands.SetTemplate;
                Array.Copy(uidBytes, 0, sendData, 1, 4);
                sendData[5] = Hdlc.Int32ToBytes(fingerIndex)[0];
                int startIndex = 0;

                for (int i = 0; i < 4; i++)
                {
                    sendData[6] = Hdlc.Int32ToBytes(i)[0];
                    // The template must hold at least 384 bytes; a shorter array makes Array.Copy
                    // throw, which returns Error.
                    Array.Copy(template, startIndex, sendData, 7, 96);
                    byte[] commandResult = _connection.SendCommandAndGetHdlcResult(sendData);
                    if (commandResult == null || commandResult.Length != 1)
                        throw new InvalidRecordException(string.Empty);
                    res = Hdlc.GetResultType(commandResult);
                    // Stops at the first rejected part; parts already accepted by the clock are
                    // not withdrawn.
                    if (res != HdlcResults.Success)
                        throw new InvalidRecordException(string.Empty);

                    startIndex += 96;
                }

                // Only reached after all four parts returned Success, so res is Success here.
                return res;
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        ///For  ST,STM,STP Delete user from device.
        /// </summary>
        /// <param name="employeeId">employee id to delete</param>
        /// <returns>true if deletion is success</returns>
        public bool DeleteUserStShine(long employeeId)
        {

            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // The D command carries five UID bytes, whereas the template commands carry four.
            byte[] uid = Hdlc.Int64ToBytes(employeeId);
            byte[] sendData = new byte[6];
            try
            {
                sendData[0] = (byte)Commands.D;
                Array.Copy(uid, 0, sendData, 1, 5);

                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);

                byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(sendData);

                if (CommandResult == null || CommandResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (CommandResult.Length != 1)
                    throw new InvalidRecordException(CommandResult.ToString());

                return Hdlc.GetResultType(CommandResult) == HdlcResults.Success;
            }
            catch (Exception)
            {
                // Any failure after the HDLC check, including a non-one-byte reply, returns false.
                return false;
            }
        }

        /// <summary>
        /// For  ST,STM,STP Deletes user templates stored
        /// </summary>
        /// <param name="userId">employee if to delete templates of</param>
        /// <returns>true if success</returns>
        public bool DeleteUserAllTemplatesStShine(long userId)
        {
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);
                if (!_connection.Connected)
                    _connection.Connect();

                byte[] data = new byte[5];
                // Only four UID bytes follow the command byte, as in the other template commands.
                byte[] uidData = Hdlc.Int64ToBytes(userId);
                data[0] = (byte)Commands.DeleteUserAllTemplate;
                Array.Copy(uidData, 0, data, 1, 4);
                byte[] response = _connection.SendCommandAndGetHdlcResult(data);
                if (response == null || response.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (response.Length != 1)
                    throw new InvalidRecordException(response.ToString());

                if (Hdlc.GetResultType(response) == HdlcResults.Success)
                    return true;
            }
            catch (Exception)
            {
            }
            // False covers a non-success status and every exception, including NotSupported, which
            // this method does not let through.
            return false;
        }

        /// <summary>
        /// For  ST,STM,STP This command enrolls an employee by UID using the scan function.
        /// </summary>
        /// <param name="userId">UID to enroll</param>
        /// <returns>true if command success</returns>
        public virtual bool EnrollByScanStShine(long userId)
        {

            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] uidBytes = Hdlc.Int64ToBytes(userId);
            byte[] sendData = new byte[5];
            sendData[0] = (byte)Commands.H;
            Array.Copy(uidBytes, 0, sendData, 1, 4);

            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);

            // The H command is sent without waiting for a reply; if SendCommand reports failure
            // the method returns false at once.
            if (_connection.SendCommand(sendData))
            {
                // Polls up to 20 reads, sleeping 100 ms after each failed one, for the single
                // status byte; the first valid reply decides the result.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {

                        byte[] temp;
                        HdlcPacket packet = _connection.GetHdlcPacket(out temp);
                        byte[] CommandResult = packet.GetData();

                        if (CommandResult == null ||
                            CommandResult.Length == 0)
                            throw new InvalidRecordException(string.Empty);

                        if (CommandResult.Length != 1)
                            throw new InvalidRecordException(CommandResult.ToString());

                        return Hdlc.GetResultType(CommandResult) == HdlcResults.Success;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            
            // Reached when sending failed or all 20 reads failed.
            return false;
        }

        /// <summary>
        /// For  ST,STM,STP  Turn off sensor and turn on it again.
        /// </summary>
        public void TurnOffAndOnStShineZkSensor()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // Reboot is sent twice, first with argument 0 and then with 1. Both replies are
            // ignored, and there is no connect or input-buffer clear before either send.
            byte[] Command = new byte[2];
            Command[0] = (byte)Commands.Reboot;
            Command[1] = 0;

            byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(Command);

            Command[1] = 1;

            CommandResult = _connection.SendCommandAndGetHdlcResult(Command);
        }

        /// <summary>
        /// For   ST,STM,STP. Special command to Erase all records of Device
        /// </summary>
        /// <param name="password">password to erase all device records</param>
        /// <returns>true if command success</returns>
        /// <exception cref="HardwareException">NotSupported</exception>
        public bool EraseAllRecords(int password)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // The password must equal the fixed constant in this check; otherwise InvalidPassword
            // is thrown before anything is sent.
            if (password != -1683825772)
                throw new HardwareException(InvalidPassword);

            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);

            byte[] Command = new byte[] { (byte)Commands.EraseAllRecords };

            byte[] CommandResult = _connection.SendCommandAndGetHdlcResult(Command);

            // Only an empty reply is rejected; any other length goes to Hdlc.GetResultType.
            // Failures throw here instead of returning false.
            if (CommandResult == null || CommandResult.Length == 0)
                throw new InvalidRecordException(string.Empty);

            HdlcResults result = Hdlc.GetResultType(CommandResult);
            return (result == HdlcResults.Success);
        }


        /// <summary>
        /// Gets Wifi state as boolean values(true or false)
        /// </summary>
        /// <exception cref="HardwareException">HardwareException</exception>
        /// <returns></returns>
        public bool GetWifiActivity()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] resultData = ReadHdlcParameter(HdlcParameters.WifiActivity);

            if (resultData == null)
                throw new HardwareException("No Response From Clock");

            if (resultData.Length != 1)
                throw new HardwareException("Unknown Clock Command");

            // Exactly one byte is expected: 0 means off, 1 means on, and any other value throws.
            switch (resultData[0])
            {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        /// <summary>
        /// Gets Wifi SSID name as string.
        /// </summary>
        /// <exception cref="HardwareException">HardwareException</exception>
        /// <exception cref="InvalidDataInRecordException">InvalidDataInRecordException</exception>
        /// <returns></returns>
        public string GetWifiSsidName()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] resultData = ReadHdlcParameter(HdlcParameters.WifiSsidName);
            // The name reply must be 1 to 30 bytes long and end with a zero terminator.
            if (resultData.Length == 0 || resultData.Length > 30)
                throw new InvalidDataInRecordException("Length of data is invalid : " + resultData.Length);
            if (resultData[resultData.Length - 1] != 0)
                throw new InvalidDataInRecordException("");


            // The terminator is dropped and the rest is decoded with Encoding.Default, whose code
            // page depends on the platform.
            Array.Resize(ref resultData, resultData.Length - 1);
            return System.Text.Encoding.Default.GetString(resultData);
        }

        /// <summary>
        /// Gets Wifi SSID password as string
        /// </summary>
        /// <exception cref="HardwareException">HardwareException</exception>
        /// <exception cref="InvalidDataInRecordException">InvalidDataInRecordException</exception>
        /// <returns></returns>
        public string GetWifiSsidPassword()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] resultData = ReadHdlcParameter(HdlcParameters.WifiSsidPassword);

            // Same rules as the SSID name, but the reply may be up to 33 bytes.
            if (resultData.Length == 0 || resultData.Length > 33)
                throw new InvalidDataInRecordException("Length of data is invalid : " + resultData.Length);
            if (resultData[resultData.Length - 1] != 0)
                throw new InvalidDataInRecordException("");


            Array.Resize(ref resultData, resultData.Length - 1);
            return System.Text.Encoding.Default.GetString(resultData);
        }

        /// <summary>
        /// Gets the wifi mac address as string
        /// </summary>
        /// <exception cref="HardwareException">HardwareException</exception>
        /// <exception cref="InvalidRecordException">InvalidRecordException</exception>
        /// <returns></returns>
        public string GetWifiMacAddress()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] resultData = ReadHdlcParameter(HdlcParameters.WifiMacAddress);

            // Exactly 12 bytes are expected.
            if (resultData.Length != 12)
                throw new InvalidRecordException("Data Length is invalid");

            // Each byte becomes two uppercase hex digits, padded so 0x0A gives "0A", and the 12
            // groups are joined by dashes.
            return (resultData[0].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[1].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[2].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[3].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[4].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[5].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[6].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[7].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[8].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[9].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[10].ToString("X").PadLeft(2, '0') + "-" +
                    resultData[11].ToString("X").PadLeft(2, '0'));
        }


        /// <summary>
        ///  Sets the wifi activity.
        /// </summary>
        /// <param name="active">if set to <c>true</c> [active].</param>
        /// <returns></returns>
        /// <exception cref="HardwareException">HardwareException.</exception>
        public bool SetWifiActivity(bool active)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            // The activity is written as a single byte, 1 or 0.
            return WriteHdlcParameter(HdlcParameters.WifiActivity,
                new byte[] { Convert.ToByte(active ? 1 : 0) });
        }

        /// <summary>
        /// Sets the wifi SSID name.
        /// </summary>
        /// <param name="ssidName">Name of the ssid.</param>
        /// <returns></returns>
        /// <exception cref="HardwareException">HardwareException.</exception>
        /// <exception cref="System.IO.InvalidDataException">Length of SSID name is zero</exception>
        /// <exception cref="System.IO.InvalidDataException">Max Length of SSID name is 30 characters</exception>
        public bool SetWifiSsidName(string ssidName)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            if (string.IsNullOrEmpty(ssidName))
                throw new System.IO.InvalidDataException("Length of SSID name is zero");

            byte[] ssidNameBytes = Hdlc.StringToBytes(ssidName);

            // The limit applies to the bytes from Hdlc.StringToBytes, not to the number of
            // characters.
            if (ssidNameBytes.Length > 30)
                throw new System.IO.InvalidDataException("Max Length of SSID name is 30 characters");

            return WriteHdlcParameter(HdlcParameters.WifiSsidName, ssidNameBytes);
        }

        /// <summary>
        /// For  ST,STM,STP Sets the wifi SSID password.This password is required to connect wifi.
        /// </summary>
        /// <param name="ssidPassword">The SSID password.</param>
        /// <returns>
        /// true if success.
        /// </returns>
        /// <exception cref="HardwareException">HardwareException.</exception>
        /// <exception cref="System.IO.InvalidDataException">Length of SSID password is zero</exception>
        /// <exception cref="System.IO.InvalidDataException">SSID password is too long</exception>
        public bool SetWifiSsidPassword(string ssidPassword)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            if (string.IsNullOrEmpty(ssidPassword))
                throw new System.IO.InvalidDataException("Length of SSID password is zero");

            byte[] passwordBytes = Hdlc.StringToBytes(ssidPassword);

            // The limit is 33 bytes, matching the length GetWifiSsidPassword accepts.
            if (passwordBytes.Length > 33)
                throw new System.IO.InvalidDataException("Max Length of SSID password is 30 characters");

            return WriteHdlcParameter(HdlcParameters.WifiSsidPassword, passwordBytes);
        }

        /// <summary>
        /// Sets the wifi access point password. This password is required to connect to access point via wifi
        /// </summary>
        /// <param name="ssidPassword">The SSID password.</param>
        /// <returns>true if success</returns>
        /// <exception cref="HardwareException">HardwareException.</exception>
        /// <exception cref="System.IO.InvalidDataException">Length of access point password is zero</exception>
        /// <exception cref="System.IO.InvalidDataException">Access point password is too long</exception>
        public bool SetWifiAccessPointPassword(string ssidPassword)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            if (string.IsNullOrEmpty(ssidPassword))
                throw new System.IO.InvalidDataException("Length of access point password is zero");

            byte[] passwordBytes = Hdlc.StringToBytes(ssidPassword);

            if (passwordBytes.Length > 33)
                throw new System.IO.InvalidDataException("Max Length of access point password is 30 characters");

            // The password bytes are written under HdlcParameters.PowerManagement_W.
            return WriteHdlcParameter(HdlcParameters.PowerManagement_W, passwordBytes);
        }
        /// <summary>
        /// Sets the wifi mac address
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool SetWifiMacAddress(string value)
        {
            // The MAC text is turned into bytes by ConvertWifiMacAddressToHdlcNumber; non-HDLC
            // clocks throw NotSupported.
            if (IsHdlcProtocol())
                return WriteHdlcParameter(HdlcParameters.WifiMacAddress,
                    ConvertWifiMacAddressToHdlcNumber(value));
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Stream Update Firmware
        /// </summary>
        /// <param name="type">Type of update</param>
        /// <param name="updateFileBytes">Update file content</param>
        /// <param name="maxPacketLen">Maximum Packet 256-10000</param>
        /// <param name="packetCount">Packet count</param>
        /// <returns>True/False</returns>
        public bool UpgradeDeviceByStream(UpdateType type,byte[] updateFileBytes, int maxPacketLen,out int packetCount)
        {
            // Only HDLC clocks take an upgrade, and only of a file that is not empty.
            if (!IsHdlcProtocol() || updateFileBytes.Length == 0)
                throw new HardwareException(NotSupported);

            // Set only after the argument check, so on a throw the caller receives no packet
            // count.
            packetCount = 0;

            // Packet size outside 256 to 10000 throws before any data is sent.
            if(maxPacketLen>10000||maxPacketLen<256)
                throw new Briraria_OutOfRangeException("maxPacketLen must be in range of 256-10000");

            // The file is copied into a MemoryStream so BinaryReader can read it in slices; the
            // stream is disposed in finally.
            MemoryStream tempFileStream = new MemoryStream();

            tempFileStream.Write(updateFileBytes, 0, updateFileBytes.Length);
            try
            {
                using (BinaryReader reader = new BinaryReader(tempFileStream))
                {
                    if (reader.BaseStream.Length == 0)
                        return false;

                    reader.BaseStream.Position = 0;
                    int dataLeng = 0;
                    int packetNumber = 0;
                    bool finished = false;
                    while (finished == false)
                    {

                        // Reads the next slice of at most maxPacketLen bytes.
                        byte[] data = reader.ReadBytes(maxPacketLen);
                        // Last-packet test. With 600 bytes and 256 per packet, the reads give 256,
                        // 256 and 88, and the short third read ends the loop. With 512 bytes, the
                        // second read already reaches the stream length, so no empty packet is
                        // sent.
                        finished = (data.Length < maxPacketLen || dataLeng + data.Length == reader.BaseStream.Length);
                        // The last packet carries 65535 instead of its sequence number; only the
                        // first two bytes of either value go into the command.
                        byte[] uPacketNumber = (finished == true) ? Hdlc.Int32ToBytes(65535) : Hdlc.Int32ToBytes(packetNumber);
                        byte[] sendCommand = new byte[data.Length + 3];

                        //-Copy The Data Type-//
                        switch (type)
                        {
                            // The update type picks the command byte: U for STVision, UploadFile
                            // for sensor firmware.
                            case UpdateType.STVision:
                                sendCommand[0] = (byte)Commands.U;
                                break;
                            case UpdateType.SensorFirmware:
                                sendCommand[0] = (byte)Commands.UploadFile;
                                break;
                        }

                        Array.Copy(uPacketNumber, 0, sendCommand, 1, 2);
                        Array.Copy(data, 0, sendCommand, 3, data.Length);

                        bool HdlcError = true;

                        if (!_connection.Connected)
                            _connection.Connect();
                        _connection.ClearInputBuffer(false);
                        // Each packet is sent up to three times and accepted once the first two
                        // reply bytes echo its packet number. Three mismatches return false with
                        // packetCount equal to the packets already accepted.
                        for (int i = 0; i < 3; i++)
                        {
                            //-Send packet 3 times if some errors are returned-//
                            byte[] rspData = _connection.SendCommandAndGetHdlcResult(sendCommand);
                            // A null or too-short reply throws here and the outer catch returns
                            // false.
                            if (rspData[0] != uPacketNumber[0] ||
                               rspData[1] != uPacketNumber[1])
                                continue;
                            else
                            {
                                HdlcError = false;
                                break;
                            }
                        }

                        // Aborts the whole upgrade once a packet fails all three tries.
                        if (HdlcError) return false;
                        Thread.Sleep(10);
                        dataLeng += data.Length;
                        packetNumber += 1;
                        packetCount = packetNumber;
                        // Progress percentage uses long arithmetic so files over about 21 MB do
                        // not overflow int; for example 256 of 600 bytes reports 42.
                        OnProgressChanged((int)(dataLeng * 100L / reader.BaseStream.Length));
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Disposed on every exit path, including early returns and caught exceptions.
                tempFileStream.Dispose();
                tempFileStream = null;
            }
        }//END UpgradeDeviceByStream
        /// <summary>
        /// Updates the firmware from the given bytes.
        /// </summary>
        /// <param name="updateFilesBytes">The update file content.</param>
        /// <param name="packetCount">Number of packets sent.</param>
        /// <returns>True/false</returns>
        /// <exception cref="HardwareException">NotSupported</exception>
        public bool ProgramDeviceByStream(byte[] updateFilesBytes,out int packetCount)
        {
            packetCount = 0;
            if (!IsHdlcProtocol() || updateFilesBytes.Length == 0)
                throw new HardwareException(NotSupported);

            MemoryStream tempFileStream = new MemoryStream();

            // The current timeouts are saved so finally can restore them; the 5000 and 3000
            // fallbacks are used only when _connection is null.
            int readTimeout = this._connection != null ? this._connection.ReadTimeout : 5000;
            int writeTimeout = this._connection != null ? this._connection.WriteTimeout : 3000;
            // Longer timeouts (10000 ms read, 5000 ms write) are in force for the whole transfer.
            this._connection.ReadTimeout = 10000;
            this._connection.WriteTimeout = 5000;
            try
            {
                tempFileStream.Write(updateFilesBytes,0,updateFilesBytes.Length);
                using (BinaryReader reader = new BinaryReader(tempFileStream))
                {
                    if (reader.BaseStream.Length == 0)
                        return false;

                    reader.BaseStream.Position = 0;
                    int dataLen = 0;
                    int packet = 0;
                    bool finished = false;

                    while (!finished)
                    {
                        // Fixed 256-byte slices, always sent with the U command.
                        byte[] data = reader.ReadBytes(256);
                        finished = (data.Length < 256 || dataLen + data.Length == reader.BaseStream.Length);

                        // The same 65535 end marker as UpgradeDeviceByStream, taken from
                        // ushort.MaxValue.
                        byte[] uPacketNumber = (finished) ? Hdlc.Int32ToBytes(ushort.MaxValue) : Hdlc.Int32ToBytes(packet);
                        byte[] sendCommand = new byte[data.Length + 3];
                        sendCommand[0] = (byte)Commands.U;
                        Array.Copy(uPacketNumber, 0, sendCommand, 1, 2);
                        Array.Copy(data, 0, sendCommand, 3, data.Length);

                        bool hdlcError = true;

                        // The same three-try echo check as UpgradeDeviceByStream, but without a
                        // connect or buffer clear before each packet.
                        for (int i = 0; i < 3; i++)
                        {
                            byte[] tempAck = _connection.SendCommandAndGetHdlcResult(sendCommand);
                            if (tempAck[0] != uPacketNumber[0] || tempAck[1] != uPacketNumber[1])
                                continue;
                            hdlcError = false;
                            break;
                        }
                        if (hdlcError == true)
                            return false;

                        Thread.Sleep(10);
                        dataLen += data.Length;
                        packet++;
                        packetCount = packet;
                        OnProgressChanged((int)(dataLen * 100L / reader.BaseStream.Length));
                    }//while loop
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The saved timeouts are restored whether the transfer succeeded, failed or threw.
                if (this._connection != null)
                {
                    this._connection.ReadTimeout = readTimeout;
                    this._connection.WriteTimeout = writeTimeout;
                }
                if (tempFileStream != null)
                    tempFileStream.Dispose();
            }
        }//function ProgramDeviceByStream ends

        /// <summary>
        /// Turns ON the Buzzer for spefied milliseconds.Pass parameter as 0xFFFF for continous beep.To turn off pass 0
        /// </summary>
        /// <param name="duration">
        /// Duration of beep in milliseconds
        /// or 
        /// (0xffff -- To turn on continuous beep.)
        /// or 
        /// (0x0000 -- To turn off beep.)
        /// </param>
        /// <returns>true(command success)</returns>
        /// <exception cref="HardwareException">NotSupported</exception>
        public bool SetFaceDetectionLCD_BuzzerOn(int duration)
        {
            // Only HDLC clocks take the command, with a duration up to 9999 or 0xFFFF.
            if (!IsHdlcProtocol() || (duration > 9999 && duration != 0xFFFF))
                throw new HardwareException(NotSupported);
            // Sends the command byte followed by the first two bytes of
            // Hdlc.Int32ToBytes(duration).
            byte[] param = Hdlc.Int32ToBytes(duration);
            byte[] command = new byte[3];
            command[0] = (byte)Commands.SetFaceDetectionLCD_Buzzer;

            Array.Copy(param, 0, command, 1, 2);
            // Sent without a Connected check and without waiting for a reply; the result is
            // SendCommand's own.
            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(command);
        }

        /// <summary>
        /// Clears the LCD screen.
        /// </summary>
        /// <returns>true (command success)</returns>
        /// <exception cref="HardwareException">NotSupported</exception>
        public bool SetFaceDetectionLCD_ClearScreen()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // A single command byte; like the buzzer it is fire-and-forget after clearing the
            // input buffer.
            byte[] command = new byte[1];
            command[0] = (byte)Commands.SetFaceDetectionLCD_ClearScreen;

            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(command);
        }

        /// <summary>
        /// Set the text of the LCD to display in face detection window
        /// </summary>
        /// <param name="lcdText">Text to show on LCD</param>
        /// <returns>true(command success), false if not supported</returns>
        public bool SetFaceDetectionLCDText(string lcdText)
        {
            // Unlike its neighbours, this method returns false on non-HDLC clocks instead of
            // throwing.
            if (!IsHdlcProtocol())
                return false;
            //first calculate length of text
            int YCoordinate = 40;
            int XCoordinate = 60;
            // Text of 8 or more characters counts one extra, and each counted character beyond two
            // moves X left by 5 from 60. "ABCDE" gives length 5 and X = 45; a 10-character text
            // gives length 11 and X = 15.
            int length = lcdText.Length < 8 ? lcdText.Length : lcdText.Length + 1;
            if (lcdText.Length > 2)
                XCoordinate = XCoordinate - ((length - 2) * 5);
            // The command is the command byte, X, Y (always 40), then the text bytes from
            // Hdlc.StringToBytes.
            byte[] LcdAr = Hdlc.StringToBytes(lcdText);
            byte[] paramData = new byte[] { (byte)XCoordinate, (byte)YCoordinate };


            byte[] command = new byte[paramData.Length + LcdAr.Length + 1];

            command[0] = (byte)Commands.SetFaceDetectionLCD_Text;

            Array.Copy(paramData, 0, command, 1, paramData.Length);
            Array.Copy(LcdAr, 0, command, paramData.Length + 1, LcdAr.Length);

            // No input-buffer clear and no reply is read; the result is only whether SendCommand
            // succeeded.
            return _connection.SendCommand(command);
        }

    }
}
