using System;
using System.Runtime.InteropServices;

namespace TorleTor
{
    public partial class Clock : Device
    {
        /// <summary>
        /// بهینه کردن تصویر و ذخیره کردن آن در دستگاه
        /// </summary>
        /// <param name="lcdImageBytes">آرایه شامل بایت رنگی تصویر (بهینه شده)</param>
        /// <param name="bitmapWidth">عرض تصویر - تصویر ذخیره شده است</param>
        /// <param name="bitmapHeight">ارتفاع تصویر - تصویر ذخیره شده است</param>
        /// <param name="constX">مختصات مطلق در دستگاه- کنترل به دستگاه واگذار میشود چنانچه مقدار منفی داده شود</param>
        /// <param name="constY">مختصات مطلق در دستگاه- کنترل به دستگاه واگذار میشود چنانچه مقدار منفی داده شود</param>
        /// <returns>نتیجه عملکرد</returns>
        public bool SetFaceDetectionLCDBitmap(byte[] lcdImageBytes, int bitmapWidth, int bitmapHeight, int constX = -1, int constY = -1)
        {
            // Only the HDLC protocol carries this command, so other protocols get false instead of
            // an exception.
            if (!IsHdlcProtocol())
                return false;

            int Y, X;
            // The out arguments come back as Y then X, the reverse of the parameter names' usual
            // order.
            CalcImagePosition(lcdImageBytes, bitmapWidth, bitmapHeight, constX, constY, out Y, out X);

            // Position and size are each cast to a single byte, so values above 255 wrap silently.
            byte[] positionBytes = { (byte)X, (byte)Y };
            byte[] sizeBytes = { (byte)bitmapWidth, (byte)bitmapHeight };
            // Packet layout is opcode 0x72, then X, Y, width, height, then the image bytes; the
            // buffer is that length plus 5.
            var hdlcCommand = new byte[lcdImageBytes.Length + positionBytes.Length + sizeBytes.Length + 1];
            hdlcCommand[0] = 0x72;
            Array.Copy(positionBytes, 0, hdlcCommand, 1, positionBytes.Length);
            Array.Copy(sizeBytes, 0, hdlcCommand, positionBytes.Length + 1, sizeBytes.Length);
            Array.Copy(lcdImageBytes, 0, hdlcCommand, positionBytes.Length + sizeBytes.Length + 1, lcdImageBytes.Length);

            // Stale bytes are dropped first so an old reply is not read as the answer to this
            // command.
            _connection.ClearInputBuffer(false);
            byte[] result;
            var hdlcResult = HdlcResults.Error;
            // On a serial line the packet size is lowered to 100 for the image transfer and
            // restored in finally, even when sending throws.
            var serial = _connection as SerialConnection;
            var serialMaxPacketSize = serial != null ? serial.MaxPacketSize : 0;
            if (serial != null)
                serial.MaxPacketSize = 100;
            try
            {
                var res = _connection.SendCommand(hdlcCommand);

                // A failed send is retried once after half a second; a second failure skips
                // reading a reply and returns false.
                if (!res)
                {
                    //Try again
                    System.Threading.Thread.Sleep(0x1F4);
                    res = _connection.SendCommand(hdlcCommand);
                }

                // Up to five replies are read at 500 ms intervals, stopping at the first Success;
                // an unsuccessful reply from the last read is what decides the result.
                if (res)
                    for (int i = 0; i < 5; i++)
                    {
                        _connection.GetResult(out result);
                        if (result != null)
                        {
                            hdlcResult = Hdlc.GetResultType(result);
                            if (hdlcResult == HdlcResults.Success)
                                break;
                        }
                        System.Threading.Thread.Sleep(500);
                    }

                return (hdlcResult == HdlcResults.Success);
            }
            catch
            {
                // Any exception becomes false.
                return false;
            }
            finally
            {
                if (serial != null)
                    serial.MaxPacketSize = serialMaxPacketSize;
            }
        }

        /// <summary>
        /// With a negative constX or constY the device-side default position is computed here;
        /// non-negative values pass through unchanged.
        /// </summary>
        private static void CalcImagePosition(byte[] lcdImageBytes, int bitmapWidth, int bitmapHeight, int constX, int constY, out int y, out int x)
        {
            // Default Y is 14, but images shorter than 34 rows are placed at 22 instead.
            y = (constY < 0) ? 14 : constY;

            if (constY < 0 && bitmapHeight - 20 < 14)
                y = 22;

            // Default X starts at (16 - width) * 2 plus 4 for images of 500 bytes or less; for
            // example width 12 with a 400-byte image gives 8 + 4 = 12.
            x = (constX < 0) ? ((16 - bitmapWidth) * 2) + ((lcdImageBytes.Length > 500) ? 0 : 4) : constX;

            if (constX < 0)
            {
                // Images wider than 15 shift left by 3 per extra column, clamped at 0: width 20
                // with a 600-byte image gives -8 - 15, so 0.
                if (bitmapWidth > 15)
                {
                    x = x - ((bitmapWidth - 15) * 3);
                    if (x < 0)
                        x = 0;
                }
                else if (bitmapWidth < 10)
                    x = x + 20;
            }
        }

