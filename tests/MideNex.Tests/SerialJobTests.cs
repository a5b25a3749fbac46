using System;
using System.Linq;
using System.Text;
using MideNex;
using Xunit;

// App.AbortingOperation общий для всех заданий: тесты идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Задания через GSM-модем или RS-485: ModbusGsm на псевдотерминале, тест играет модем
/// </summary>
public class SerialJobTests : IDisposable
{
    readonly Pty _pty = new Pty();
    ModbusGsm Modbus => _pty.Modbus;

    public void Dispose() => _pty.Dispose();

    static string Text(byte[] bytes) => Encoding.ASCII.GetString(bytes);

    [Theory]
    [InlineData("\r\nCONNECT 9600\r\n", true)]
    [InlineData("\r\nBUSY\r\n", false)]
    public void ConnectSendsEchoOffThenDials(string dialAnswer, bool connected)
    {
        var modem = _pty.Answer("\r\nOK\r\n", dialAnswer);
        string text = "";

        Modbus.GSMCommandEcho(ref text, false);
        Assert.True(Modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_AT, ModbusGsm.GsmMsgOkerr));
        Modbus.GSMCommandDialing(ref text, "+79055254123", false);
        Assert.Equal(connected, Modbus.GSMGetCommandResponse(ref text, GsmTimeout.MODEM_DIALING, ModbusGsm.GsmMsgDial));

