namespace MideNex
{
    /// <summary>
    /// Перечисление возможных таймаутов GSM модема
    /// </summary>
    public enum GsmTimeout
    {
        COMMAND = 6000,        // отправка команды в GSM модем
        COMMAND_WAIT = 5000,     // ожидание появления ответа в порту
        SEND = 60000,       // отправка сообщения
        /// <summary>
        /// Several members share a value (600, 5000, 60000), so converting such a value back to a
        /// name may return either member.
        /// </summary>
        MODEM_AT = 600,        // проверка связи с модемом
        MODEM_ECHO = 600,        // отключение эха
        MODEM_COPS = 10000,     // поиск GSM сети
        MODEM_DIALING = 120000,    // набор номера
        MODEM_RING_RESPONSE = 60000,    // ответ на звонок
        MODEM_SWITCH = 3500,     // таймаут ожидание получения ID станции
        MODEM_DISCONNECT = 5000,     // отбой
        TERMINAL_RESET = 20000,     // перезагрузка
    }
}