        /// <summary>
        /// تنظیم پارامتر پی ای دیاود اینفرا رد تشخيص چهره دستگاه
        /// </summary>
        /// <param name="value">مقدار 0 الی 100 </param>
        /// <returns>نتیجه عملکرد</returns>
        public bool SetFaceDetectionLCD_IRLEDPWM(int value)
        {
            // Out-of-range values throw the same NotSupported exception as a non-HDLC protocol.
            if (!IsHdlcProtocol() || value < 0 || value > 100)
                throw new HardwareException(NotSupported);

            byte[] valueBytes = Hdlc.Int32ToBytes(value);
            var command = new byte[3];
            command[0] = 0x65;
            // Only the first two bytes of the converted value are sent after opcode 0x65; 0 to 100
            // fits in that space.
            Array.Copy(valueBytes, 0, command, 1, 2);

            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(command);
        }

        /// <summary>
        /// وضعیت کلید دستگاه در حالت تشخيص چهره از نظر فشرده شدن یا نشدن آن را برمیگرداند
        /// </summary>
        public bool SetFaceDetectionLCD_GetKeyButtonStatus(out bool isReady)
        {
            // isReady is true only when the device answered with at least one byte; on any failure
            // it stays false and the method returns false.
            isReady = false;
            try
            {
                if (!IsHdlcProtocol())
                    throw new HardwareException(NotSupported);

                _connection.ClearInputBuffer(false);
                var command = new byte[1];
                command[0] = 0x66;
                var resultBytes = _connection.SendCommandAndGetHdlcResult(command);

                if (resultBytes == null || resultBytes.Length == 0)
                    throw new InvalidRecordException(String.Empty);

                isReady = true;
                // A first reply byte of 0x01 means pressed.
                return resultBytes[0] == 0x01;
            }
            catch
            {
                return false;
            }
        }

        public bool SetFaceDetectionLCD_SetDetectionTimeout(int value)
        {
            // Only HDLC clocks take the command, with a timeout from 1 to 10.
            if (!IsHdlcProtocol() || (value <= 0 || value > 10))
                throw new HardwareException(NotSupported);

            HdlcParameters parameter = HdlcParameters.FaceDetectionLCD_Timeout;

            // The full converted value is the parameter payload.
            byte[] valueBytes = Hdlc.Int32ToBytes(value);

            _connection.ClearInputBuffer(false);
            return WriteHdlcParameter(parameter, valueBytes);
        }

        public bool SetFaceDetectionLCD_SetLEDStatus(int timeout, bool IsGreen = true)
        {
            // As with the timeout setter: HDLC only, with a timeout from 0 to 5000.
            if (!IsHdlcProtocol() || (timeout < 0 || timeout > 5000))
                throw new HardwareException(NotSupported);

            var colorBytes = IsGreen ? new byte[] { 0x01 } : new byte[] { 0x00 };
            byte[] timeoutBytes = Hdlc.Int32ToBytes(timeout);

            // Layout is opcode 0x67, a colour byte where 1 is green and 0 is not, then the first
            // two bytes of the timeout.
            var hdlcCommand = new byte[4];
            hdlcCommand[0] = 0x67;
            Array.Copy(colorBytes, 0, hdlcCommand, 1, 1);
            Array.Copy(timeoutBytes, 0, hdlcCommand, 2, 2);

            _connection.ClearInputBuffer(false);
            return _connection.SendCommand(hdlcCommand);
        }

        public delegate void EnrollFingerprintChangedProgressEventHandler(object sender, EnrollFingerprintEventArgs e);

        public delegate void EnrollFingerprintCompletedEventHandler(object sender, EnrollFingerprintEventArgs e);

        public delegate void IdentifyFingerprintCompletedEventHandler(object sender, IdentifyFingerprintEventArgs e);

        /// <summary>
        /// LowByte and HighByte overlay the two bytes of Int16Value, so writing either changes the
        /// other.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
		internal struct ByteArray
        {
            [FieldOffset(0)]
            public byte LowByte;

            [FieldOffset(1)]
            public byte HighByte;

            [FieldOffset(0)]
            public UInt16 Int16Value;

            public ByteArray(byte highByte, byte lowByte, UInt16 int16Value)
            {
                HighByte = highByte;
                LowByte = lowByte;
                // Int16Value is assigned last and overwrites both bytes just set, so highByte and
                // lowByte have no effect.
                Int16Value = int16Value;
            }
        }

        public enum UpdateType
        {
            STVision = 0x00,
            SensorFirmware = 0x01
        }

        public delegate void VerifyFingerprintCompletedEventHandler(object sender, VerifyFingerprintEventArgs e);
    }
}
