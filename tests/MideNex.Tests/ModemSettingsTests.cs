using System.Linq;
using MideNex;
using Xunit;

/// <summary>
/// Настройки модема: то, что окно записывает в ModemSettings, читается обратно
/// </summary>
public class ModemSettingsTests
{
    static ModemSettings Modem(int version)
    {
        var modem = new ModemSettings();
        modem.Data[52] = (byte)(version >> 8);
        modem.Data[53] = (byte)version;
        return modem;
    }

    const string Demo = "Время работы демоверсии окончено!";

    [Theory]
    [InlineData(315, 3, 254, Demo)]
    [InlineData(318, 4, 254, Demo)]
    [InlineData(319, 4, 4, "Постоянное подключение/Клиент/протокол MODBUS OVER TCP")]
    [InlineData(319, 6, 254, Demo)]
    [InlineData(400, 1, 2, "Постоянное подключение/Клиент/протокол «Torrevo»")]
    [InlineData(402, 3, 4, "Постоянное подключение/Клиент/протокол прозрачный MODBUS")]
    [InlineData(510, 6, 7, "Постоянное подключение/Сервер/протокол прозрачный MODBUS")]
    [InlineData(705, 8, 8, "Постоянное подключение/Сервер/протокол прозрачный MODBUS")]
    public void ConnectionTypeChosenInTheListReadsBack(int version, int index, int stored, string text)
    {
        var modem = Modem(version);

        modem.SetConnType(index);

        Assert.Equal(stored, modem.GetConnTypeInt());
        Assert.Equal(text, modem.GetConnType());
    }

    [Fact]
    public void ConnectionTypeOfUnknownFirmwareIsRefused()
    {
        Assert.Throws<ModemException>(() => Modem(600).SetConnType(1));
    }

    /// <summary>
    /// Регистры так, как их хранит модем: первый символ пары в младшем байте
    /// </summary>
    static byte[] Registers(string text)
    {
        var padded = text.PadRight(20, '\0');
        return padded.Select((c, i) => (byte)padded[i ^ 1]).ToArray();
    }

    [Fact]
    public void WhitelistMatchesTheRegistersReadAndWritten()
    {
        var registers = new byte[2 * 12410];
        registers[2 * 26 + 1] = 0xFE;   // версия 510
        registers[2 * 26] = 0x01;
        Registers("+79001112233").CopyTo(registers, 2 * (12360 + 10));

        // раскладка GetModemSettings: регистры 0..99, 100..198, 199..296, 12360..12409
        var data = registers.Skip(0).Take(200).Concat(registers.Skip(200).Take(198)).Concat(registers.Skip(398).Take(196))
            .Concat(registers.Skip(2 * 12360).Take(100));
        var modem = new ModemSettings(data);
        modem.SetWhitelist("+79055254123", 2);

        Assert.Equal("+79001112233", modem.GetWhitelist(1));
        // SaveModemSettings пишет Data[594..693] в регистры с 12360
        Assert.Equal(Registers("+79055254123"), modem.Data.Skip(594 + 40).Take(20));
    }

    [Fact]
    public void CallReasonReportsServerCommandForCompressedChronology()
    {
        var modem = Modem(510);
        modem.Data[18] = 4 << 2;    // биты 10..12 = 4

        Assert.Equal(new[] { "Команда с сервера - читать уставки и сжатую хронологию" }, modem.CallStat);
    }

    [Fact]
    public void ImeiOf5xxFirmwareIsReadFromItsOwnPlace()
    {
        var modem = Modem(510);
        Registers("356938035643809").CopyTo(modem.Data, 0x11E + 166);

        Assert.Equal("356938035643809", modem.GetIMEI());
    }

    [Theory]
    [InlineData(510, 0xC3E7, "Cеть: 100%|FLASH №1 исправна|FLASH №2 исправна|FLASH №3 исправна|LAN интерфейс|Активная SIM2")]
    [InlineData(305, 0x03EB, "Объем FLASH 4Мб, Cеть: 100%|Происходит заряд батареи")]
    public void StatusTexts(int version, int status, string texts)
    {
        var modem = Modem(version);
        modem.Data[54] = (byte)(status >> 8);
        modem.Data[55] = (byte)status;

        Assert.Equal(texts.Split('|'), modem.Status);
    }

    [Fact]
    public void CloneIsEqualUntilTheWindowChangesIt()
    {
        var modemData = Modem(510);
        var data = (ModemSettings)modemData.Clone();

        Assert.False(modemData != data);
        data.SetWhitelist("+79055254123", 0);
        Assert.True(modemData != data);

        ModemSettings none = null;
        Assert.True(none == null);
        Assert.True(none != data);
    }
}
