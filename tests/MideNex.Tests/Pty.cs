using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using MideNex;

/// <summary>
/// Псевдотерминал Linux: ModbusGsm программы открывает его slave как COM-порт, тест играет модем на стороне master
/// </summary>
sealed class Pty : IDisposable
{
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern int poll(ref PollFd fd, uint count, int timeout);
    [DllImport("libc")] static extern int close(int fd);

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events; public short Revents; }

    readonly int _master;
    public readonly ModbusGsm Modbus = new ModbusGsm();

    public Pty()
    {
        _master = posix_openpt(2 | 0x100);  // O_RDWR | O_NOCTTY
        grantpt(_master);
        unlockpt(_master);
        Modbus.Port.DtrEnable = false;      // у псевдотерминала нет линий модема
        Modbus.Connect(Marshal.PtrToStringAnsi(ptsname(_master)), 115200);
    }

    /// <summary>
    /// Один запрос программы: байты до 100 мс тишины (пусто, если ничего не пришло за wait мс)
    /// </summary>
    public byte[] Read(int wait = 10000)
    {
        var result = new List<byte>();
        var chunk = new byte[4096];
        var fd = new PollFd { Fd = _master, Events = 1 };
        while (poll(ref fd, 1, result.Count == 0 ? wait : 100) > 0)
        {
            int n = (int)read(_master, chunk, (IntPtr)chunk.Length);
            if (n <= 0) break;
            result.AddRange(new ArraySegment<byte>(chunk, 0, n));
        }
        return result.ToArray();
    }

    public void Write(byte[] bytes) => write(_master, bytes, (IntPtr)bytes.Length);

    /// <summary>
    /// Модем в фоне: на каждый запрос свой ответ (строка, байты или null - молчание); возвращает запросы
    /// </summary>
    public Task<List<byte[]>> Answer(params object[] answers) => Task.Factory.StartNew(() =>
    {
        var requests = new List<byte[]>();
        foreach (var answer in answers)
        {
            requests.Add(Read());
            if (answer is string text) Write(Encoding.ASCII.GetBytes(text));
            else if (answer is byte[] bytes) Write(bytes);
        }
        return requests;
    }, TaskCreationOptions.LongRunning);

    public void Dispose()
    {
        Modbus.Disconnect();
        close(_master);
    }

    /// <summary>
    /// Кадр RTU: PDU и CRC программы (младший байт первым)
    /// </summary>
    public static byte[] Rtu(params byte[] pdu)
    {
        var frame = new byte[pdu.Length + 2];
        pdu.CopyTo(frame, 0);
        var crc = new byte[2];
        ModbusGsm.GetCRC(frame, ref crc);
        frame[pdu.Length] = crc[0];
        frame[pdu.Length + 1] = crc[1];
        return frame;
    }
}
