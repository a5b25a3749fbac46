namespace MideNex
{
    public enum ModbasTimeout
    {
        DEFAULT = 70,      // Время отклика от прибора
    }
}
