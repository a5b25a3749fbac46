namespace MideNex
{
    public enum ModbusTimeout
    {
        DEFAULT = 70,      // Время отклика от прибора
    }
}
