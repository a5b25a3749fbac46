/*
 * Members take implicit int values from 0 in declaration order (Connect is 0, AcceptFirmware 13),
 * so inserting or reordering shifts later values.
 */
namespace MideNex
{
    // Перечисление возможных действий над модемом
    public enum ModemActions
    {
       Connect,
       Disconnect,
       GetModemSettings,
       SaveModemSettings,
       Reset,
       GetModemSettingsWithoutDisconnect,
       Firmware,
       GetLogs,
       SendSms,
       GetConnectionWithModem,
       GetEventLog,
       GetArchiveEventLog,
       CheckFirmware,
       AcceptFirmware
    }
}
