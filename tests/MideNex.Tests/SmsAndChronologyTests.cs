using System.Collections.Generic;
using System.Linq;
using MideNex;
using Xunit;

/// <summary>
/// Разбор принятых SMS и распаковка сжатой хронологии
/// </summary>
public class SmsAndChronologyTests
{
    [Fact]
    public void ReceivedSmsIsDecoded()
    {
        var sms = SmsBody.Decode("07919730071111F1040B919750254521F300005210612194302105C8329BFD06");

        Assert.Equal(("+79055254123", "16.01.2025 12:49:03", "Hello"), (sms.Phone, sms.TimeOfArrived, sms.Message));
    }

    [Fact]
    public void SmsOfAnotherCodingIsSkipped()
    {
        Assert.Null(SmsBody.Decode("07919730071111F1040B919750254521F300085210612194302105C8329BFD06"));
    }

    /// <summary>
    /// Поток из одних литералов: 9 бит (257 + первый байт), второй байт 8 бит, далее бит 0 и 8 бит
    /// </summary>
    static List<byte> Literal(IList<byte> data)
    {
        var bits = new List<int>();
        void Put(int value, int count) { for (int i = count - 1; i >= 0; i--) bits.Add((value >> i) & 1); }
        Put(257 + data[0], 9);
        Put(data[1], 8);
        foreach (var b in data.Skip(2)) { Put(0, 1); Put(b, 8); }
        var result = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++) result[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        return result.ToList();
    }

    [Fact]
    public void LiteralStreamDecodesToItsBytes()
    {
        // длиннее словаря в 4096 кодов: распаковка проходит и через его сжатие
        var data = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 251)).ToList();
        var buffer = new BskDecompressChronologyBuffer(Literal(data));

        Assert.True(buffer.Decode());
        Assert.Equal(data, buffer.Target());
    }

    [Fact]
    public void StreamStartingWithTheEmptyCodeIsRefused()
    {
        Assert.False(new BskDecompressChronologyBuffer(new List<byte> { 0x80, 0x00, 0x55 }).Decode());
    }
}
