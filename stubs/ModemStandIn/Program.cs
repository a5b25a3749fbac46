// Заглушка (stand-in) внешних устройств для MideNex: сервер модемов (TCP), GSM-модем с БСК за ним
// (COM-порт, CSD) или БСК прямо на линии RS-485. Не настоящее устройство и не настоящий сервер:
// только то, что программа шлет и принимает по shared/PROTOCOL.md, чтобы ее задания можно было выполнить.
//
//   dotnet run --project stubs/ModemStandIn -- tcp [порт] [--connected4 | --busy] [--version N] [--compat N]
//   dotnet run --project stubs/ModemStandIn -- serial <порт> [--rtu] [--baud N] [--version N] [--compat N]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModemStandIn
{
    /// <summary>
    /// БСК (unit 252) и контроллер станции за ним
    /// </summary>
    sealed class Bsk
    {
        public const byte Unit = 252;
        public readonly byte StationId = 1;

        // Регистры БСК: 0..297 (как ModemSettings.Data) и белый список с 12360
        readonly ushort[] _regs = new ushort[12410];
        // Входные регистры БСК (fn 4): текстовый лог 3000 байт
        readonly byte[] _textLog = new byte[3000];
        // Контроллер: области fn 3 и fn 4 и файлы записей 0x14 (по 256 записей)
        readonly ushort[] _holding = new ushort[100];
        readonly ushort[] _input = new ushort[50];
        readonly ushort[][] _files = new ushort[10][];
        // Сжатая хронология и лог БСК4
        readonly byte[] _archive;
        readonly byte[] _bsk4Log;
        // Принятая прошивка
        byte[] _image = new byte[0];

        public Bsk(int version, int compat)
        {
            _regs[10] = StationId;
            _regs[26] = (ushort)version;
            _regs[27] = 7;              // FLASH исправны
            _regs[28] = 1;
            _regs[123] = (ushort)compat;

            for (int i = 0; i < _holding.Length; i++) _holding[i] = (ushort)(1000 + i);
            for (int i = 0; i < _input.Length; i++) _input[i] = (ushort)(2000 + i);
            for (int f = 0; f < _files.Length; f++)
            {
                _files[f] = new ushort[256];
                for (int r = 0; r < 256; r++) _files[f][r] = (ushort)(f * 256 + r);
            }

            var line = Encoding.ASCII.GetBytes("MideNex stand-in: BSK log line\n");
            for (int i = 0; i < _textLog.Length; i++) _textLog[i] = line[i % line.Length];

            _archive = Literal(Words(_input).Concat(_files.SelectMany(Words)).ToArray());
            _bsk4Log = Literal(Encoding.ASCII.GetBytes("MideNex stand-in: BSK4 log\n"));
            _regs[102] = (ushort)_archive.Length;
            _regs[103] = (ushort)(_archive.Length >> 16);
            _regs[104] = (ushort)_bsk4Log.Length;
            _regs[105] = (ushort)(_bsk4Log.Length >> 16);
        }

        static IEnumerable<byte> Words(ushort[] words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w });

        /// <summary>
        /// Поток, который разбирает BskDecompressChronologyBuffer: 9 бит (257 + первый байт), второй байт 8 бит,
        /// каждый следующий - бит 0 и 8 бит; старшие биты первыми, добивка нулями до байта
        /// </summary>
        static byte[] Literal(byte[] data)
        {
            var bits = new List<bool>();
            void Put(int value, int count) { for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); }
            for (int i = 0; i < data.Length; i++)
            {
                if (i == 0) Put(257 + data[0], 9);
                else if (i == 1) Put(data[1], 8);
                else { Put(0, 1); Put(data[i], 8); }
            }
            var result = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++)
                if (bits[i]) result[i / 8] |= (byte)(0x80 >> (i % 8));
            return result;
        }

        static int Word(byte[] p, int at) => (p[at] << 8) | p[at + 1];

        static byte[] ReadAnswer(byte unit, byte fn, Func<int, ushort> reg, int start, int count)
        {
            var answer = new List<byte> { unit, fn, (byte)(count * 2) };
            for (int i = start; i < start + count; i++) { ushort v = reg(i); answer.Add((byte)(v >> 8)); answer.Add((byte)v); }
            return answer.ToArray();
        }

        static byte[] Exception(byte[] pdu, byte code) => new[] { pdu[0], (byte)(pdu[1] | 0x80), code };

        /// <summary>
        /// Ответы на запрос (PDU без CRC): пусто - без ответа, несколько - блоки 202X
        /// </summary>
        public List<byte[]> Handle(byte[] pdu)
        {
            try
            {
                if (pdu[0] == Unit) return HandleBsk(pdu);
                if (pdu[0] == StationId) return new List<byte[]> { HandleController(pdu) };
                return new List<byte[]>();
            }
            catch (IndexOutOfRangeException)
            {
                return new List<byte[]> { Exception(pdu, 2) };
            }
        }

        List<byte[]> HandleBsk(byte[] pdu)
        {
            var one = new List<byte[]>();
            switch (pdu[1])
            {
                case 3:
                    one.Add(ReadAnswer(Unit, 3, i => _regs[i], Word(pdu, 2), Word(pdu, 4)));
                    break;
                case 4:
                    one.Add(ReadAnswer(Unit, 4, i => (ushort)((_textLog[2 * i] << 8) | _textLog[2 * i + 1]), Word(pdu, 2), Word(pdu, 4)));
                    break;
                case 6:
                    _regs[Word(pdu, 2)] = (ushort)Word(pdu, 4);
                    one.Add(pdu.Take(6).ToArray());
                    break;
                case 16:
                    for (int i = 0; i < Word(pdu, 4); i++) _regs[Word(pdu, 2) + i] = (ushort)Word(pdu, 7 + 2 * i);
                    one.Add(pdu.Take(6).ToArray());
                    break;
                case 5:
                    return HandleCommand(pdu);
                default:
                    one.Add(Exception(pdu, 1));
                    break;
            }
            return one;
        }

        List<byte[]> HandleCommand(byte[] pdu)
        {
            int address = Word(pdu, 2);
            switch (address)
            {
                case 1013:
                case 2013:
                    _regs[8] |= 16;     // архив готов
                    return new List<byte[]> { pdu };
                case 1018:
                case 2023:
                case 2025:
                    var source = address == 2025 ? _bsk4Log : _archive;
                    int block = Word(pdu, 4);
                    var blocks = new List<byte[]>();
                    for (int bit = 0; bit < 8; bit++)
                    {
                        if ((pdu[6] & (1 << bit)) == 0) continue;
                        var answer = new byte[7 + 1024];
                        Array.Copy(pdu, answer, 6);
                        answer[6] = (byte)(1 << bit);
                        int from = block * 8192 + bit * 1024;
                        if (from < source.Length) Array.Copy(source, from, answer, 7, Math.Min(1024, source.Length - from));
                        blocks.Add(answer);
                    }
                    return blocks;
                case 1019:
                case 2020:
                    var reply = pdu.Take(9).ToArray();
                    int offset = (int)((uint)Word(pdu, 7) << 16 | (uint)Word(pdu, 9));
                    switch (pdu[6])
                    {
                        case 0:
                            int length = Word(pdu, 4);
                            if (_image.Length < offset + length) Array.Resize(ref _image, offset + length);
                            Array.Copy(pdu, 11, _image, offset, length);
                            break;
                        case 1:
                            reply[7] = _image.Length > 251 ? _image[251] : (byte)0;
                            reply[8] = _image.Length > 250 ? _image[250] : (byte)0;
                            break;
                        case 2:
                            _regs[27] |= 0x8000;    // ожидает подтверждения
                            break;
                        case 3:
                            _regs[27] &= 0x7FFF;
                            break;
                    }
                    return new List<byte[]> { reply };
                default:
                    return new List<byte[]> { Exception(pdu, 2) };
            }
        }

        byte[] HandleController(byte[] pdu)
        {
            switch (pdu[1])
            {
                case 3:
                    return ReadAnswer(StationId, 3, i => _holding[i], Word(pdu, 2), Word(pdu, 4));
                case 4:
                    return ReadAnswer(StationId, 4, i => _input[i], Word(pdu, 2), Word(pdu, 4));
                case 0x2B:
                    var data = new byte[pdu[4] == 0x80 ? 48 : pdu[4] == 0x90 ? 8 : 36];
                    if (pdu[4] == 0x80)
                    {
                        data[7] = (byte)(_holding.Length - 1);   // уставки: начало 0, конец
                        data[19] = (byte)(_input.Length - 1);    // fn 4: начало 0, конец
                    }
                    if (pdu[4] == 0x90)
                        data[3] = (byte)_files.Length;
                    if (pdu[4] == 0)        // номер поля, длина, текст: имя, версия, версия ПО
                        new byte[] { 0, 10 }.Concat(Encoding.ASCII.GetBytes("MIDENEX-SI")).Concat(new byte[] { 1, 4 })
                            .Concat(Encoding.ASCII.GetBytes("1.00")).Concat(new byte[] { 2, 4 }).Concat(Encoding.ASCII.GetBytes("1.00")).ToArray().CopyTo(data, 0);
                    return new byte[] { StationId, 0x2B, 0x0E, pdu[3], 0, 0, 0, 1 }.Concat(data).ToArray();
                case 0x14:
                    var answer = new List<byte> { StationId, 0x14, 0 };
                    for (int at = 3; at + 7 <= 3 + pdu[2]; at += 7)
                    {
                        int file = Word(pdu, at + 1), record = Word(pdu, at + 3), count = Word(pdu, at + 5);
                        answer.Add((byte)(2 * count + 1));
                        answer.Add(6);
                        for (int r = record; r < record + count; r++) { answer.Add((byte)(_files[file][r] >> 8)); answer.Add((byte)_files[file][r]); }
                    }
                    answer[2] = (byte)(answer.Count - 3);
                    return answer.ToArray();
                default:
                    return Exception(pdu, 1);
            }
        }
    }

    static class Program
    {
        static Bsk _bsk;

        static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "tcp" && args[0] != "serial") || (args[0] == "serial" && args.Length < 2))
            {
                Console.WriteLine("tcp [порт] [--connected4|--busy] [--version N] [--compat N] | serial <порт> [--rtu] [--baud N] [--version N] [--compat N]");
                return 1;
            }
            int version = int.Parse(Option(args, "--version") ?? "510");
            _bsk = new Bsk(version, int.Parse(Option(args, "--compat") ?? "0"));
            if (args[0] == "tcp")
                RunTcp(args.Length > 1 && !args[1].StartsWith("--") ? int.Parse(args[1]) : 5201,
                       args.Contains("--busy") ? "BUSY" : args.Contains("--connected4") ? "CONNECTED4" : "CONNECTED");
            else
                RunSerial(args[1], int.Parse(Option(args, "--baud") ?? "115200"), args.Contains("--rtu"));
            return 0;
        }

        static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        static void Log(string text) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + text);

        static string Hex(IEnumerable<byte> bytes, int max = 16)
        {
            var list = bytes.ToList();
            return BitConverter.ToString(list.Take(max).ToArray()).Replace('-', ' ') + (list.Count > max ? " … (" + list.Count + ")" : "");
        }

        /// <summary>
        /// CRC-16/Modbus, младший байт первым
        /// </summary>
        static byte[] Crc(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        static byte[] WithCrc(byte[] pdu) => pdu.Concat(Crc(pdu)).ToArray();

        #region TCP: сервер модемов

        static void RunTcp(int port, string answer)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log($"сервер модемов на 127.0.0.1:{port}, ответ на подключение {answer}");
            while (true)
            {
                var client = listener.AcceptSocket();
                try { Session(client, answer); }
                catch (Exception ex) { Log("сессия прервана: " + ex.Message); }
                finally { client.Close(); }
            }
        }

        static void Session(Socket socket, string answer)
        {
            var buffer = new List<byte>();
            var receive = new byte[4096];
            while (buffer.Count < 40)
            {
                int n = socket.Receive(receive);
                if (n == 0) return;
                buffer.AddRange(receive.Take(n));
            }
            string own = Encoding.ASCII.GetString(buffer.Take(20).ToArray()).TrimEnd('\0');
            string modem = Encoding.ASCII.GetString(buffer.Skip(20).Take(20).ToArray()).TrimEnd('\0');
            buffer.RemoveRange(0, 40);
            Log($"<- подключение: клиент {own}, модем {modem}, ответ {answer}");
            socket.Send(Encoding.ASCII.GetBytes(answer));
            if (answer == "BUSY") return;
            bool mbapAlways = answer == "CONNECTED4";

            while (true)
            {
                if (buffer.Count == 0 || !TryTake(buffer, out byte[] message))
                {
                    int n = socket.Receive(receive);
                    if (n == 0) return;
                    buffer.AddRange(receive.Take(n));
                    continue;
                }
                if (message.Length >= 6 && message[0] == 0 && message[1] == 1 && message[2] == 0 && message[3] == 0)
                {
                    var pdu = message.Skip(6).ToArray();
                    Log("<- " + Hex(pdu));
                    var answers = _bsk.Handle(pdu);
                    for (int i = 0; i < answers.Count; i++)
                    {
                        if (i > 0) Thread.Sleep(300);
                        bool rtu = !mbapAlways && pdu[0] == Bsk.Unit;
                        var reply = rtu ? WithCrc(answers[i])
                                        : new byte[] { 0, 1, 0, 0, (byte)(answers[i].Length >> 8), (byte)answers[i].Length }.Concat(answers[i]).ToArray();
                        socket.Send(reply);
                    }
                    continue;
                }
                string text = Encoding.ASCII.GetString(message);
                Log("<- " + text);
                switch (text)
                {
                    case "STOPWORK":
                        return;
                    case "CHCKFRMWR":
                        socket.Send(Encoding.ASCII.GetBytes("LATEST"));
                        Thread.Sleep(300);
                        socket.Send(Encoding.ASCII.GetBytes("00"));
                        break;
                    case "FRMWRBYSRVR":
                        foreach (var token in new[] { "+STEP", "+STEP", "+STEP", "FNLLY" })
                        {
                            Thread.Sleep(300);
                            socket.Send(Encoding.ASCII.GetBytes(token));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Выделить из буфера одно сообщение: кадр MBAP по его длине или текстовую команду
        /// </summary>
        static bool TryTake(List<byte> buffer, out byte[] message)
        {
            message = null;
            int length;
            if (buffer[0] == 0)
            {
                if (buffer.Count < 6) return false;
                length = 6 + ((buffer[4] << 8) | buffer[5]);
                if (buffer.Count < length) return false;
            }
            else
            {
                string text = Encoding.ASCII.GetString(buffer.ToArray());
                var command = new[] { "STOPWORK", "CHCKFRMWR", "FRMWRBYSRVR", "STPFRMWRBYSRVR" }.FirstOrDefault(text.StartsWith);
                if (command == null)
                {
                    if (buffer.Count >= 14) buffer.Clear();
                    return false;
                }
                length = command.Length;
            }
            message = buffer.Take(length).ToArray();
            buffer.RemoveRange(0, length);
            return true;
        }

        #endregion

        #region COM-порт: GSM-модем с БСК или линия RS-485

        sealed class Sms
        {
            public int Index;
            public string Pdu;
        }

        static void RunSerial(string portName, int baudrate, bool rtuOnly)
        {
            var port = new SerialPort(portName, baudrate) { DtrEnable = false, ReadTimeout = 500 };
            port.Open();
            Log($"{(rtuOnly ? "линия RS-485" : "GSM-модем")} на {portName}, {baudrate} бит/с");

            bool dataMode = rtuOnly, awaitingPdu = false;
            var inbox = new List<Sms>();
            int nextIndex = 1;
            var buffer = new List<byte>();
            var silence = System.Diagnostics.Stopwatch.StartNew();

            void Reply(string text) => port.Write(text);

            while (true)
            {
                if (port.BytesToRead > 0)
                {
                    var chunk = new byte[port.BytesToRead];
                    int n = port.Read(chunk, 0, chunk.Length);
                    buffer.AddRange(chunk.Take(n));
                    silence.Restart();
                    continue;
                }
                if (buffer.Count == 0 || silence.ElapsedMilliseconds < 30)
                {
                    Thread.Sleep(5);
                    continue;
                }
                var message = buffer.ToArray();
                buffer.Clear();
                string text = Encoding.ASCII.GetString(message);

                if (awaitingPdu)
                {
                    if (message.Contains((byte)0x1B)) { awaitingPdu = false; Log("<- отмена SMS"); continue; }
                    if (!message.Contains((byte)0x1A)) { buffer.AddRange(message); continue; }
                    awaitingPdu = false;
                    string submit = text.Substring(0, text.IndexOf('\x1A')).ToUpperInvariant();
                    Log("<- SMS " + submit);
                    inbox.Add(new Sms { Index = nextIndex++, Pdu = Deliver(submit) });
                    Reply("\r\n+CMGS: " + (nextIndex - 1) + "\r\n\r\nOK\r\n");
                    continue;
                }

                if (dataMode)
                {
                    if (!rtuOnly && text == "+++") { Log("<- +++"); dataMode = false; Reply("\r\nOK\r\n"); continue; }
                    if (!rtuOnly && text.StartsWith("AT")) { Log("<- " + text.Trim() + " (режим данных, без ответа)"); continue; }
                    if (message.Length < 4 || !Crc(message.Take(message.Length - 2)).SequenceEqual(message.Skip(message.Length - 2)))
                    {
                        Log("<- кадр с неверной CRC: " + Hex(message));
                        continue;
                    }
                    var pdu = message.Take(message.Length - 2).ToArray();
                    Log("<- " + Hex(pdu));
                    foreach (var answer in _bsk.Handle(pdu))
                    {
                        var frame = WithCrc(answer);
                        port.Write(frame, 0, frame.Length);
                    }
                    continue;
                }

                string command = text.Trim().ToUpperInvariant();
                Log("<- " + command);
                if (command.StartsWith("ATD") && command.EndsWith(";"))
                    Reply("\r\nNO CARRIER\r\n");
                else if (command.StartsWith("ATD"))
                {
                    Reply("\r\nCONNECT 9600\r\n");
                    dataMode = true;
                }
                else if (command.StartsWith("AT+CMGS="))
                {
                    Reply("\r\n> ");
                    awaitingPdu = true;
                }
                else if (command.StartsWith("AT+CMGL"))
                {
                    var list = new StringBuilder();
                    foreach (var sms in inbox)
                        list.Append($"\r\n+CMGL: {sms.Index},0,,{sms.Pdu.Length / 2 - 1}\r\n{sms.Pdu}");
                    Reply(list + "\r\n\r\nOK\r\n");
                }
                else if (command.StartsWith("AT+CMGD="))
                {
                    inbox.RemoveAll(s => s.Index.ToString() == command.Substring(8));
                    Reply("\r\nOK\r\n");
                }
                else if (command.StartsWith("AT"))
                    Reply("\r\nOK\r\n");
                else
                    Reply("\r\nERROR\r\n");
            }
        }

        /// <summary>
        /// SMS-SUBMIT (000100 + длина номера + 91 + номер + 0000 + UDL + данные) как принятое SMS-DELIVER от того же номера
        /// </summary>
        static string Deliver(string submit)
        {
            int digits = Convert.ToInt32(submit.Substring(6, 2), 16);
            string number = submit.Substring(10, digits + digits % 2);
            string userData = submit.Substring(10 + number.Length + 4);
            string now = DateTime.Now.ToString("yyMMddHHmmss");
            string stamp = "";
            for (int i = 0; i < now.Length; i += 2) stamp += now[i + 1].ToString() + now[i];
            return "0004" + submit.Substring(6, 2) + "91" + number + "0000" + stamp + "00" + userData;
        }

        #endregion
    }
}
