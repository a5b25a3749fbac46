/*
 * Drives a GSM modem over a serial port in two ways: AT-command exchanges whose sent and received
 * characters are logged into a caller-supplied string, and Modbus RTU frames sent over the same
 * port. Each Modbus request is built as a byte package with two trailing slots. GetCRC fills those
 * slots over all preceding bytes, and Write clears both port buffers before sending unless the
 * application-wide abort event is set. Replies are polled into the shared _buffer by GetResponse,
 * which stops at an expected length, or by GSMGetResponseAfterWait, which stops after silence;
 * CheckCRC and the exception bit of the function byte then judge them. The Get… methods wrap a
 * send and a read in a retry loop and return _buffer itself, so its contents hold only until the
 * next request on this object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Windows.Controls;

namespace MideNex
{
    public class ModbusGsm : ModbusProvider
    {
        /// <summary>
        /// The one port every send and read goes through; Connect opens it and Disconnect closes
        /// it, and the instance is kept for the object's lifetime.
        /// </summary>
        private readonly SerialPort _serialPort;

        /// <summary>
        /// Expected text after a terminal reset, matched as a substring by GSMCheckReset.
        /// </summary>
        public static readonly string[] GsmMsgReset =  {"^SYSSTART"};

        /// <summary>
        /// Order matters in these lists: GSMGetCommandResponse tests entries in array order and
        /// returns true only when the first one found is entry 0, so here OK means success and
        /// ERROR ends the wait with false.
        /// </summary>
        public static readonly string[] GsmMsgOkerr = { "OK", "ERROR" };

        /// <summary>
        /// CONNECT is the success entry; any of the other four found first ends the dial wait with
        /// false.
        /// </summary>
        public static readonly string[] GsmMsgDial = { "CONNECT", "NO DIALTONE", "BUSY", "NO CARRIER", "ERROR" };

        /// <summary>
        /// For voice dialling the success entry is NO CARRIER, the first in the list; if the text
        /// contains it, the result is true even when another entry is also present.
        /// </summary>
        public static readonly string[] GsmMsgVoiceDial = { "NO CARRIER", "NO DIALTONE", "BUSY", "ERROR", "NO ANSWER" };

        /// <summary>
        /// Searched for as a substring in whatever GSMCheckRing drains from the port.
        /// </summary>
        private const string GsmMsgRing = "RING";

        public static string ControllerVervion = "";

        public ModbusGsm()
        {
            // DTR is raised when the port opens. OpenPort sets the 2000 ms timeouts again, and
            // GSMGetCommandResponse later changes ReadTimeout to its own timeout without restoring
            // it.
            _serialPort = new SerialPort { ReadTimeout = 2000, WriteTimeout = 2000, DtrEnable = true};
        }

        public override void Connect(string port, int baudrate)
        {
            PortName = port;
            BaudRate = baudrate;
            // The buffer sizes are set before OpenPort because SerialPort rejects changing them on
            // an open port. Calling Connect on an already open port therefore throws here, outside
            // the ModemException wrapping in OpenPort.
            _serialPort.ReadBufferSize = 1024;
            _serialPort.WriteBufferSize = 1024;
            OpenPort();
        }

        public override void Disconnect()
        {
            try
            {
                // Does nothing when the port is not open. Pending input and output are dropped
                // before closing, and any exception is swallowed, so callers never see a failure
                // from here.
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                    _serialPort.Close();
                }
            }
            catch
            {
            }
        }

        protected override void Write(byte[] bytes, int size)
        {
            // While the abort event is signalled, the bytes are silently not sent; the reply
            // readers check the same event and stop waiting.
            if (App.AbortingOperation.WaitOne(0, false))
                return;

            // Clearing the input first drops stale bytes so that the next read sees only the reply
            // to this write; anything left unread from an earlier exchange is lost.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            _serialPort.Write(bytes, 0, size);
        }

        #region Properties
        public SerialPort Port
        {
            get { return _serialPort; }
        }

        public string PortName
        {
            get { return _serialPort.PortName; }
            set { _serialPort.PortName = value; }
        }

        public int BaudRate
        {
            get { return _serialPort.BaudRate; }
            set { _serialPort.BaudRate = value; }
        }

        /// <summary>
        /// Count of bytes already received and buffered; the readers poll it so that ReadByte never
        /// has to block.
        /// </summary>
        private int BytesToRead
        {
            get { return _serialPort.BytesToRead; }
        }

        public override bool IsOpen
        {
            get { return _serialPort.IsOpen; }
        }
        #endregion

        #region Open

        private void OpenPort()
        {
            try
            {
                // Timeouts are reset to 2000 ms on every open, undoing any ReadTimeout left behind
                // by GSMGetCommandResponse.
                _serialPort.WriteTimeout = 2000;
                _serialPort.ReadTimeout = 2000;
                _serialPort.Open();
            }
            catch (InvalidOperationException ie)
            {
                // Every catch, including the final catch-all, rethrows as ModemException carrying
                // only the original message, so callers need to handle just that one type.
                throw new ModemException(ie.Message);
            }
            catch (ArgumentOutOfRangeException aoe)
            {
                throw new ModemException(aoe.Message);
            }
            catch (ArgumentException ae)
            {
                throw new ModemException(ae.Message);
            }
            catch (System.IO.IOException ioe)
            {
                throw new ModemException(ioe.Message);
            }
            catch (UnauthorizedAccessException uae)
            {
                throw new ModemException(uae.Message);
            }
            catch (Exception e)
            {
                throw new ModemException(e.Message);
            }
        }
        #endregion

        #region Методы 

        private byte ReadByte()
        {
            // Called only while BytesToRead is positive, so the read returns at once instead of
            // waiting out ReadTimeout.
            return (byte)_serialPort.ReadByte();
        }

        private void DiscardOutBuffer()
        {
            _serialPort.DiscardOutBuffer();
        }

        private void DiscardInBuffer()
        {
            _serialPort.DiscardInBuffer();
        }

        #endregion

        #region SendRequests methods

        /// <summary>
        /// Maps the exception code from byte 2 of a Modbus exception reply to a message and always
        /// throws. Codes 1 to 12 have fixed texts; any other value, 0 included, produces a generic
        /// message with the number appended. It never returns normally, so the exception leaves
        /// GSMGetResponseAfterWait and its caller's retry loop.
        /// </summary>
        private static void TranslateResponseToError(byte code)
        {
            switch (code)
            {
                case 1:
                    throw new ModemException("Неправильный запрос к функции 2В!");
                case 2:
                    throw new ModemException("Неправильный адрес в запросе!");
                case 3:
                    throw new ModemException("Неправильная длина данных!");
                case 4:
                    throw new ModemException("Попытка записи в недопустимый адрес памяти!");
                case 5:
                    throw new ModemException("Уставку нельзя изменять по протоколу!");
                case 6:
                    throw new ModemException("Выход за рамки допустимого диапазона значений!");
                case 7:
                    throw new ModemException("Попытка изменения уставки в работе!");
                case 8:
                    throw new ModemException("Перевод в адаптивный режим ЗАПРЕЩЕН! Снизьте частоту как мининимум до частоты дегазации.");
                case 9:
                    throw new ModemException("Перевод в адаптивный режим ЗАПРЕЩЕН! Скорректируйте линейку частот.");
                case 10:
                    throw new ModemException("Введено недопустимое значение параметра! Скорректируйте и попробуйте снова.");
                case 11:
                    throw new ModemException("Изменять запрещено! Дождитесь завершения операции реверса.");
                case 12:
                    throw new ModemException("Изменять запрещено! Остановите станцию и включите  адаптивный режим работы!");
                default:
                    throw new ModemException("Код ошибки: " + code);
            }
        }

        /// <summary>
        /// Builds the fixed 8-byte request used by GetFunctionPackage: address, function, then
        /// register address and value as two big-endian bytes each, then the CRC. Only the low 16
        /// bits of each int are sent; valueAdr 0x0102 with value 0x00FF gives bytes 2 to 5 as 01 02
        /// 00 FF.
        /// </summary>
        private void SendRequestForFunction(byte address, byte function, int valueAdr, int value)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage sendDataPackage = new SendDataPackage(8);
            sendDataPackage[0] = address;
            sendDataPackage[1] = function;
            sendDataPackage[2] = (byte)((valueAdr >> 8) & 0xFF);
            sendDataPackage[3] = (byte)(valueAdr & 0xFF);
            sendDataPackage[4] = (byte)((value >> 8) & 0xFF);
            sendDataPackage[5] = (byte)(value & 0xFF);
            // GetCRC stops two bytes short of the end, so it covers bytes 0 to 5 exactly. _crc is
            // shared and is overwritten by every send and check.
            ModbusGsm.GetCRC(sendDataPackage.Bytes, ref _crc);
            sendDataPackage[6] = _crc[0];
            sendDataPackage[7] = _crc[1];
            Write(sendDataPackage.Bytes, sendDataPackage.PackageSize);            
        }

        /// <summary>
        /// A 15-byte write of three registers: bytes 4 to 6 fix the quantity at 3 and the data byte
        /// count at 6, followed by the three values high byte first and the CRC over bytes 0 to 12.
        /// </summary>
        private void SendRequestForFunction(byte address, byte function, int valueAdr, int value1, int value2, int value3)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage sendDataPackage = new SendDataPackage(15);
            sendDataPackage[0] = address;
            sendDataPackage[1] = function;
            sendDataPackage[2] = (byte) ((valueAdr >> 8) & 0xFF);
            sendDataPackage[3] = (byte) (valueAdr & 0xFF);
            sendDataPackage[4] = 0x00;
            sendDataPackage[5] = 3;
            sendDataPackage[6] = 6;
            sendDataPackage[7] = (byte)((value1 >> 8) & 0xFF);
            sendDataPackage[8] = (byte)(value1 & 0xFF);
            sendDataPackage[9] = (byte)((value2 >> 8) & 0xFF);
            sendDataPackage[10] = (byte)(value2 & 0xFF);
            sendDataPackage[11] = (byte)((value3 >> 8) & 0xFF);
            sendDataPackage[12] = (byte)(value3 & 0xFF);
            ModbusGsm.GetCRC(sendDataPackage.Bytes, ref _crc);
            sendDataPackage[13] = _crc[0];
            sendDataPackage[14] = _crc[1];
            Write(sendDataPackage.Bytes, sendDataPackage.PackageSize);
        }

        /// <summary>
        /// Read-device-identification request (Modbus function 0x2B with type 14) using read code 1
        /// from object 0. The other two 2B requests differ only in bytes 3 and 4.
        /// </summary>
        protected override void SendFunction2BPart1(byte address)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage sendDataPackage = new SendDataPackage(7);
            sendDataPackage[0] = address;
            sendDataPackage[1] = 0x2B;
            sendDataPackage[2] = 14;
            sendDataPackage[3] = 1;
            sendDataPackage[4] = 0;
            ModbusGsm.GetCRC(sendDataPackage.Bytes, ref _crc);
            sendDataPackage[5] = _crc[0];
            sendDataPackage[6] = _crc[1];
            Write(sendDataPackage.Bytes, sendDataPackage.PackageSize);
        }

        /// <summary>
        /// Same 7-byte frame, but with read code 3 for the single object 0x80.
        /// </summary>
        protected override void SendFunction2BPart2(byte address)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage sendDataPackage = new SendDataPackage(7);
            sendDataPackage[0] = address;
            sendDataPackage[1] = 0x2B;
            sendDataPackage[2] = 14;
            sendDataPackage[3] = 3;
            sendDataPackage[4] = 0x80;
            ModbusGsm.GetCRC(sendDataPackage.Bytes, ref _crc);
            sendDataPackage[5] = _crc[0];
            sendDataPackage[6] = _crc[1];
            Write(sendDataPackage.Bytes, sendDataPackage.PackageSize);
        }

        /// <summary>
        /// Same frame as part 2, but for object 0x90.
        /// </summary>
        protected override void SendFunction2BPart3(byte address)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage sendDataPackage = new SendDataPackage(7);
            sendDataPackage[0] = address;
            sendDataPackage[1] = 0x2B;
            sendDataPackage[2] = 14;
            sendDataPackage[3] = 3;
            sendDataPackage[4] = 0x90;
            ModbusGsm.GetCRC(sendDataPackage.Bytes, ref _crc);
            sendDataPackage[5] = _crc[0];
            sendDataPackage[6] = _crc[1];
            Write(sendDataPackage.Bytes, sendDataPackage.PackageSize);
        }

        protected override void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            // Whatever GetBodyFunction returns is copied into a package two bytes longer. GetCRC,
            // which skips the final two bytes, then covers exactly the body, and the CRC goes into
            // the two extra slots, low byte first.
            SendDataPackage body = GetBodyFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction14(byte address, byte function, byte byteCount, byte refType, byte hiFileId, byte lowFileId,
            byte hiRecordNum, byte lowRecordNum, byte hiRecordLen, byte lowRecordLen)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            // Same copy-then-CRC framing as SendFunction, here around a one-record file read built
            // by GetBodyFunction.
            SendDataPackage body = GetBodyFunction(address, function, byteCount, refType, hiFileId, lowFileId, hiRecordNum, lowRecordNum, hiRecordLen, lowRecordLen);
            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction14(byte address, byte function, byte byteCount, byte refType1, byte hiFileId1, byte lowFileId1,
            byte hiRecordNum1, byte lowRecordNum1, byte hiRecordLen1, byte lowRecordLen1, byte refType2, byte hiFileId2, byte lowFileId2,
            byte hiRecordNum2, byte lowRecordNum2, byte hiRecordLen2, byte lowRecordLen2)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            // Two-record variant; both record descriptors go to GetBodyFunction, and only the CRC
            // framing happens here.
            SendDataPackage body = GetBodyFunction(address, function, byteCount, refType1, hiFileId1, lowFileId1, hiRecordNum1, lowRecordNum1,
                hiRecordLen1, lowRecordLen1, refType2, hiFileId2, lowFileId2, hiRecordNum2, lowRecordNum2, hiRecordLen2, lowRecordLen2);
            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        #endregion

        #region GSM Commands

        public void GSMCommandEcho(ref string responseMessage, bool state)
        {
            // The echo state becomes the character '0' or '1', placed just before the final
            // carriage return.
            byte[] data = { 0x41, 0x54, 0x45, (byte)('0' + (state ? 1 : 0)), 0x0D };
            // The exact bytes are appended to responseMessage as characters before sending, so the
            // caller's log shows the command as written; the operator, dial and answer commands
            // follow the same pattern.
            foreach (byte b in data)
                responseMessage += Convert.ToChar(b);
            Write(data, data.Length);
        }

        // Информация об операторе -------------------------
        public void GSMCommandCops(ref string responseMessage)
        {
            byte[] data = { 0x41, 0x54, 0x2B, 0x43, 0x4F, 0x50, 0x53, 0x3D, 0x2C, 0x2C, 0x2C, 0x30, 0x0D };
            foreach (byte b in data)
                responseMessage += Convert.ToChar(b);
            Write(data, data.Length);
        }

        // Команда набора номера
        public void GSMCommandDialing(ref string responseMessage, string phone, bool voicecall)
        {
            List<byte> bytes = new List<byte> { 0x41, 0x54, 0x44 }; // "ATD";
            // Each character of phone is cast straight to a byte, so the number is expected to be
            // plain ASCII.
            foreach (char element in phone)
                bytes.Add((byte)element);
            // A trailing semicolon asks for a voice call rather than a data connection, as in
            // standard AT dialling.
            if (voicecall)
            {
                bytes.Add((byte)';');
            }
            // The carriage return ends the command line; the modem acts on the command only after
            // it arrives.
            bytes.Add((byte)0x0D);

            foreach (byte b in bytes)
                responseMessage += Convert.ToChar(b);

            Write(bytes.ToArray(), bytes.Count);
        }

        // Команда ответа
        public void GSMRingResponse(ref string responseMessage)
        {
            List<byte> bytes = new List<byte> {0x41, 0x54, 0x41, 0x0D}; // ATA
            foreach (byte b in bytes)
                responseMessage += Convert.ToChar(b);
            // Only sends; reading the modem's answer is left to the caller.
            Write(bytes.ToArray(), bytes.Count);
        }

        // ------------------------------------------------
        // Переключить станцию с режима связи в режим команд
        public bool GSMCommandSwitchToCommandMode(ref string responseMessage)
        {
            // A modem that already answers AT is in command mode, so the escape sequence is
            // skipped.
            if (GSMCheckAT(ref responseMessage))
                return true;

            // Makes up to DefaultNumberIteration escape attempts and stops early when the abort
            // event is set.
            for (int i = 0; i < DefaultNumberIteration; i++)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                responseMessage += "+++\n";

                byte[] atstring = new byte[] { 0x2B, 0x2B, 0x2B }; // +++
                // The escape sequence goes out without a carriage return. Only an OK within
                // MODEM_SWITCH ends the loop with true; an ERROR or silence leads to another
                // attempt.
                Write(atstring, 3);

                if (GSMGetCommandResponse(ref responseMessage, GsmTimeout.MODEM_SWITCH, GsmMsgOkerr))
                    return true;
            }
            return false;
        }

        // Обработка команд AT
        // Команда Attention (Внимание). 
        public override bool GSMCheckAT(ref string responseMessage)
        {
            // Each attempt sends AT and waits up to MODEM_AT. An ERROR reply counts as a failed
            // attempt and causes a resend, while OK returns true.
            for (int i = 0; i < DefaultNumberIteration; i++)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                responseMessage += "at\n";

                byte[] atstring = new byte[] {0x41, 0x54, 0x0D}; // AT
                Write(atstring, 3);

                if (GSMGetCommandResponse(ref responseMessage, GsmTimeout.MODEM_AT, GsmMsgOkerr))
                    return true;
            }
            return false;
        }

        // Проверить реакцию станции на сброс системы
        public bool GSMCheckReset(ref string responseMessage)
        {
            // Nothing is sent: this only listens for the reset text until TERMINAL_RESET passes
            // with no new data.
            if (GSMGetCommandResponse(ref responseMessage, GsmTimeout.TERMINAL_RESET, GsmMsgReset))
                return true;
            return false;
        }

        public bool GSMCheckRing()
        {
            string text = "";
            // Drains everything already buffered without waiting; the consumed bytes are gone for
            // any later reader, even when no RING is found.
            while (BytesToRead > 0)
                text += Convert.ToChar(ReadByte());
            if (text.Contains(GsmMsgRing))
                return true;
            return false;
        }

        // ------------------------------------------------
        // Команда выбора формата SMS сообщения: 
        public void GSMSendATCMGF(byte value)
        {
            byte[] bytes = {0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x46, 0x3D, 0x30, 0x0D}; // AT+CMGF=0<CR>
            // value becomes one ASCII character at index 8, so only 0 to 9 produce a digit.
            bytes[8] = (byte)('0' + value);
            Write(bytes, bytes.Length);
        }

        // ------------------------------------------------
        // Команда:Ctrl-Z | ESC
        public void GSMSendCancel()
        {
            List<byte> bytes = new List<byte> {0x1B};
            // The escape byte is sent on its own, with no carriage return.
            Write(bytes.ToArray(), bytes.Count);
        }

        // ------------------------------------------------
        // Команда передачи SMS сообщения: 
        public void GSMSendSMSData(byte[] data)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(data);
            // The payload is sent as given, followed by the 0x1A terminator byte and no carriage
            // return.
            bytes.Add((byte)0x1A);
            Write(bytes.ToArray(), bytes.Count);
        }

        // ------------------------------------------------
        // Команда передачи длинну SMS сообщения: 
        //длину указывать в виде количества пар слов (1 пара = 2 слова = 1 байт),
        public void GSMSendATCMGS(byte value)
        {
            // The count is written in decimal from index 8 onward: 7 gives one digit and 42 gives
            // two. The second test is value < 99, so 99 itself falls through to the three-digit
            // form and is written 099, while 200 is written 200. A byte never exceeds 255, so
            // three digits always suffice.
            if (value < 10)
            {
                byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x53, 0x3D, 0x30, 0x0D }; // При однозначном
                bytes[8] = (byte)('0' + value); // Кол-во пар слов в тексте
                Write(bytes, bytes.Length);
            }
            else if (value < 99)
            {
                byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x53, 0x3D, 0x30, 0x30, 0x0D }; // При двузначном
                bytes[8] = (byte)('0' + value/10); // Кол-во пар слов в тексте
                bytes[9] = (byte)('0' + value % 10); // Кол-во пар слов в тексте
                Write(bytes, bytes.Length);
            }
            else
            {
                byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x53, 0x3D, 0x30, 0x30, 0x30, 0x0D }; // AT+CMGS=000<CR>
                bytes[8] = (byte)('0' + value / 100); // Кол-во пар слов в тексте
                bytes[9] = (byte)('0' + (value % 100)/10); // Кол-во пар слов в тексте
                bytes[10] = (byte)('0' + value % 10); // Кол-во пар слов в тексте
                Write(bytes, bytes.Length);
            }
        }

        // ------------------------------------------------
        // Команда установки места хранения SMS оболочек: 
        public void GSMSendATCSMS(byte value)
        {
            byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x53, 0x4D, 0x53, 0x3D, 0x30, 0x0D }; // AT+CSMS=0<CR>
            // As with GSMSendATCMGF, value becomes a single character, so only 0 to 9 give a
            // digit.
            bytes[8] = (byte)('0' + value);
            Write(bytes, bytes.Length);
        }

        // ------------------------------------------------
        // Команда установки оповещения о приходе SMS:
        public void GSMSendATCNMI()
        {
            byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4E, 0x4D, 0x49, 0x3D, 0x30, 0x2C, 0x30, 0x2C, 0x30, 0x2C, 0x30, 0x2C, 0x31, 0x0D };// "AT+CNMI=0,0,0,0,1\x0D"
            Write(bytes, bytes.Length);
        }

        // ------------------------------------------------
        // Удаление SMS сообщения: 
        public void GSMSendATCMGD(byte value)
        {
            List<byte> bytes = new List<byte> {0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x44, 0x3D}; // AT+CMGD=
            // value.ToString() gives its decimal digits and each one is added back unchanged, so
            // 12 produces '1','2' and a byte yields at most three digits.
            foreach (var c in value.ToString())
            {
                bytes.Add((byte)('0' + (c - '0')));
            }
            bytes.Add((byte)0x0D);
            byte[] byteses = bytes.ToArray();
            Write(byteses, byteses.Length);
        }

        // ------------------------------------------------
        // Команда выбора всех SMS сообщений
        public void GSMGetListOfSMS()
        {
            byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4D, 0x47, 0x4C, 0x3D, 0x34, 0x0D }; // AT+CMGL=4<CR>
            Write(bytes, bytes.Length);
        }

        // ------------------------------------------------
        // Команда получения номера вызова в строке ATCLCC
        public void GSMGetNumberOfRing()
        {
            byte[] bytes = { 0x41, 0x54, 0x2B, 0x43, 0x4C, 0x43, 0x43, 0x0D }; // AT+CLCC<CR>
            Write(bytes, bytes.Length);
        }

        // ------------------------------------------------
        // Команда отбоя связи: 
        public void GSMCommandDisconnect(ref string responseMessage)
        {
            // The log entry is added before the write, and nothing here waits for the modem's
            // reply.
            responseMessage += "ath0\n";
            byte[] atstring = { 0x41, 0x54, 0x48, 0x30, 0x0D }; // ATH0
            Write(atstring, 5);
        }

        #endregion

        #region Read Response

        // Прочитать ответ станции на команду
        public bool GSMGetCommandResponseForSendSMS(ref string responseMessage, GsmTimeout timeout)
        {
            // Waits for the "\r\n> " prompt. Received bytes go to _buffer, to responseMessage and
            // to a local text used for matching, so a prompt split across reads is still found.
            Stopwatch stopWatch = new Stopwatch();
            _buffer.Clear();
            stopWatch.Start();
            string text = "";
            // The numeric value of the timeout enum is used as milliseconds, both for ReadTimeout
            // and for the loop limit.
            _serialPort.ReadTimeout = (int)timeout;

            while (stopWatch.ElapsedMilliseconds < (long)timeout)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;
                if (BytesToRead > 0)
                {
                    while (BytesToRead > 0)
                    {
                        byte data = ReadByte();
                        _buffer.Add(data);
                        char ch = Convert.ToChar(data);
                        responseMessage += ch;
                        text += ch;
                    }
                    if (text.Contains("\r\n> "))
                        return true;
                    // The stopwatch restarts whenever data arrives, so the timeout is the longest
                    // allowed silence, not the total time; a modem that keeps sending without the
                    // prompt keeps this loop running.
                    stopWatch.Reset();
                    stopWatch.Start();
                }
                // The sleep runs after every pass, including passes that read data, so each pass
                // takes at least 200 ms.
                Thread.Sleep(200);
            }
            stopWatch.Stop();
            return false;
        }

        // Прочитать ответ станции на команду
        public bool GSMGetCommandResponse(ref string responseMessage, GsmTimeout timeout, string[] neededResponse)
        {
            // Collects text until an entry of neededResponse appears, with the same idle-timeout
            // rule as the SMS prompt wait; the accumulated text lets a match span several reads.
            Stopwatch stopWatch = new Stopwatch();
            _buffer.Clear();
            stopWatch.Start();
            string readed = "";
            byte data;
            // ReadTimeout is left at this value after return; only OpenPort sets it back to 2000
            // ms.
            _serialPort.ReadTimeout = (int)timeout;
            while (stopWatch.ElapsedMilliseconds < (long)timeout)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                if (BytesToRead > 0)
                {
                    while (BytesToRead > 0)
                    {
                        data = ReadByte();
                        _buffer.Add(data);
                        char ch = Convert.ToChar(data);
                        responseMessage += ch;
                        readed += ch;
                    }

                    // Entries are tested in array order and the first one found decides: the
                    // result is true only if that is entry 0. With GsmMsgOkerr, text containing
                    // ERROR but not OK returns false, and text containing both returns true
                    // because OK is tested first.
                    int i = 0;
                    foreach (string response in neededResponse)
                    {
                        // An abort here only leaves the foreach; the outer loop then sees the same
                        // event and returns false.
                        if (App.AbortingOperation.WaitOne(0, false))
                            break;

                        if (readed.Contains(response))
                        {
                            stopWatch.Stop();
                            return i == 0;
                        }
                        i++;
                    }

                    stopWatch.Reset();
                    stopWatch.Start();
                }
                Thread.Sleep(200);
            }
            stopWatch.Stop();
            return false;
        }

        protected override bool GetResponse(int responseSize)
        {
            // Reads a Modbus reply of known length into _buffer. It stops as soon as responseSize
            // bytes are in, after 6000 ms with no new byte, or on abort.
            const int responseTimeout = 6000;
            bool getResponse = false;

            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Reset();
            stopWatch.Start();

            _buffer.Clear();

            while (stopWatch.ElapsedMilliseconds < responseTimeout)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                if (_serialPort.BytesToRead > 0)
                {
                    while (_serialPort.BytesToRead > 0)
                    {
                        _buffer.Add(ReadByte());
                        // The inner loop stops at responseSize, so bytes beyond it stay in the
                        // port until the next Write discards them.
                        if (_buffer.Count == responseSize)
                            break;
                    }

                    stopWatch.Reset();
                    stopWatch.Start();
                }
                else
                {
                    Thread.Sleep(150);
                }

                if (_buffer.Count == responseSize)
                    break;
            }

            stopWatch.Stop();

            byte[] answer = _buffer.ToArray();

            // CheckCRC treats the last two collected bytes as the CRC, so a short read normally
            // fails here. Fewer than two bytes fail before answer[1] is touched.
            if (CheckCRC(answer))
            {
                // A set high bit in the function byte marks a Modbus exception reply. Unlike
                // GSMGetResponseAfterWait, this only reports false and leaves the retry to the
                // caller.
                if ((answer[1] & 0x80) == 0x00)
                    getResponse = true;
            }

            return getResponse;
        }

        #endregion

        #region Get packages for commands

        /// <summary>
        /// Retries the three-register write until an 8-byte reply passes GetResponse, or until the
        /// attempts run out or the abort event is set; returns null on failure.
        /// </summary>
        public List<byte> GSMGetFunctionPackageFor3Values(byte address, byte function, int valueAdr, int value1, int value2, int value3)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendRequestForFunction(address, function, valueAdr, value1, value2, value3);
                if (GetResponse(8))
                {
                    getResponse = true;
                    break;
                }
            }

            if (!getResponse)
                return null;

            // This is the same list the next request clears and refills, so callers must copy
            // anything they need to keep beyond the next call on this object.
            return _buffer;
        }

        // Отправить функции 05 06
        public override List<byte> GetFunctionPackage(byte address, byte function, int valueAdr, int value)
        {
            bool getResponse = false;

            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendRequestForFunction(address, function, valueAdr, value);
                // An 8-byte reply is expected for these single-value writes.
                if (GetResponse(8))
                {
                    getResponse = true;
                    break;
                }
            }

            if (!getResponse)
                return null;

            return _buffer;
        }

        // Отправить функции 03, 04
        public override List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, int responseSize)
        {
            bool getResponse = false;
            // Exactly two attempts with different expected lengths: the first send waits for
            // responseSize bytes and the second for responseSize + 4. For responseSize 13, the
            // first attempt waits for 13 bytes and the retry for 17.
            int repeatTimes = 2;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                try
                {
                    // repeatTimes has already been decremented, so it is 1 on the first pass and 0
                    // on the second.
                    if (repeatTimes == 1)
                        SendFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
                    if (repeatTimes == 0)
                    {
                        SendFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
                        responseSize += 4;
                    }
                }
                catch
                {
                    // A send failure, such as a closed port, ends the method with null and no
                    // further attempts.
                    return null;
                }

                if (GetResponse(responseSize))
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        // Отправить функции 03, 04
        public override List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                try
                {
                    SendFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
                }
                catch
                {
                    return null;
                }

                // The expected length is 5 plus two bytes per register: address, function, byte
                // count, the data and two CRC bytes. Quantity 0x000A gives 5 + 10 × 2 = 25 bytes.
                if (GetResponse(5 + ((hiQuantity * 256 + lowQuantity) * 2)))
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        public override List<byte> GetFunctionNoRepeat(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity)
        {
            bool getResponse = false;
            // A single attempt, using the same length rule as the GetFunction overload above.
            int repeatTimes = 1;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                try
                {
                    SendFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity);
                }
                catch
                {
                    return null;
                }

                if (GetResponse(5 + ((hiQuantity * 256 + lowQuantity) * 2)))
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        // Отправить функции 05,10
        public override List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, byte[] values)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                // A 150 ms pause comes before every send, the first one included.
                Thread.Sleep(150);
                try
                {
                    SendFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity, values);
                }
                catch
                {
                    return null;
                }

                if (GetResponse(8))
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        // ReadFileRecord
        public override List<byte> GetFunction14(byte address, byte function, byte byteCount, byte refType, byte hiFileId, byte lowFileId,
            byte hiRecordNum, byte lowRecordNum, byte hiRecordLen, byte lowRecordLen)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            // This loop does not check the abort event itself. When the event is set, Write sends
            // nothing and GetResponse returns false at once, yet the remaining attempts still run
            // with their one-second pauses.
            while (repeatTimes-- > 0)
            {
                _buffer.Clear();
                SendFunction14(address, function, byteCount, refType, hiFileId, lowFileId, hiRecordNum, lowRecordNum, hiRecordLen, lowRecordLen);
                // The expected length is 7 plus two bytes per register of the record, so a record
                // length of 4 waits for 7 + 8 = 15 bytes.
                if (GetResponse(7 + ((hiRecordLen * 256 + lowRecordLen) * 2)))
                {
                    getResponse = true;
                    break;
                }
                Thread.Sleep(1000);
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        // ReadFileRecord
        public override List<byte> GetFunction14(byte address, byte function, byte byteCount, byte refType1, byte hiFileId1, byte lowFileId1,
            byte hiRecordNum1, byte lowRecordNum1, byte hiRecordLen1, byte lowRecordLen1, byte refType2, byte hiFileId2, byte lowFileId2,
            byte hiRecordNum2, byte lowRecordNum2, byte hiRecordLen2, byte lowRecordLen2)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                _buffer.Clear();
                SendFunction14(address, function, byteCount, refType1, hiFileId1, lowFileId1, hiRecordNum1, lowRecordNum1, hiRecordLen1,
                    lowRecordLen1, refType2, hiFileId2, lowFileId2, hiRecordNum2, lowRecordNum2, hiRecordLen2, lowRecordLen2);
                // Two records: 9 fixed bytes plus two per register of each record, so lengths 4
                // and 2 wait for 9 + 8 + 4 = 21 bytes.
                if (GetResponse(9 + ((hiRecordLen1 * 256 + lowRecordLen1) * 2) + ((hiRecordLen2 * 256 + lowRecordLen2) * 2)))
                {
                    getResponse = true;
                    break;
                }
                Thread.Sleep(1000);
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        #endregion

        #region Custom methods: Send & Read & Get

        protected override void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity,
            ICollection<byte> values)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();

            // The values pass straight through to GetBodyFunction; only the CRC framing is done
            // here.
            SendDataPackage body = GetBodyFunction(address, function, hiStartAdr, lowStartAdr, hiQuantity, lowQuantity, values);
            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        protected override void SendFunction1019(int address, byte type, int cmdData, List<byte> values)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();

            SendDataPackage body = GetBodyFunction1019(address, type, cmdData, values);
            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        public override List<byte> GetFunctionPackage1019(int address, byte type, int cmdData, List<byte> values)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                _buffer.Clear();
                SendFunction1019(address, type, cmdData, values);
                // Replies must be exactly 11 bytes. Failed attempts pause one second, and as in
                // GetFunction14 the loop itself has no abort check.
                if (GetResponse(11))
                {
                    getResponse = true;
                    break;
                }
                Thread.Sleep(1000);
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        protected override void SendFunction1013(int address, byte stationId, byte hronotype)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            SendDataPackage body = GetBodyFunction1013(address, stationId, hronotype);
            // The package is three bytes longer than the body. The 0x00 written after the body is
            // covered by the CRC, which fills the last two slots.
            SendDataPackage package = new SendDataPackage(body.PackageSize + 3);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];

            package[body.PackageSize] = 0x00;

            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize + 1] = _crc[0];
            package[body.PackageSize + 2] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        public override List<byte> GetFunctionPackage1013(int address, byte stationId, byte hronotype)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendFunction1013(address, stationId, hronotype);
                if (GetResponse(9))
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        public void SendFunction1014(int address, int bits, byte[] values)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();

            // The frame is always 265 bytes: seven header bytes, then values, then the CRC. GetCRC
            // covers bytes 0 to 262, so the CRC lands at the frame's end and matches the bytes
            // before it when values holds 256 bytes (7 + 256 = 263).
            SendDataPackage body = new SendDataPackage(265);
            body[0] = 0xFC;
            body[1] = 0x50;
            // Bytes 2 to 5 carry address and bits high byte first; byte 6 is zero.
            body[2] = (byte)((address >> 8) & 0xFF);
            body[3] = (byte)(address & 0xFF);
            body[4] = (byte)((bits >> 8) & 0xFF);
            body[5] = (byte) (bits & 0xFF);
            body[6] = 0x00;
            int position = 7;

            foreach (byte value in values)
                body[position++] = value;

            GetCRC(body.Bytes, ref _crc);
            body[position++] = _crc[0];
            body[position] = _crc[1];

            Write(body.Bytes, body.PackageSize);
        }

        protected override void SendFunction202X(int address, int blockId, byte bits)
        {
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();

            SendDataPackage body = GetBodyFunction202X(address, blockId, bits);

            SendDataPackage package = new SendDataPackage(body.PackageSize + 2);
            for (int i = 0; i < body.PackageSize; i++)
                package[i] = body[i];
            ModbusGsm.GetCRC(package.Bytes, ref _crc);
            package[body.PackageSize] = _crc[0];
            package[body.PackageSize + 1] = _crc[1];
            Write(package.Bytes, package.PackageSize);
        }

        /// <summary>
        /// Fetches a block split into up to eight sub-blocks, one per set bit of bits, and
        /// reassembles them in bit order. Each of up to 20 passes requests only the sub-blocks
        /// still missing and reads one reply per requested sub-block.
        /// </summary>
        public override List<byte> GetFunction202XPackage(int address, int blockId, byte bits, int subBlockSize)
        {
            bool getResponse = false;
            int countOfInterations = 20;

            int countOfPackages = 0;
            Dictionary<int, bool> packagesDict = new Dictionary<int,bool>();
            try
            {
                // Every set bit among the low eight adds one expected sub-block, marked as not yet
                // received; bits 0x05 expects sub-blocks 0 and 2.
                for (int i = 0; i < 8; i++)
                {
                    if ((bits & (1 << i)) > 0)
                    {
                        countOfPackages++;
                        packagesDict.Add(i, false);
                    }
                }

                //Корректный(правильный) порядок пакетов
                SortedDictionary<int, byte[]> correctPackagesDict = new SortedDictionary<int, byte[]>();

                int curCountOfPackages = countOfPackages;
                int curBits = bits;
                while (countOfInterations-- > 0)
                {
                    if (App.AbortingOperation.WaitOne(0, false))
                        break;

                    _buffer.Clear();

                    SendFunction202X(address, blockId, (byte)curBits);

                    for (int i = 0; i < curCountOfPackages; i++)
                    {
                        // Each reply is 9 header and CRC bytes plus subBlockSize data bytes. A
                        // failed read ends this pass, so the remaining sub-blocks are requested
                        // again on the next one.
                        if (GetResponse(9 + subBlockSize))
                        {
                            // The byte after the header is itself a bit mask naming the sub-block.
                            // With isTCPAnswer set, every offset moves up by 6, so the mask is
                            // read at 12 and the data from 13 instead of 6 and 7.
                            int bitNumber = GSMGetReceivedPackage(_buffer[isTCPAnswer ? 12 : 6]);

                            // A sub-block delivered twice makes Add throw, and the outer catch
                            // turns that into null.
                            correctPackagesDict.Add(bitNumber, _buffer.GetRange(isTCPAnswer ? 13 : 7, subBlockSize).ToArray());
                            packagesDict[bitNumber] = true;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Rebuilds the mask of sub-blocks still missing. For bits 0x05 where only
                    // sub-block 2 arrived, bits2 becomes 0x01 and the next pass reads one package.
                    int count1 = 0;
                    int bits2 = 0;
                    foreach (var pair in packagesDict)
                        if (!pair.Value)
                        {
                            bits2 |= (1 << pair.Key);
                            count1++;
                        }

                    if (bits2 == 0)
                    {
                        getResponse = true;
                        break;
                    }

                    curCountOfPackages = count1;
                    curBits = bits2;
                }

                if (getResponse)
                {
                    _buffer.Clear();
                    // The sorted dictionary yields sub-blocks in ascending bit order. The result
                    // is therefore their data concatenated without headers or CRCs, whatever order
                    // they arrived in.
                    foreach (var pair in correctPackagesDict)
                        _buffer.AddRange(pair.Value);

                    return _buffer;
                }
                else
                    return null;
            }
            catch (Exception)
            {
                // Any exception during the exchange or the reassembly returns null.
                return null;
            }
        }

        /// <summary>
        /// Returns the index of the lowest set bit among the low eight, or -1 when none is set;
        /// 0x04 gives 2 and 0x06 gives 1.
        /// </summary>
        private static int GSMGetReceivedPackage(int bits)
        {
            for (int i = 0; i < 8; i++)
                if ((bits & (1 << i)) > 0)
                    return i;
            return -1;
        }

        public override List<byte> GetFunction2BPart1Package(byte address)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;

            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendFunction2BPart1(address);
                // The 2B replies have no known length, so each attempt uses
                // GSMGetResponseAfterWait and lasts at least 5 s. An exception reply throws out of
                // this loop instead of being retried.
                if (GSMGetResponseAfterWait())
                {
                    getResponse = true;
                    break;
                }
            }

            if (!getResponse)
                return null;
            return _buffer;
        }

        public override List<byte> GetFunction2BPart2Package(byte address)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendFunction2BPart2(address);
                if (GSMGetResponseAfterWait())
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        public override List<byte> GetFunction2BPart3Package(byte address)
        {
            bool getResponse = false;
            int repeatTimes = DefaultNumberIteration;
            while (repeatTimes-- > 0)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                _buffer.Clear();
                SendFunction2BPart3(address);
                if (GSMGetResponseAfterWait())
                {
                    getResponse = true;
                    break;
                }
            }
            if (!getResponse)
                return null;
            return _buffer;
        }

        /// <summary>
        /// Collects bytes into _buffer, without clearing it first, until 5000 ms pass with nothing
        /// new; callers clear the buffer before sending. It never stops on a length, so it always
        /// waits out the full silence.
        /// </summary>
        protected override bool GSMGetResponseAfterWait()
        {
            bool getResponse = false;
            int responseTimeout = 5000;

            Stopwatch stopWatch = new Stopwatch();

            stopWatch.Start();

            while (stopWatch.ElapsedMilliseconds < responseTimeout)
            {
                if (App.AbortingOperation.WaitOne(0, false))
                    break;

                if (BytesToRead > 0)
                {
                    while (BytesToRead > 0)
                        _buffer.Add(ReadByte());

                    stopWatch.Reset();
                    stopWatch.Start();
                }

                Thread.Sleep(200);
            }

            stopWatch.Stop();

            byte[] answer = _buffer.ToArray();
            if (CheckCRC(answer))
            {
                // An exception reply with a valid CRC becomes a thrown ModemException through
                // TranslateResponseToError. A bad CRC, including no reply at all, returns false.
                if ((answer[1] & 0x80) != 0x00)
                    TranslateResponseToError(answer[2]);
                else
                    getResponse = true;
            }

            return getResponse;
        }

        /// <summary>
        /// Compares the last two bytes of a received frame with the CRC computed over the rest;
        /// because GetCRC already skips the last two bytes, the whole frame can be passed in.
        /// Frames shorter than two bytes fail, and the shared _crc is overwritten.
        /// </summary>
        private bool CheckCRC(byte[] message)
        {
            int count = message.Length;

            if (count < 2)
                return false;

            ModbusGsm.GetCRC(message, ref _crc);
            return message[count - 2] == _crc[0] && message[count - 1] == _crc[1];
        }

        /// <summary>
        /// Computes the CRC-16 used by Modbus RTU (start value 0xFFFF, reflected polynomial 0xA001)
        /// over every byte except the last two, which are the slots the CRC is written to or
        /// compared with. Each byte is XORed into the low end, then each of eight right shifts
        /// applies the polynomial when the bit shifted out was 1. crc, which must hold at least two
        /// bytes, receives the low byte at index 0 and the high byte at index 1. A message of two
        /// bytes or fewer leaves 0xFFFF.
        /// </summary>
        public static void GetCRC(byte[] message, ref byte[] crc)
        {
            ushort num = 0xFFFF;
            for (int i = 0; i < message.Length - 2; i++)
            {
                num = (ushort)(num ^ message[i]);
                for (int j = 0; j < 8; j++)
                {
                    char ch = (char)(num & 1);
                    num = (ushort)((ushort)(num >> 1) & 0x7fff);
                    if (ch == '\x0001')
                        num = (ushort)(num ^ 0xa001);
                }
            }
            crc[1] = (byte) ((num >> 8) & 0xFF);
            crc[0] = (byte) (num & 0xFF);
        }

        /// <summary>
        /// Same CRC as GetCRC, but over every byte of the list, for messages that carry no trailing
        /// CRC slots.
        /// </summary>
        public static void GetRealCRC(List<byte> message, ref byte[] crc)
        {
            ushort num = 0xFFFF;
            for (int i = 0; i < message.Count; i++)
            {
                num = (ushort)(num ^ message[i]);
                for (int j = 0; j < 8; j++)
                {
                    char ch = (char)(num & 1);
                    num = (ushort)((ushort)(num >> 1) & 0x7fff);
                    if (ch == '\x0001')
                        num = (ushort)(num ^ 0xa001);
                }
            }
            crc[1] = (byte)((num >> 8) & 0xFF);
            crc[0] = (byte)(num & 0xFF);
        }
        #endregion
    }
}
