using MideNex;
using Xunit;

public class CrcTests
{
    [Fact]
    public void GetCrcOfReadRequest()
    {
        var frame = new byte[] { 0xFC, 0x03, 0x00, 0x1A, 0x00, 0x01, 0, 0 };
        var crc = new byte[2];
        ModbusGsm.GetCRC(frame, ref crc);
        Assert.Equal(new byte[] { 0xB0, 0x20 }, crc);
    }
}
