namespace MideNex
{
    /*
     * Перечисление значений политик прошивок
     */
    public enum PermittedAction
    {
        /// <summary>
        /// DENIED_ALL is 0, so a default-initialised value of this type denies updates.
        /// </summary>
        DENIED_ALL,               // обновление запрещено
        PERMITTED_ONLY_DOWNLOAD,  // разрешена только загрузка
        PERMITTED_ALL,            // разрешено всё
    }
}
