using System;
using System.Collections.Generic;

namespace MideNex
{
    /// <summary>
    /// Класс глобальных величин для всех
    /// </summary>
    public static class Common
    {
        #region Переменные

        /// <summary>
        /// Путь к папке с программой
        /// </summary>
        public static String StartupDirectory;
        /// <summary>
        /// Имя сохраняемого файла
        /// </summary>
        public const string BINARY_FILE_NAME = @"MideNex.bin";
        /// <summary>
        /// Архив телефонов
        /// </summary>
        public readonly static List<string> ArchiveOfPhones = new List<string>();
        /// <summary>
        /// Архив шаблонов протоколов
        /// </summary>
        public readonly static Dictionary<string, string> ArchiveOfTemplates = new Dictionary<string, string>();
        #endregion
    }
}