        var requests = modem.Result;
        Assert.Equal("ATE0\r", Text(requests[0]));
        Assert.Equal("ATD+79055254123\r", Text(requests[1]));
    }

    [Fact]
    public void DisconnectLeavesDataModeThenHangsUp()
    {
        // в режиме данных модем молчит на AT, на +++ переходит в командный режим
        var modem = _pty.Answer(null, null, null, "\r\nOK\r\n", "\r\nOK\r\n");
        string text = "";

        Assert.True(Modbus.GSMCommandSwitchToCommandMode(ref text));
        Modbus.GSMCommandDisconnect(ref text);
        Assert.True(Modbus.GSMGetCommandResponse(ref text, GsmTimeout.COMMAND_WAIT, ModbusGsm.GsmMsgOkerr));

        Assert.Equal(new[] { "AT\r", "AT\r", "AT\r", "+++", "ATH0\r" }, modem.Result.Select(Text));
    }

    [Fact]
    public void ReadSettingsSendsFunction3AndTakesWholeAnswer()
    {
        var answer = Pty.Rtu(new byte[] { 252, 3, 200 }.Concat(Enumerable.Range(0, 200).Select(i => (byte)i)).ToArray());
        var modem = _pty.Answer(answer);

        var array = Modbus.GetFunction(252, 3, 0, 0, 0, 100);

        Assert.Equal(Pty.Rtu(252, 3, 0, 0, 0, 100), modem.Result[0]);
        Assert.Equal(answer, array);
    }

    [Fact]
    public void ReadRefusesExceptionAndBadCrc()
    {
        var exception = Pty.Rtu(252, 0x83, 2);
        var badCrc = Pty.Rtu(252, 3, 2, 0, 1);
        badCrc[6] ^= 0xFF;

        var modem = _pty.Answer(exception);
        Assert.Null(Modbus.GetFunctionNoRepeat(252, 3, 0, 28, 0, 1));
        modem.Wait();

        modem = _pty.Answer(badCrc);
        Assert.Null(Modbus.GetFunctionNoRepeat(252, 3, 0, 28, 0, 1));
        modem.Wait();
    }

    [Fact]
    public void WriteSettingsSendsFunction16WithValues()
    {
        var modem = _pty.Answer(Pty.Rtu(252, 16, 0, 10, 0, 2));

        var response = Modbus.GetFunction(252, 16, 0, 10, 0, 2, new byte[] { 0, 5, 1, 2 });

        Assert.Equal(Pty.Rtu(252, 16, 0, 10, 0, 2, 4, 0, 5, 1, 2), modem.Result[0]);
        Assert.Equal(8, response.Count);
    }

    [Fact]
    public void EventLogPart1IsReadAndInterpreted()
    {
        var data = new byte[36];
        var fields = new byte[] { 0, 4 }.Concat(Encoding.ASCII.GetBytes("SU-1"))
            .Concat(new byte[] { 1, 3 }).Concat(Encoding.ASCII.GetBytes("2.1"))
            .Concat(new byte[] { 2, 4 }).Concat(Encoding.ASCII.GetBytes("7.05")).ToArray();
        fields.CopyTo(data, 0);
        var modem = _pty.Answer(Pty.Rtu(new byte[] { 1, 0x2B, 0x0E, 1, 0, 0, 0, 3 }.Concat(data).ToArray()));

        var array = Modbus.GetFunction2BPart1Package(1);
        var part1 = new Package2BPart1();

        Assert.Equal(Pty.Rtu(1, 0x2B, 0x0E, 1, 0), modem.Result[0]);
        Assert.Equal(46, array.Count);
        Assert.True(part1.Interpret(array.ToArray()));
        Assert.Equal(("SU-1", "2.1", "7.05"), (part1.DeviceId, part1.DeviceVersion, part1.ProgramVersion));
    }

    static byte[] Words(int count, int first) => Enumerable.Range(first, count).SelectMany(i => new[] { (byte)(i >> 8), (byte)i }).ToArray();

    [Fact]
    public void EventLogReadsOneAndTwoFileRecords()
    {
        var one = Pty.Rtu(new byte[] { 1, 0x14, 242, 241, 6 }.Concat(Words(120, 0)).ToArray());
        var two = Pty.Rtu(new byte[] { 1, 0x14, 244, 33, 6 }.Concat(Words(16, 240)).Concat(new byte[] { 209, 6 }).Concat(Words(104, 256)).ToArray());
        var modem = _pty.Answer(one, two);

        var first = Modbus.GetFunction14(1, 0x14, 0x07, 0x06, 0, 0, 0, 0, 0, 120).ToArray();   // буфер ответа общий
        var second = Modbus.GetFunction14(1, 0x14, 0x0E, 0x06, 0, 0, 0, 240, 0, 16, 0x06, 0, 1, 0, 0, 0, 104);

        Assert.Equal(Pty.Rtu(1, 0x14, 7, 6, 0, 0, 0, 0, 0, 120), modem.Result[0]);
        Assert.Equal(Pty.Rtu(1, 0x14, 14, 6, 0, 0, 0, 240, 0, 16, 6, 0, 1, 0, 0, 0, 104), modem.Result[1]);
        Assert.Equal(one, first);
        Assert.Equal(249, second.Count);
        // вторая запись начинается с 7 + 2 * 16 (GetEventLog)
        Assert.Equal(Words(104, 256), second.Skip(7 + 2 * 16).Take(208));
    }

    static byte[] Block(int address, int bit, byte fill) =>
        Pty.Rtu(new byte[] { 0xFC, 5, (byte)(address >> 8), (byte)address, 0, 0, (byte)(1 << bit) }.Concat(Enumerable.Repeat(fill, 1024)).ToArray());

    [Fact]
    public void ArchiveStartsThenBlocksComeInAnyOrderAndMissingOneIsAskedAgain()
    {
        var start = Pty.Rtu(0xFC, 5, 0x03, 0xF5, 1, 2, 0);
        var modem = _pty.Answer(start, Block(1018, 2, 0xC2).Concat(Block(1018, 0, 0xC0)).ToArray(), Block(1018, 1, 0xC1));

        var started = Modbus.GetFunctionPackage1013(1013, 1, 2).ToArray();
        var blocks = Modbus.GetFunction202XPackage(1018, 0, 0x07, 1024);

        Assert.Equal(start, modem.Result[0]);
        Assert.Equal(start, started);
        Assert.Equal(Pty.Rtu(0xFC, 5, 0x03, 0xFA, 0, 0, 0x07), modem.Result[1]);
        Assert.Equal(Pty.Rtu(0xFC, 5, 0x03, 0xFA, 0, 0, 0x02), modem.Result[2]);
        Assert.Equal(Enumerable.Repeat((byte)0xC0, 1024).Concat(Enumerable.Repeat((byte)0xC1, 1024)).Concat(Enumerable.Repeat((byte)0xC2, 1024)), blocks);
    }

    [Fact]
    public void FirmwareChunkCarriesOffsetAndData()
    {
        var chunk = Enumerable.Range(0, 240).Select(i => (byte)i).ToList();
        var modem = _pty.Answer(Pty.Rtu(0xFC, 5, 0x03, 0xFB, 0, 240, 0, 0, 0));

        var response = Modbus.GetFunctionPackage1019(1019, 0, 480, chunk);

        Assert.Equal(Pty.Rtu(new byte[] { 0xFC, 5, 0x03, 0xFB, 0, 240, 0, 0, 0, 0x01, 0xE0 }.Concat(chunk).ToArray()), modem.Result[0]);
        Assert.Equal(11, response.Count);
    }

    [Fact]
    public void LogsAreReadAsInputRegisters()
    {
        var answer = Pty.Rtu(new byte[] { 252, 4, 240 }.Concat(Enumerable.Repeat((byte)'L', 240)).ToArray());
        var modem = _pty.Answer(answer);

        Assert.Equal(answer, Modbus.GetFunction(252, 4, 0, 120, 0, 120));
        Assert.Equal(Pty.Rtu(252, 4, 0, 120, 0, 120), modem.Result[0]);
    }

    [Fact]
    public void SendSmsWaitsForPromptThenSendsPdu()
    {
        const string pdu = "0001000b919750254521f3000005c8329bfd06";
        var modem = _pty.Answer("\r\nOK\r\n", "\r\n> ", "\r\n+CMGS: 1\r\n\r\nOK\r\n");
        string text = "";

        Modbus.GSMSendATCMGF(0);
        Assert.True(Modbus.GSMGetCommandResponse(ref text, GsmTimeout.COMMAND, ModbusGsm.GsmMsgOkerr));
        Modbus.GSMSendATCMGS((byte)(pdu.Length / 2 - 1));
        Assert.True(Modbus.GSMGetCommandResponseForSendSMS(ref text, GsmTimeout.SEND));
        Modbus.GSMSendSMSData(Encoding.ASCII.GetBytes(pdu));
        Assert.True(Modbus.GSMGetCommandResponse(ref text, GsmTimeout.SEND, ModbusGsm.GsmMsgOkerr));

        Assert.Equal(new[] { "AT+CMGF=0\r", "AT+CMGS=18\r", pdu + "\x1A" }, modem.Result.Select(Text));
    }

    [Fact]
    public void AbortedOperationWritesNothing()
    {
        App.AbortingOperation.Set();
        try
        {
            Assert.Null(Modbus.GetFunction(252, 3, 0, 0, 0, 100));
            Assert.Empty(_pty.Read(300));
        }
        finally
        {
            App.AbortingOperation = new System.Threading.ManualResetEvent(false);
        }
    }
}
