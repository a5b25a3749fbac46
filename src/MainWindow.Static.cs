/*
 * Static state shared by all MainWindow instances: one Modbus-over-GSM object and one Modbus
 * server, both created when the type initializes, a reset event that starts unsignaled, and saved
 * request parameters kept while the request thread is stopped and restarted. Because every member
 * here is static, any window or thread that touches them reads and writes the same values.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace MideNex
{
    /// <summary>
    /// Форма связи с удаленным устройством
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Объект обмена данными по Modbus через GSM модем
        /// </summary>
        public static readonly ModbusGsm Modbus = new ModbusGsm();
        /// <summary>
        /// Created once when the class initializes; readonly fixes only the reference, so the
        /// server object's own state can still change.
        /// </summary>
        public static readonly ModbusServer server = new ModbusServer();

        /// <summary>
        /// Событие для прерывания потока
        /// </summary>
        static System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Переменные для записи сохраненных параметров
        /// </summary>
        #region сохраненные параметры для пуска и останова потока запроса
        public static string SavedPhone = "";
        public static string SavedFirmware = "";
        public static int SavedPercentPrev = 0;
        public static int SavedAddress = 0;
        public static int SavedFirmwareStep = 0;
        public static int SavedEventLogFile = 0;
        public static List<byte> SavedEventLog = new List<byte>();
        public static byte SavedRecordAdress = 0;
        public static int SavedQuantityRecord = 0;
        public static int SavedQuantityFiles = 0;
        public static int SavedPercent = 0;
        /// <summary>
        /// Starts at -1, unlike the other counters here, so its initial value can be told apart
        /// from a size of zero.
        /// </summary>
        public static int SavedArchiveEventLogSize = -1;
        public static int SavedArchiveEventLogFullSize = 0;
        public static List<byte> SavedArchiveEventLog = new List<byte>();
        public static int SavedBlockId = 0;
        public static List<byte> SavedDearchiveEventLog = new List<byte>();
        #endregion

        private delegate string GetStringParameterDelegate();
        private static Brush errorForeground = Brushes.Red;
        private static Brush normalBorder = Brushes.Silver;
    }
}
