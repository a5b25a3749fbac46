using System.Xml.Serialization;

namespace MideNex
{
    /// <summary>
    /// Данные для корректировки телефона
    /// </summary>
    public sealed class AdjusterSettings
    {
        #region Свойства
        /// <summary>
        /// Коррекция параметров по умолчанию
        /// </summary>
        public bool SaveAll;
        /// <summary>
        /// Вырубать ли модемную часть
        /// </summary>
        public readonly bool WithoutModem;
        
        /// <summary>
        /// Менять ли внутреннюю температуру телефона
        /// </summary>
        public readonly bool ChangeInternalTemp;
        /// <summary>
        /// Менять ли свойство номера корректировки телефона
        /// </summary>
        public readonly bool ChangeIdNum;
        /// <summary>
        /// Менять ли напряжение батареи
        /// </summary>
        public readonly bool ChangeUbat;
        /// <summary>
        /// Менять ли напряжение внешнего аккумулятора
        /// </summary>
        public readonly bool ChangeUext;
        #endregion

        /// <summary>
        /// Установка настроек телефона
        /// </summary>
        /// <param name="withoutModem">Вырубать ли модемную часть</param>
        public AdjusterSettings(bool withoutModem, bool isShowAll)
        {
            // This overload leaves ChangeInternalTemp, ChangeIdNum, ChangeUbat and ChangeUext at
            // false, and since they are readonly they stay false.
            this.WithoutModem = withoutModem;
            // isShowAll is stored as SaveAll, the only field here that is not readonly, so it can
            // still change after construction.
            this.SaveAll = isShowAll;
        }

        /// <summary>
        /// Полная установка настроек телефона
        /// </summary>
        /// <param name="withoutModem">Вырубать ли модемную часть</param>
        /// <param name="changeUext">Менять ли напряжение внешнего аккумулятора</param>
        public AdjusterSettings(bool withoutModem, bool isShowAll,
            bool changeInternalTemp, bool changeIdNum, 
            bool changeUbat, bool changeUext)
        {
            // isShowAll maps to SaveAll here as well, so both constructors give that flag the same
            // meaning.
            this.SaveAll = isShowAll;     
            this.WithoutModem = withoutModem;
            this.ChangeInternalTemp = changeInternalTemp;
            this.ChangeIdNum = changeIdNum;
            this.ChangeUbat = changeUbat;
            this.ChangeUext = changeUext;
        }
    }
}
