using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MideNex;
using Xunit;

/// <summary>
/// Задания через сервер модемов: ModbusServer программы против сервера на 127.0.0.1, тест играет сервер
/// </summary>
public class ServerJobTests : IDisposable
{
    readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    readonly Socket _peer;
    readonly ModbusServer _server = new ModbusServer();

    public ServerJobTests()
    {
        _listener.Start();
        _server.Connect("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port);
        _peer = _listener.AcceptSocket();
    }

    public void Dispose()
    {
        _peer.Close();
        _listener.Stop();
    }

    byte[] Receive()
    {
        var buffer = new byte[2048];
        _peer.ReceiveTimeout = 30000;
        return buffer.Take(_peer.Receive(buffer)).ToArray();
    }

    // Сервер в фоне: его исключение не роняет процесс тестов, а приходит в Wait()
    static Task Peer(Action serve) => Task.Factory.StartNew(serve, TaskCreationOptions.LongRunning);

    static byte[] Mbap(params byte[] pdu) => new byte[] { 0, 1, 0, 0 }.Concat(Register(pdu.Length)).Concat(pdu).ToArray();

    static byte[] Register(int value) => new byte[] { (byte)(value >> 8), (byte)value };

    [Theory]
    [InlineData("CONNECTED", AnswerByServer.CONNECTED)]
    [InlineData("CONNECTED4", AnswerByServer.CONNECTED4)]
    [InlineData("BUSY", AnswerByServer.BUSY)]
    [InlineData("#!", AnswerByServer.NOANSWER)]
    public void HandshakeSendsBothNumbersAndMapsTheAnswer(string answer, AnswerByServer expected)
    {
        byte[] request = null;
        var peer = Peer(() => { request = Receive(); _peer.Send(Encoding.ASCII.GetBytes(answer)); });

        Assert.Equal(expected, _server.SendNumbersAndStayConnection("+79001112233", "+79055254123"));
        peer.Wait();
        Assert.Equal(40, request.Length);
        Assert.Equal("+79001112233", Encoding.ASCII.GetString(request, 0, 20).TrimEnd('\0'));
        Assert.Equal("+79055254123", Encoding.ASCII.GetString(request, 20, 20).TrimEnd('\0'));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(true, true)]
    public void ReadSettingsInBothFramings(bool connected4, bool inTwoSegments)
    {
        _server.isTCPAnswer = connected4;
        var pdu = new byte[] { 252, 3, 200 }.Concat(Enumerable.Range(0, 200).Select(i => (byte)i)).ToArray();
        var answer = connected4 ? Mbap(pdu) : Pty.Rtu(pdu);
        byte[] request = null;
        var peer = Peer(() =>
        {
            request = Receive();
            int first = inTwoSegments ? 100 : answer.Length;
            _peer.Send(answer, first, SocketFlags.None);
            Thread.Sleep(300);
            _peer.Send(answer.Skip(first).ToArray());
        });

        var array = _server.GetFunction(252, 3, 0, 0, 0, 100);
        peer.Wait();

        Assert.Equal(Mbap(252, 3, 0, 0, 0, 100), request);
        Assert.Equal(answer, array);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CompressedChronologyBlocksEachComeWithTheirOwnHeader(bool connected4)
    {
        _server.isTCPAnswer = connected4;
        var peer = Peer(() =>
        {
            Receive();
            for (int bit = 0; bit < 3; bit++)
            {
                var pdu = new byte[] { 0xFC, 5, 0x07, 0xE7, 0, 1, (byte)(1 << bit) }.Concat(Enumerable.Repeat((byte)(0xB0 + bit), 1024)).ToArray();
                _peer.Send(connected4 ? Mbap(pdu) : Pty.Rtu(pdu));
                Thread.Sleep(300);
            }
        });

        var blocks = _server.GetFunction202XPackage(2023, 1, 0x07, 1024);
        peer.Wait();

        Assert.Equal(Enumerable.Range(0, 3).SelectMany(bit => Enumerable.Repeat((byte)(0xB0 + bit), 1024)), blocks);
    }

    /// <summary>
    /// Имя содержит GetEventLog: ModbusServer узнает вызовы журнала событий по стеку
    /// </summary>
    [Fact]
    public void GetEventLogAnswersAfterConnected4AreRtuPlusFour()
    {
        _server.isTCPAnswer = true;
        var registers = Mbap(new byte[] { 1, 4, 4 }.Concat(Register(7)).Concat(Register(8)).ToArray());
        var records = Mbap(new byte[] { 1, 0x14, 6, 5, 6 }.Concat(Register(9)).Concat(Register(10)).ToArray());
        var peer = Peer(() =>
        {
            Receive();
            _peer.Send(registers);
            Receive();
            _peer.Send(records);
        });

        Assert.Equal(registers, _server.GetFunction(1, 4, 0, 0, 0, 2).ToArray());
        Assert.Equal(records, _server.GetFunction14(1, 0x14, 0x07, 0x06, 0, 0, 0, 0, 0, 2).ToArray());
        peer.Wait();
    }

    [Fact]
    public void EventLogPartIsKeptWholeWhenItComesInTwoSegments()
    {
        var answer = Mbap(new byte[] { 1, 0x2B, 14, 1 }.Concat(Enumerable.Range(0, 40).Select(i => (byte)i)).ToArray());
        byte[] request = null;
        var peer = Peer(() =>
        {
            request = Receive();
            _peer.Send(answer, 20, SocketFlags.None);
            Thread.Sleep(300);
            _peer.Send(answer.Skip(20).ToArray());
        });

        var array = _server.GetFunction2BPart1Package(1);
        peer.Wait();

        Assert.Equal(Mbap(1, 0x2B, 14, 1, 0), request);
        Assert.Equal(answer, array);
    }

    [Theory]
    [InlineData("LATEST", true)]
    [InlineData("NOUPDATE", false)]
    public void CheckFirmwareAsksTheServer(string answer, bool expected)
    {
        byte[] request = null;
        var peer = Peer(() => { request = Receive(); _peer.Send(Encoding.ASCII.GetBytes(answer)); });

        Assert.Equal(expected, _server.CheckFirmware());
        peer.Wait();
        Assert.Equal("CHCKFRMWR", Encoding.ASCII.GetString(request));
    }

    [Fact]
    public void FirmwareByServerAnswersArePlainTextAfterConnected4()
    {
        _server.isTCPAnswer = true;
        byte[] request = null;
        var peer = Peer(() =>
        {
            _peer.Send(Encoding.ASCII.GetBytes("07"));
            request = Receive();
            _peer.Send(Encoding.ASCII.GetBytes("+STEP"));
        });

        Assert.Equal("07", Encoding.ASCII.GetString(_server.GetResponseFirmware(2).ToArray()));
        _server.FirmwareByServer();
        Assert.Equal("+STEP", Encoding.ASCII.GetString(_server.GetResponseFirmware(5).ToArray()));
        peer.Wait();
        Assert.Equal("FRMWRBYSRVR", Encoding.ASCII.GetString(request));
    }

    [Fact]
    public void DisconnectSendsStopWork()
    {
        _server.Disconnect();

        Assert.Equal("STOPWORK", Encoding.ASCII.GetString(Receive()));
    }
}
