/*
 * Wraps a 1024-byte settings and status image of a modem and converts its fields to typed values,
 * display strings and flags, and back. Every numeric field is a 16-bit big-endian word at an even
 * offset. Getters rebuild it as Data[n] * 256 + Data[n + 1], and setters split it back into two
 * bytes. Flags and small codes sit in bit ranges of shared words, so each setter reads the word,
 * changes only its own bits and writes both bytes back. Text fields pass through ConvertString,
 * which swaps each pair of characters on write, and the getters swap them back on read. Many
 * members branch on VPoInt, read from bytes 52-53 and shown by VPo as "V 3.05" for 305, so that
 * word must hold the device's value before version-dependent members or Equals are used.
 */
using System;
using System.Collections.Generic;


namespace MideNex {
    /// <summary>
    /// Sealed, and implements ICloneable through Clone, which returns a separate instance over
    /// copied bytes. Equality is by value, through the overridden Equals and the == and !=
    /// operators.
    /// </summary>
    public sealed class ModemSettings : ICloneable {
        #region Fields
        /// <summary>
        /// Powers of two, used as single-bit masks over the 16-bit words. Bit8 (256) also serves as
        /// the multiplier that moves a high byte into place, so Data[n] * Bit8 + Data[n + 1] reads
        /// the big-endian word at n. For example, bytes 0x01 and 0x90 give 400.
        /// </summary>
        private const int Bit0 = 1;
        private const int Bit1 = 2;
        private const int Bit2 = 4;
        private const int Bit3 = 8;
        private const int Bit4 = 16;
        private const int Bit5 = 32;
        private const int Bit6 = 64;
        private const int Bit7 = 128;
        private const int Bit8 = 256;
        private const int Bit9 = 512;
        private const int Bit10 = 1024;
        private const int Bit11 = 2048;
        private const int Bit12 = 4096;
        private const int Bit13 = 8192;
        private const int Bit14 = 16384;
        private const int Bit15 = 32768;
        #endregion
        #region Public Fields

        /// <summary>
        /// The default constructor leaves this false. The list constructor sets it to true even
        /// when the list is empty, and Clone carries the source's value over.
        /// </summary>
        public bool IsInit;
        /// <summary>
        /// The settings image, with each field at a fixed byte offset. The highest offset used here
        /// is 693, the last byte of whitelist entry 4 (594 + 4 * 20 + 19).
        /// </summary>
        public byte[] Data;
        #endregion
        #region Constructor

        /// <summary>
        /// Starts from an all-zero image, so every word reads 0. VPoInt is then 0, which sends each
        /// version check to its lowest branch until real bytes are loaded.
        /// </summary>
        public ModemSettings() {
            IsInit = false;
            Data = new byte[1024];
        }

        /// <summary>
        /// Copies the bytes in order from offset 0 into the zeroed array made by the default
        /// constructor. A shorter list leaves the rest at zero, and a list of more than 1024 bytes
        /// throws IndexOutOfRangeException on the 1025th. The source is only enumerated, so passing
        /// another instance's Data, as Clone does, gives an independent array.
        /// </summary>
        public ModemSettings(IEnumerable<Byte> listOfParameters) : this() {
            var i = 0;
            foreach(var b in listOfParameters)
                Data[i++] = b;
            // Set after the copy finishes, so an exception during the copy leaves no instance to
            // observe.
            IsInit = true;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Reads bytes 0-1 as an unsigned word, so a stored 0xFFF6 reads as 65526 here.
        /// GetInternalTemp casts the same word to short and shows -10. Equals compares this
        /// unsigned form.
        /// </summary>
        public int InternalTemp => Data[0] * Bit8 + Data[1];

        /// <summary>
        /// Element 0 is the signed value with a degree suffix. Elements 1 and 2 are fixed option
        /// labels: 0 for normal mode and 1 to turn heating on.
        /// </summary>
        public string[] GetInternalTemp() {
            return new[] {((short) (Data[0] * Bit8 + Data[1])) + " °C", "0 - Обычный режим", "1 - Включить подогрев"};
        }

        /// <summary>
        /// Keeps only the low 16 bits of val. SetInternalTemp(-10) stores 0xFF and 0xF6, which
        /// GetInternalTemp reads back as -10.
        /// </summary>
        public void SetInternalTemp(int val) {
            Data[0] = (byte) ((val >> 8) & 0xFF);
            Data[1] = (byte) ((val) & 0xFF);
        }

        /// <summary>
        /// Returns the whole word at 362-363. GetReleOut1/SetReleOut1 use bit 0 of it, and
        /// GetReleOut2/SetReleOut2 use bit 1.
        /// </summary>
        public int ReleOut => Data[362] * Bit8 + Data[363];

        /// <summary>
        /// res[0] is the on or off text for bit 0. res[1] and res[2] are fixed command labels, 0
        /// for off and 1 for on.
        /// </summary>
        public string[] GetReleOut1() {
            var res = new string[3];
            int x = Data[362] * Bit8 + Data[363];
            res[0] = (x & Bit0) > 0 ? "включен" : "выключен";
            res[1] = "0 - выключить";
            res[2] = "1 - включить";
            return res;
        }

        /// <summary>
        /// Read-modify-write, so bit 1 of the same word survives. For example, word 0x0002 with
        /// state true becomes 0x0003, and with false stays 0x0002.
        /// </summary>
        public void SetReleOut1(bool state) {
            var val = Data[362] * Bit8 + Data[363];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[362] = (byte) ((val >> 8) & 0xFF);
            Data[363] = (byte) ((val) & 0xFF);
        }

        /// <summary>
        /// Same layout as GetReleOut1, but tests bit 1 (Bit1 = 2).
        /// </summary>
        public string[] GetReleOut2() {
            var res = new string[3];
            int x = Data[362] * Bit8 + Data[363];
            res[0] = (x & Bit1) > 0 ? "включен" : "выключен";
            res[1] = "0 - выключить";
            res[2] = "1 - включить";
            return res;
        }

        /// <summary>
        /// Sets or clears bit 1 only, leaving bit 0 as it was.
        /// </summary>
        public void SetReleOut2(bool state) {
            var val = Data[362] * Bit8 + Data[363];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[362] = (byte) ((val >> 8) & 0xFF);
            Data[363] = (byte) ((val) & 0xFF);
        }

        /// <summary>
        /// These six properties take only the low byte of each word, at odd offsets 3 to 13, and
        /// print it as two hex digits. A stored 0x45 shows as "45" and 0x09 as "09". The high bytes
        /// 2, 4, ... 12 are not read here.
        /// </summary>
        public string Seconds => Data[3].ToString("X2");

        public string Minutes => Data[5].ToString("X2");

        public string Hour => Data[7].ToString("X2");

        public string Day => Data[9].ToString("X2");

        public string Month => Data[11].ToString("X2");

        public string Year => Data[13].ToString("X2");

        /// <summary>
        /// The word at 14-15 as decimal text.
        /// </summary>
        public string AdrKeep => (Data[14] * Bit8 + Data[15]).ToString();

        /// <summary>
        /// Reports only the highest set flag among bits 5 down to 0 of word 16. For example, 0x0009
        /// (bits 0 and 3) gives the bit 3 text about setpoints and chronology. Zero gives the
        /// "nothing" text.
        /// </summary>
        public string RamStat {
            get {
                string res;
                int x = Data[16] * Bit8 + Data[17];
                if((x & Bit5) > 0)
                    res = "В памяти есть сжатый лог файл";
                else if((x & Bit4) > 0)
                    res = "В памяти есть сжатая хронология";
                else if((x & Bit3) > 0)
                    res = "В памяти есть уставки и хронология";
                else if((x & Bit2) > 0)
                    res = "В памяти есть уставки для записи";
                else if((x & Bit1) > 0)
                    res = "В памяти есть уставки и события";
                else if((x & Bit0) > 0)
                    res = "В памяти есть параметры и уставки";
                else
                    res = "Ничего нет";
                return res;
            }
        }

        /// <summary>
        /// Adds one message for each set flag in bits 0-9 of word 18: bits 0-4 are GSM triggers and
        /// bits 5-9 are FTP triggers. It then adds at most one server-command message. An empty
        /// array means no flags and a command code of 0.
        /// </summary>
        public string[] CallStat {
            get {
                var res = new List<string>();
                var curr = Data[18] * Bit8 + Data[19];
                if((curr & Bit0) > 0)
                    res.Add("GSM: Сработал вход 1");
                if((curr & Bit1) > 0)
                    res.Add("GSM: Сработал вход 2");
                if((curr & Bit2) > 0)
                    res.Add("GSM: Сработал таймер сообщений");
                if((curr & Bit3) > 0)
                    res.Add("GSM: Сработал по причине пропадания сетевого питания");
                if((curr & Bit4) > 0)
                    res.Add("GSM: Сработал по причине появления сетевого питания");
                if((curr & Bit5) > 0)
                    res.Add("FTP: Сработал вход 1");
                if((curr & Bit6) > 0)
                    res.Add("FTP: Сработал вход 2");
                if((curr & Bit7) > 0)
                    res.Add("FTP: Сработал таймер сообщений");
                if((curr & Bit8) > 0)
                    res.Add("FTP: Сработал по причине пропадания сетевого питания");
                if((curr & Bit9) > 0)
                    res.Add("FTP: Сработал по причине появления сетевого питания");
                // The mask 0x1C00 selects bits 10-12 as a 3-bit command code. For example, word
                // 0x0C01 gives GSM input 1 plus code 3, the full-chronology command. Codes 0 and
                // 5-7 add nothing.
                var mask = (curr & 0x1C00) >> 10;
                if(mask == 1)
                    res.Add("Команда с сервера - читать уставки и параметры");
                else if(mask == 2)
                    res.Add("Команда с сервера - читать уставки и события");
                else if(mask == 3)
                    res.Add("Команда с сервера - читать уставки и полную хронологию");
                else if(mask == 4)
                    res.Add("Команда с сервера - читать уставки и сжатую хронологию");
                return res.ToArray();
            }
        }

        /// <summary>
        /// Reads bit 15 of the status word at 54-55. Status shows this same bit as the active SIM
        /// for VPoInt 500-599.
        /// </summary>
        public bool GetBitAccept() {
            var st = Data[54] * Bit8 + Data[55];
            return (st & Bit15) > 0;
        }

        /// <summary>
        /// The word at 20-21 as decimal text. SetAdrLook keeps only the low 16 bits, so 70000 is
        /// stored as 4464.
        /// </summary>
        public string GetAdrLook() {
            return (Data[20] * Bit8 + Data[21]).ToString();
        }

        public void SetAdrLook(int value) {
            Data[20] = (byte) ((value >> 8) & 0xFF);
            Data[21] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// The two 5 V inputs from bits 0-1 of word 22 are always listed. From VPoInt 500, bits 2-3
        /// add 5 V inputs 3-4 and bits 8-11 add four 24 V inputs, for eight entries. Each entry
        /// reads "closed" when its bit is set.
        /// </summary>
        public string[] DigIn {
            get {
                var res = new List<string>();
                var di = Data[22] * Bit8 + Data[23];
                res.Add((di & Bit0) > 0 ? "Вход №1(5В) замкнут" : "Вход №1(5В) разомкнут");
                res.Add((di & Bit1) > 0 ? "Вход №2(5В) замкнут" : "Вход №2(5В) разомкнут");

                // VPoInt comes from bytes 52-53, so the extended list appears only once the image
                // holds that value.
                if(VPoInt >= 500) {
                    res.Add((di & Bit2) > 0 ? "Вход №3(5В) замкнут" : "Вход №3(5В) разомкнут");
                    res.Add((di & Bit3) > 0 ? "Вход №4(5В) замкнут" : "Вход №4(5В) разомкнут");
                    res.Add((di & Bit8) > 0 ? "Вход №1(24В) замкнут" : "Вход №1(24В) разомкнут");
                    res.Add((di & Bit9) > 0 ? "Вход №2(24В) замкнут" : "Вход №2(24В) разомкнут");
                    res.Add((di & Bit10) > 0 ? "Вход №3(24В) замкнут" : "Вход №3(24В) разомкнут");
                    res.Add((di & Bit11) > 0 ? "Вход №4(24В) замкнут" : "Вход №4(24В) разомкнут");
                }

                return res.ToArray();
            }
        }

        /// <summary>
        /// Word 24 layout: bit 0 CbDoOut1, bit 1 the 101/110 choice, bit 2 CbDoOut2, bit 3 the
        /// 201/210 choice, bit 4 CbDoOff, bit 5 CbDoOn, bits 6-7 and 8-9 two action codes, bit 10
        /// SwitchToModbus. Every setter for this word changes only its own bits.
        /// </summary>
        public bool GetCbDoOut1() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit0) > 0;
        }

        public void SetCbDoOut1(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// CbDoOut2 is bit 2, not bit 1, because bit 1 holds the 101/110 choice.
        /// </summary>
        public bool GetCbDoOut2() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit2) > 0;
        }

        public void SetCbDoOut2(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit2;
            else
                val &= ~Bit2;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// 101 and 110 are two views of one bit: 101 when bit 1 is clear, 110 when it is set.
        /// Exactly one of GetRbDo101 and GetRbDo110 is true.
        /// </summary>
        public bool GetRbDo101() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit1) == 0;
        }

        public bool GetRbDo110() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit1) > 0;
        }

        /// <summary>
        /// The same pairing on bit 3, for 201 and 210.
        /// </summary>
        public bool GetRbDo201() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit3) == 0;
        }

        public bool GetRbDo210() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit3) > 0;
        }

        /// <summary>
        /// Selecting 101 clears bit 1. Passing false sets the bit, which selects 110, so
        /// SetRbDo101(false) has the same effect as SetRbDo110(true).
        /// </summary>
        public void SetRbDo101(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val &= ~Bit1;
            else
                val |= Bit1;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Mirror of SetRbDo101: true sets bit 1, and false clears it, which selects 101.
        /// </summary>
        public void SetRbDo110(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 3 form of SetRbDo101: true clears the bit and false sets it.
        /// </summary>
        public void SetRbDo201(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val &= ~Bit3;
            else
                val |= Bit3;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 3 form of SetRbDo110: true sets the bit and false clears it.
        /// </summary>
        public void SetRbDo210(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit3;
            else
                val &= ~Bit3;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 4 of word 24.
        /// </summary>
        public bool GetCbDoOff() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit4) > 0;
        }

        public void SetCbDoOff(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit4;
            else
                val &= ~Bit4;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Word 360-361 holds bit 0 (UseSim2) and bit 1 (UseAutoSims), read and written with the
        /// same read-modify-write pattern.
        /// </summary>
        public bool GetUseSim2() {
            var val = Data[360] * Bit8 + Data[361];
            return (val & Bit0) > 0;
        }

        public void SetUseSim2(bool state) {
            var val = Data[360] * Bit8 + Data[361];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[360] = (byte) ((val >> 8) & 0xFF);
            Data[361] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 1 of word 360.
        /// </summary>
        public bool GetUseAutoSims() {
            var val = Data[360] * Bit8 + Data[361];
            return (val & Bit1) > 0;
        }

        public void SetUseAutoSims(bool state) {
            var val = Data[360] * Bit8 + Data[361];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[360] = (byte) ((val >> 8) & 0xFF);
            Data[361] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 5 of word 24.
        /// </summary>
        public bool GetCbDoOn() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit5) > 0;
        }

        public void SetCbDoOn(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit5;
            else
                val &= ~Bit5;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 6-7, then stores the low two bits of var there. For example, var 2 gives
        /// mask 0x80, and word 0x00C1 becomes 0x0081. Higher bits of var are dropped by the 0x03
        /// mask.
        /// </summary>
        public void SetCbDo1Actions(int var) {
            var val = Data[24] * Bit8 + Data[25];
            var mask = (var & 0x03) << 6;
            val &= ~0xC0;
            val |= mask;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Codes 2 and 3 both decode to the chronology text, so Equals treats them as the same.
        /// </summary>
        public string GetCbDo1Actions() {
            var val = Data[24] * Bit8 + Data[25];
            var mask = (val & 0xC0) >> 6;
            switch (mask) {
                case 0:
                    return "Уставки и параметры";
                case 1:
                    return "Уставки и события";
                default:
                    return "Уставки и хронологию";
            }
        }

        /// <summary>
        /// Same as SetCbDo1Actions, but in bits 8-9 (0x300). For example, var 1 gives mask 0x100,
        /// which lands in the high byte Data[24].
        /// </summary>
        public void SetCbDo2Actions(int var) {
            var val = Data[24] * Bit8 + Data[25];
            var mask = (var & 0x03) << 8;
            val &= ~0x300;
            val |= mask;

            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Decodes bits 8-9 with the same three texts, and 2 and 3 share the last one.
        /// </summary>
        public string GetCbDo2Actions() {
            var val = Data[24] * Bit8 + Data[25];
            var mask = (val & 0x300) >> 8;
            switch (mask) {
                case 0:
                    return "Уставки и параметры";
                case 1:
                    return "Уставки и события";
                default:
                    return "Уставки и хронологию";
            }
        }

        /// <summary>
        /// Bit 10 of word 24.
        /// </summary>
        public bool GetSwitchToModbus() {
            var val = Data[24] * Bit8 + Data[25];
            return (val & Bit10) > 0;
        }

        public void SetSwitchToModbus(bool state) {
            var val = Data[24] * Bit8 + Data[25];
            if(state)
                val |= Bit10;
            else
                val &= ~Bit10;
            Data[24] = (byte) ((val >> 8) & 0xFF);
            Data[25] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Word 276-277 holds FilterMODBUS in bit 0, FilterMODBUS_LAN in bit 1 and the log level in
        /// bits 13-15.
        /// </summary>
        public bool GetFilterMODBUS() {
            var val = Data[276] * Bit8 + Data[277];
            return (val & Bit0) > 0;
        }

        public void SetFilterMODBUS(bool state) {
            var val = Data[276] * Bit8 + Data[277];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[276] = (byte) ((val >> 8) & 0xFF);
            Data[277] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 1 of word 276.
        /// </summary>
        public bool GetFilterMODBUS_LAN() {
            var val = Data[276] * Bit8 + Data[277];
            return (val & Bit1) > 0;
        }

        public void SetFilterMODBUS_LAN(bool state) {
            var val = Data[276] * Bit8 + Data[277];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[276] = (byte) ((val >> 8) & 0xFF);
            Data[277] = (byte) (val & 0xFF);
        }        

        /// <summary>
        /// Clears bits 13-15, then puts var there. Var is not masked, so only 0 to 7 read back as
        /// given. For example, var 9 shifts to 0x12000, the byte split drops bit 16, and the level
        /// reads back as 1.
        /// </summary>
        public void SetLevelLog(int var) {
            var val = Data[276] * Bit8 + Data[277];
            var mask = var << 13;
            val &= ~0xE000;
            val |= mask;
            Data[276] = (byte) ((val >> 8) & 0xFF);
            Data[277] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Needs no mask, because the word is at most 0xFFFF, so the shift yields 0 to 7.
        /// </summary>
        public int GetLevelLog() {
            var val = Data[276] * Bit8 + Data[277];
            return val >> 13;
        }        

        /// <summary>
        /// The word at 26-27 as decimal text. SetTimeCall stores the low 16 bits of its value.
        /// </summary>
        public string GetTimeCall() {
            return (Data[26] * Bit8 + Data[27]).ToString();
        }

        public void SetTimeCall(int value) {
            Data[26] = (byte) ((value >> 8) & 0xFF);
            Data[27] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Stores a full word at 28-29, but GetTCall reduces it to a flag: any nonzero value reads
        /// as true.
        /// </summary>
        public void SetTCall(int value) {
            Data[28] = (byte) ((value >> 8) & 0xFF);
            Data[29] = (byte) (value & 0xFF);
        }

        public bool GetTCall() {
            var val = Data[28] * Bit8 + Data[29];
            return val != 0;
        }

        /// <summary>
        /// Word 30-31. GetHCall maps 0 and 1 to their own texts and every other value to the
        /// chronology text.
        /// </summary>
        public void SetHCall(int value) {
            Data[30] = (byte) ((value >> 8) & 0xFF);
            Data[31] = (byte) (value & 0xFF);
        }

        public string GetHCall() {
            var val = Data[30] * Bit8 + Data[31];
            switch (val) {
                case 0:
                    return "Считать уставки и параметры";
                case 1:
                    return "Считать уставки и события";
                default:
                    return "Считать уставки и хронологию";
            }
        }

        /// <summary>
        /// Divides by 100 and formats with the custom pattern "V 0.00", whose V and space are
        /// literal, so 412 becomes "V 4.12". Replace turns a culture's decimal comma into a point,
        /// so the result matches the "V 3.05" that GetStationType tests under any culture.
        /// </summary>
        public string VPo {
            get {
                var val = Data[52] * Bit8 + Data[53];
                var res = (val / 100f).ToString("V 0.00");
                return res.Replace(',', '.');
            }
        }

        /// <summary>
        /// The raw word behind VPo, 412 for "V 4.12". The hex thresholds used elsewhere are these
        /// same numbers: 0x137 = 311, 0x13E = 318, 0x190 = 400, 0x194 = 404, 0x1F4 = 500, 0x258 =
        /// 600, 0x2BC = 700 and 0x320 = 800.
        /// </summary>
        public int VPoInt => Data[52] * Bit8 + Data[53];

        /// <summary>
        /// + binds tighter than &amp;, so the whole status word is masked with 7. The result is
        /// true unless bits 0-2, the three "FLASH good" bits in Status, are all set. For example,
        /// 0x0003 gives 3 != 7, so it is true.
        /// </summary>
        public bool isFlashError => (Data[54] * Bit8 + Data[55] & 7) != 7;

        /// <summary>
        /// Builds its lines from word 54 by VPoInt range. From 400, the network level, the per-chip
        /// FLASH state (400-599) and the LAN flag each get their own line. Below 400, FLASH size,
        /// the RAM state and the network level share one line. Battery and heating (300-599), board
        /// revision and active SIM (500-599) follow.
        /// </summary>
        public string[] Status {
            get {
                var res = new List<string>();
                var status = Data[54] * Bit8 + Data[55];
                if(VPoInt >= 400) {
                    // Bits 5-9 hold a level from 0 to 31, scaled to percent with integer division.
                    // A level of 31 gives 100, and 16 gives 1600 / 31 = 51.
                    var per = (status >> 5) & 0x1F;
                    res.Add("Cеть: " + per*100/31 + "%");
                    // The first test repeats the enclosing condition, so this block runs only for
                    // VPoInt 400-599.
                    if(VPoInt >= 400 && VPoInt < 600) {
                        res.Add((status & Bit0) > 0 ? "FLASH №1 исправна" : "FLASH №1 неисправна");
                        res.Add((status & Bit1) > 0 ? "FLASH №2 исправна" : "FLASH №2 неисправна");
                        res.Add((status & Bit2) > 0 ? "FLASH №3 исправна" : "FLASH №3 неисправна");
                    }
                    // Bit 14 adds the LAN line for every VPoInt from 400. Below 400 it is not
                    // read.
                    if((status & Bit14) > 0)
                        res.Add("LAN интерфейс");
                } else {
                    string tmpstr;
                    // Below 400, bit 0 marks the FLASH as working and bit 1 chooses 4 MB over 2
                    // MB. With bit 0 clear, the size bit is ignored.
                    if((status & Bit0) > 0) {
                        tmpstr = "Объем FLASH";
                        if((status & Bit1) == 0)
                            tmpstr += " 2Мб";
                        else
                            tmpstr += " 4Мб";
                    } else
                        tmpstr = "Неисправна FLASH";
                    // The RAM fault in bit 2 is reported only from VPoInt 313.
                    if(VPoInt >= 313 && (status & Bit2) > 0)
                        tmpstr += ", Неисправно ОЗУ";
                    var per = (status >> 5) & 0x1F;
                    tmpstr += ", Cеть: " + per*100/31 + "%";
                    res.Add(tmpstr);
                }
                // Bits 3 and 4 (charging and heating) are decoded only for VPoInt 300-599.
                if(VPoInt >= 300 && VPoInt < 600) {
                    if((status & Bit3) > 0)
                        res.Add("Происходит заряд батареи");
                    if((status & Bit4) > 0)
                        res.Add("Включен подогрев");
                }
                // 0x3C00 selects bits 10-13, and a revision of 0 is left out. For example, word
                // 0x0C00 shows revision 3.
                var tmp = (status & 0x3C00) >> 10;
                if(tmp > 0)
                    res.Add("Версия печатной платы: " + tmp);

                // Bit 15 set means SIM2 and clear means SIM1. GetBitAccept reads the same bit.
                if(VPoInt >= 500 && VPoInt < 600)
                    res.Add("Активная " + ((status & Bit15) > 0 ? "SIM2" : "SIM1"));
                return res.ToArray();
            }
        }

        /// <summary>
        /// int.Parse throws FormatException on non-numeric text and OverflowException outside the
        /// int range. Numbers above 65535 keep only their low 16 bits.
        /// </summary>
        public string IdNum {
            get { return (Data[56] * Bit8 + Data[57]).ToString(); }
            set {
                var val = int.Parse(value);
                Data[56] = (byte) ((val >> 8) & 0xFF);
                Data[57] = (byte) (val & 0xFF);
            }
        }

        /// <summary>
        /// Stored in hundredths. "12.34" is parsed as a float, multiplied by 100 and rounded to the
        /// nearest integer by Convert.ToInt32 (ties go to even), giving 1234 = 0x04D2. Both
        /// float.Parse and ToString follow the current culture, so the text's decimal separator
        /// must match it.
        /// </summary>
        public string Ubat {
            get { return ((Data[62] * Bit8 + Data[63]) / 100f).ToString(); }
            set {
                var val = Convert.ToInt32(float.Parse(value) * 100);
                Data[62] = (byte) ((val >> 8) & 0xFF);
                Data[63] = (byte) (val & 0xFF);
            }
        }

        /// <summary>
        /// Reads Anal id 0-3 at word index 137 + id, which is byte offsets 274, 276, 278 and 280,
        /// in tenths, so a word of 235 reads "23.5". Filter, Protocol_SU and the pre-501 controller
        /// address use some of the same bytes. Equals compares those fields and these values in
        /// separate VPoInt ranges.
        /// </summary>
        public string GetAnal(int id) {
            return ((Data[(137 + id) * 2] * Bit8 + Data[(137 + id) * 2 + 1]) / 10f).ToString();
        }

        /// <summary>
        /// Scales by 10 and rounds, so "23.56" stores 236. The id is not range-checked here, and
        /// Equals uses 0 to 3.
        /// </summary>
        public void SetAnal(int id, string value) {
            var val = Convert.ToInt32(float.Parse(value) * 10);
            Data[(137 + id) * 2] = (byte) ((val >> 8) & 0xFF);
            Data[(137 + id) * 2 + 1] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Reads KKAnal id 0-3 at word index 141 + id, which is bytes 282-289, in thousandths, so a
        /// word of 1500 reads "1.5".
        /// </summary>
        public string GetKKAnal(int id) {
            return ((Data[(141 + id) * 2] * Bit8 + Data[(141 + id) * 2 + 1]) / 1000f).ToString();
        }

        /// <summary>
        /// Scales by 1000 and rounds. 65.535 is the largest value that fits the word without losing
        /// high bits.
        /// </summary>
        public void SetKKAnal(int id, string value) {
            var val = Convert.ToInt32(float.Parse(value) * 1000);
            Data[(141 + id) * 2] = (byte) ((val >> 8) & 0xFF);
            Data[(141 + id) * 2 + 1] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Same hundredths encoding as Ubat, on bytes 64-65.
        /// </summary>
        public string Uext {
            get { return ((Data[64] * Bit8 + Data[65]) / 100f).ToString(); }
            set {
                var val = Convert.ToInt32(float.Parse(value) * 100);
                Data[64] = (byte) ((val >> 8) & 0xFF);
                Data[65] = (byte) (val & 0xFF);
            }
        }

        /// <summary>
        /// Stored in units of 100. "9600" writes 96 and reads back "9600". Integer division drops
        /// the remainder, so "9650" also reads back "9600", and "115200" stores 1152.
        /// </summary>
        public string USpeed {
            get { return ((Data[66] * Bit8 + Data[67]) * 100).ToString(); }
            set {
                var val = int.Parse(value) / 100;
                Data[66] = (byte) ((val >> 8) & 0xFF);
                Data[67] = (byte) (val & 0xFF);
            }
        }

        /// <summary>
        /// Word 68 holds the phone 1 options: bits 0 and 1 are the ON and OFF flags, followed by
        /// four 3-bit codes at bits 2-4 (0x1C), 5-7 (0xE0), 8-10 (0x700) and 11-13 (0x3800). Word
        /// 90 has the same layout for phone 2.
        /// </summary>
        public bool GetCbPhone1ON() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & Bit0) > 0;
        }

        public void SetCbPhone1ON(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 1 of word 68.
        /// </summary>
        public bool GetCbPhone1OFF() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & Bit1) > 0;
        }

        public void SetCbPhone1OFF(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Each group of four getters decodes one 3-bit field: 0 is No, 1 Yes, 2 Stop and 3 Start.
        /// Codes 4-7 make all four false. For example, word 0x000C gives (0x0C &gt;&gt; 2) = 3, so
        /// only GetRbP1101Start is true.
        /// </summary>
        public bool GetRbP1101No() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x1C) >> 2 == 0;
        }

        public bool GetRbP1101Yes() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x1C) >> 2 == 1;
        }

        public bool GetRbP1101Stop() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x1C) >> 2 == 2;
        }

        public bool GetRbP1101Start() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x1C) >> 2 == 3;
        }

        /// <summary>
        /// Bits 5-7 (0xE0). For example, word 0x0040 gives code 2, Stop.
        /// </summary>
        public bool GetRbP1110No() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0xE0) >> 5 == 0;
        }

        public bool GetRbP1110Yes() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0xE0) >> 5 == 1;
        }

        public bool GetRbP1110Stop() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0xE0) >> 5 == 2;
        }

        public bool GetRbP1110Start() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0xE0) >> 5 == 3;
        }

        /// <summary>
        /// Bits 8-10 (0x700), which sit in the high byte Data[68].
        /// </summary>
        public bool GetRbP1201No() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x700) >> 8 == 0;
        }

        public bool GetRbP1201Yes() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x700) >> 8 == 1;
        }

        public bool GetRbP1201Stop() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x700) >> 8 == 2;
        }

        public bool GetRbP1201Start() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x700) >> 8 == 3;
        }

        /// <summary>
        /// Bits 11-13 (0x3800). For example, word 0x0800 gives code 1, Yes.
        /// </summary>
        public bool GetRbP1210No() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x3800) >> 11 == 0;
        }

        public bool GetRbP1210Yes() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x3800) >> 11 == 1;
        }

        public bool GetRbP1210Stop() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x3800) >> 11 == 2;
        }

        public bool GetRbP1210Start() {
            var val = Data[68] * Bit8 + Data[69];
            return (val & 0x3800) >> 11 == 3;
        }

        /// <summary>
        /// Clearing the field writes code 0, which reads as No.
        /// </summary>
        public void SetRbP1101No() {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x1C;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Every setter in a group clears all three bits first, so the four codes exclude each
        /// other. With state false the field is left at 0, which reads as No. Here true sets bit 2
        /// for code 1.
        /// </summary>
        public void SetRbP1101Yes(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x1C;
            if(state)
                val |= Bit2;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// True writes code 2 by setting bit 3 alone.
        /// </summary>
        public void SetRbP1101Stop(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x1C;
            if(state)
                val |= Bit3;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// True writes code 3 by adding bits 2 and 3 (0x0C) after clearing 0x1C.
        /// </summary>
        public void SetRbP1101Start(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x1C;
            if(state)
                val |= Bit2 | Bit3;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 5-7, which is code 0.
        /// </summary>
        public void SetRbP1110No() {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0xE0;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 5 is code 1 in the 5-7 field.
        /// </summary>
        public void SetRbP1110Yes(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0xE0;
            if(state)
                val |= Bit5;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 6 is code 2.
        /// </summary>
        public void SetRbP1110Stop(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0xE0;
            if(state)
                val |= Bit6;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bits 5 and 6 (0x60) are code 3.
        /// </summary>
        public void SetRbP1110Start(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0xE0;
            if(state)
                val |= Bit5 | Bit6;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 8-10, so the high byte loses 0x07.
        /// </summary>
        public void SetRbP1201No() {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x700;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 8 is code 1 and lands in Data[68] as 0x01. Writing the whole word back stores it
        /// there.
        /// </summary>
        public void SetRbP1201Yes(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x700;
            if(state)
                val |= Bit8;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 9 is code 2.
        /// </summary>
        public void SetRbP1201Stop(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x700;
            if(state)
                val |= Bit9;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bits 8 and 9 (0x300) are code 3.
        /// </summary>
        public void SetRbP1201Start(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x700;
            if(state)
                val |= Bit8 | Bit9;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 11-13.
        /// </summary>
        public void SetRbP1210No() {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x3800;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 11 is code 1.
        /// </summary>
        public void SetRbP1210Yes(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x3800;
            if(state)
                val |= Bit11;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 12 is code 2.
        /// </summary>
        public void SetRbP1210Stop(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x3800;
            if(state)
                val |= Bit12;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bits 11 and 12 (0x1800) are code 3, so the high byte gains 0x18.
        /// </summary>
        public void SetRbP1210Start(bool state) {
            var val = Data[68] * Bit8 + Data[69];
            val &= ~0x3800;
            if(state)
                val |= Bit11 | Bit12;
            Data[68] = (byte) ((val >> 8) & 0xFF);
            Data[69] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// The phone 2 members repeat the phone 1 members on word 90-91, with identical bit
        /// positions.
        /// </summary>
        public bool GetCbPhone2ON() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & Bit0) > 0;
        }

        public void SetCbPhone2ON(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public bool GetCbPhone2OFF() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & Bit1) > 0;
        }

        public void SetCbPhone2OFF(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bits 2-4 of word 90, decoded like the GetRbP1101 group.
        /// </summary>
        public bool GetRbP2101No() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x1C) >> 2 == 0;
        }

        public bool GetRbP2101Yes() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x1C) >> 2 == 1;
        }

        public bool GetRbP2101Stop() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x1C) >> 2 == 2;
        }

        public bool GetRbP2101Start() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x1C) >> 2 == 3;
        }

        /// <summary>
        /// Bits 5-7 of word 90.
        /// </summary>
        public bool GetRbP2110No() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0xE0) >> 5 == 0;
        }

        public bool GetRbP2110Yes() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0xE0) >> 5 == 1;
        }

        public bool GetRbP2110Stop() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0xE0) >> 5 == 2;
        }

        public bool GetRbP2110Start() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0xE0) >> 5 == 3;
        }

        /// <summary>
        /// Bits 8-10 of word 90.
        /// </summary>
        public bool GetRbP2201No() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x700) >> 8 == 0;
        }

        public bool GetRbP2201Yes() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x700) >> 8 == 1;
        }

        public bool GetRbP2201Stop() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x700) >> 8 == 2;
        }

        public bool GetRbP2201Start() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x700) >> 8 == 3;
        }

        /// <summary>
        /// Bits 11-13 of word 90.
        /// </summary>
        public bool GetRbP2210No() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x3800) >> 11 == 0;
        }

        public bool GetRbP2210Yes() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x3800) >> 11 == 1;
        }

        public bool GetRbP2210Stop() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x3800) >> 11 == 2;
        }

        public bool GetRbP2210Start() {
            var val = Data[90] * Bit8 + Data[91];
            return (val & 0x3800) >> 11 == 3;
        }

        /// <summary>
        /// The word 90 setters clear their field first, as the word 68 setters do, so No, Yes, Stop
        /// and Start stay exclusive.
        /// </summary>
        public void SetRbP2101No() {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x1C;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2101Yes(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x1C;
            if(state)
                val |= Bit2;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2101Stop(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x1C;
            if(state)
                val |= Bit3;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2101Start(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x1C;
            if(state)
                val |= Bit2 | Bit3;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 5-7 of word 90.
        /// </summary>
        public void SetRbP2110No() {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0xE0;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2110Yes(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0xE0;
            if(state)
                val |= Bit5;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2110Stop(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0xE0;
            if(state)
                val |= Bit6;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2110Start(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0xE0;
            if(state)
                val |= Bit5 | Bit6;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 8-10 of word 90.
        /// </summary>
        public void SetRbP2201No() {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x700;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2201Yes(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x700;
            if(state)
                val |= Bit8;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2201Stop(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x700;
            if(state)
                val |= Bit9;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2201Start(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x700;
            if(state)
                val |= Bit8 | Bit9;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Clears bits 11-13 of word 90.
        /// </summary>
        public void SetRbP2210No() {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x3800;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2210Yes(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x3800;
            if(state)
                val |= Bit11;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2210Stop(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x3800;
            if(state)
                val |= Bit12;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        public void SetRbP2210Start(bool state) {
            var val = Data[90] * Bit8 + Data[91];
            val &= ~0x3800;
            if(state)
                val |= Bit11 | Bit12;
            Data[90] = (byte) ((val >> 8) & 0xFF);
            Data[91] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Word 112 layout: bit 0 GPRSOut1, bit 1 the 101/110 choice, bit 2 GprsOut2, bit 3 the
        /// 201/210 choice, bit 4 Off, bit 5 On, bit 6 SentByTimer, then the timer action in bits
        /// 7-8 or 8-9 depending on VPoInt, bits 10-11 the In1 action and bits 12-13 the In2 action.
        /// </summary>
        public bool GetCbGPRSOut1() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit0) > 0;
        }

        public void SetCbGPRSOut1(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 2 of word 112.
        /// </summary>
        public bool GetCbGprsOut2() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit2) > 0;
        }

        public void SetCbGPRSOut2(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit2;
            else
                val &= ~Bit2;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// As on word 24, 101 and 110 share bit 1: clear means 101 and set means 110.
        /// </summary>
        public bool GetRbGprs101() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit1) == 0;
        }

        public bool GetRbGprs110() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit1) > 0;
        }

        /// <summary>
        /// Bit 3: clear means 201 and set means 210.
        /// </summary>
        public bool GetRbGprs201() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit3) == 0;
        }

        public bool GetRbGprs210() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit3) > 0;
        }

        /// <summary>
        /// True clears bit 1 and false sets it, so SetRbGprs101(false) equals SetRbGprs110(true).
        /// </summary>
        public void SetRbGprs101(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val &= ~Bit1;
            else
                val |= Bit1;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// True sets bit 1, which selects 110.
        /// </summary>
        public void SetRbGprs110(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// True clears bit 3, which selects 201.
        /// </summary>
        public void SetRbGprs201(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val &= ~Bit3;
            else
                val |= Bit3;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// True sets bit 3, which selects 210.
        /// </summary>
        public void SetRbGprs210(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit3;
            else
                val &= ~Bit3;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 4 of word 112.
        /// </summary>
        public bool GetCbGprsOff() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit4) > 0;
        }

        public void SetCbGprsOff(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit4;
            else
                val &= ~Bit4;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 5 of word 112.
        /// </summary>
        public bool GetCbGprsOn() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit5) > 0;
        }

        public void SetCbGprsOn(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit5;
            else
                val &= ~Bit5;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 6 of word 112.
        /// </summary>
        public bool GetCbGprsSentByTimer() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit6) > 0;
        }

        public void SetCbGprsSentByTimer(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit6;
            else
                val &= ~Bit6;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Reads bit 7. The timer-action members use it below VPoInt 311, while Equals compares it
        /// for every VPoInt.
        /// </summary>
        bool GetCbGprsSentId03() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit7) > 0;
        }

        /// <summary>
        /// Bit 7 setter, called from the below-311 path of SetTimerRdActions.
        /// </summary>
        void SetCbGprsSentId03(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit7;
            else
                val &= ~Bit7;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Reads bit 8, which from VPoInt 311 is the low bit of the 2-bit timer-action code.
        /// </summary>
        bool GetCbGprsSentId0304() {
            var val = Data[112] * Bit8 + Data[113];
            return (val & Bit8) > 0;
        }

        /// <summary>
        /// Bit 8 setter, also called from the below-311 path of SetTimerRdActions.
        /// </summary>
        void SetCbGprsSentId0304(bool state) {
            var val = Data[112] * Bit8 + Data[113];
            if(state)
                val |= Bit8;
            else
                val &= ~Bit8;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// From VPoInt 311 (0x137), the timer action is a 2-bit code in bits 8-9, and var 3 gives
        /// mask 0x300. Below 311 two flags are used instead. Var 0 sets bit 7 and clears bit 8, var
        /// 1 clears bit 7 and sets bit 8, and any other var clears both.
        /// </summary>
        public void SetTimerRdActions(int var) {
            if(VPoInt >= 0x137) {
                var val = Data[112] * Bit8 + Data[113];
                var mask = (var & 0x03) << 8;
                val &= ~0x300;
                val |= mask;
                Data[112] = (byte) ((val >> 8) & 0xFF);
                Data[113] = (byte) (val & 0xFF);
            } else {
                SetCbGprsSentId03(var == 0);
                SetCbGprsSentId0304(var == 1);
            }
        }

        /// <summary>
        /// From VPoInt 311, codes 0-3 each decode to their own text, with 3 for compressed
        /// chronology.
        /// </summary>
        public string GetTimerRdActions() {
            if(VPoInt >= 0x137) {
                var val = Data[112] * Bit8 + Data[113];
                var mask = (val & 0x300) >> 8;
                if(mask == 0)
                    return "Уставки и параметры";
                if(mask == 1)
                    return "Уставки и события";
                if(mask == 2)
                    return "Уставки и хронологию";
                return "Cжатую хронологию";
            }
            // Below 311 only bit 7 is read: set reads as setpoints and parameters, and clear reads
            // as setpoints and events. So var 2 written there reads back as events.
            if(!GetCbGprsSentId03())
                return "Уставки и события";
            return "Уставки и параметры";
        }

        /// <summary>
        /// Puts the low two bits of var into bits 10-11 (0xC00). For example, var 2 gives mask
        /// 0x800.
        /// </summary>
        public void SetSendIn1Actions(int var) {
            var val = Data[112] * Bit8 + Data[113];
            var mask = (var & 0x03) << 10;
            val &= ~0xC00;
            val |= mask;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// All four codes have their own text, and 3 is compressed chronology.
        /// </summary>
        public string GetSendIn1Actions() {
            var val = Data[112] * Bit8 + Data[113];
            var mask = (val & 0xC00) >> 10;
            if(mask == 0)
                return "Уставки и параметры";
            if(mask == 1)
                return "Уставки и события";
            if(mask == 2)
                return "Уставки и хронологию";
            return "Cжатую хронологию";
        }

        /// <summary>
        /// Bits 12-13 (0x3000). For example, var 1 gives mask 0x1000.
        /// </summary>
        public void SetSendIn2Actions(int var) {
            var val = Data[112] * Bit8 + Data[113];
            var mask = (var & 0x3) << 12;
            val &= ~0x3000;
            val |= mask;
            Data[112] = (byte) ((val >> 8) & 0xFF);
            Data[113] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Decodes bits 12-13 with the same four texts as GetSendIn1Actions.
        /// </summary>
        public string GetSendIn2Actions() {
            var val = Data[112] * Bit8 + Data[113];
            var mask = (val & 0x3000) >> 12;
            if(mask == 0)
                return "Уставки и параметры";
            if(mask == 1)
                return "Уставки и события";
            if(mask == 2)
                return "Уставки и хронологию";
            return "Cжатую хронологию";
        }

        /// <summary>
        /// Stores the low 16 bits of var at 114-115.
        /// </summary>
        public void SetGprsTmr(int var) {
            Data[114] = (byte) ((var >> 8) & 0xFF);
            Data[115] = (byte) (var & 0xFF);
        }

        public string GetGprsTmr() {
            return (Data[114] * Bit8 + Data[115]).ToString();
        }

        /// <summary>
        /// Reads the 10-byte field at 116-125 as five byte pairs, odd byte first, which undoes the
        /// swap made by ConvertString. Zero and 0xFF bytes are skipped wherever they occur. Byte
        /// 117 holds the first character, so a zero there returns an empty string at once.
        /// </summary>
        public string GetGprsLogin() {
            var res = "";
            if(Data[117] == 0)
                return res;
            // i takes 116, 118, 120, 122 and 124, so the last pair read is 124/125.
            for(int i = 116; i < 116 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0x0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0x0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Reads 20 bytes from 0x11E (286), or from 452 when VPoInt is at least 501, taking the odd
        /// byte of each pair first. Only zero bytes are skipped here, so a 0xFF byte comes through
        /// as the character U+00FF.
        /// </summary>
        public string GetIMEI() {
            var offset = 0x11E;
            var endOffset = 0x11E + 20;
            if(VPoInt >= 501) {
                offset += 166;
                endOffset += 166;
            }
            var res = "";
            for(int i = offset; i < endOffset; i += 2) {
                if(Data[i + 1] != 0x0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0x0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// ConvertString swaps each pair before writing. "abc" becomes "abc\0", then "ba\0c",
        /// stored as 116 = 'b', 117 = 'a', 118 = 0 and 119 = 'c', and GetGprsLogin reads it back as
        /// "abc". Clearing the field first stops a shorter value from keeping the old tail.
        /// Convert.ToByte throws OverflowException for characters above 255.
        /// </summary>
        public void SetGprsLogin(string text) {
            text = ConvertString(text);
            int j;
            for(j = 116; j < 116 + 10; j++) {
                Data[j] = 0;
            }
            var b = 116;
            foreach(var t in text) {
                Data[b++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Same decoding on 126-135. A zero at byte 127 returns an empty string.
        /// </summary>
        public string GetGprsPassword() {
            var res = "";
            if(Data[127] == 0)
                return res;
            for(int i = 126; i < 126 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Clears 126-135, then writes the swapped text from 126.
        /// </summary>
        public void SetGprsPassword(string text) {
            text = ConvertString(text);
            int j;
            for(j = 126; j < 126 + 10; j++)
                Data[j] = 0;
            int b = 126;
            foreach(var t in text) {
                Data[b++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// A 20-byte field at 136-155. It reads empty when byte 137 is zero.
        /// </summary>
        public string GetGprsEntryPoint() {
            var res = "";
            if(Data[137] == 0)
                return res;
            for(int i = 136; i < 136 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Clears 136-155 before writing, so a shorter value leaves no old characters.
        /// </summary>
        public void SetGprsEntryPoint(string text) {
            text = ConvertString(text);
            int i;
            for(i = 136; i < 136 + 20; i++) {
                Data[i] = 0;
            }
            var j = 136;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        public string GetGprsDns() {
            return Data[157] + "." + Data[156] + "." + Data[159] + "." + Data[158];
        }

        public void SetGprsDns(byte v1, byte v2, byte v3, byte v4) {
            Data[156] = v2;
            Data[157] = v1;
            Data[158] = v4;
            Data[159] = v3;
        }

        /// <summary>
        /// Second SIM 1 DNS at 238-241, with the same swapped order. Equals compares it from VPoInt
        /// 401.
        /// </summary>
        public string GetGprsDns2() {
            return Data[239] + "." + Data[238] + "." + Data[241] + "." + Data[240];
        }

        public void SetGprsDns2(byte v1, byte v2, byte v3, byte v4) {
            Data[238] = v2;
            Data[239] = v1;
            Data[240] = v4;
            Data[241] = v3;
        }

        /// <summary>
        /// SIM 2 login at 312-321, with the same pair decoding. It reads empty when byte 313 is
        /// zero.
        /// </summary>
        public string GetGprsLogin2() {
            var res = "";
            if(Data[313] == 0)
                return res;
            for(var i = 312; i < 312 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Clears 312-321, then writes the swapped text.
        /// </summary>
        public void SetGprsLogin2(string text) {
            text = ConvertString(text);
            int j;
            for(j = 312; j < 312 + 10; j++) {
                Data[j] = 0;
            }
            var b = 312;
            foreach(var t in text) {
                Data[b++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// SIM 2 password at 322-331. It reads empty when byte 323 is zero.
        /// </summary>
        public string GetGprsPassword2() {
            var res = "";
            if(Data[323] == 0)
                return res;
            for(int i = 322; i < 322 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Clears 322-331, then writes the swapped text.
        /// </summary>
        public void SetGprsPassword2(string text) {
            text = ConvertString(text);
            int j;
            for(j = 322; j < 322 + 10; j++)
                Data[j] = 0;
            int b = 322;
            foreach(var t in text) {
                Data[b++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// SIM 2 access-point text at 332-351. It reads empty when byte 333 is zero.
        /// </summary>
        public string GetGprsEntryPoint2() {
            var res = "";
            if(Data[333] == 0)
                return res;
            for(int i = 332; i < 332 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        /// <summary>
        /// Clears 332-351, then writes the swapped text.
        /// </summary>
        public void SetGprsEntryPoint2(string text) {
            text = ConvertString(text);
            int i;
            for(i = 332; i < 332 + 20; i++) {
                Data[i] = 0;
            }
            var j = 332;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// SIM 2 DNS at 352-355, with the octets swapped as in GetGprsDns.
        /// </summary>
        public string GetGprsDns_SIM2() {
            return Data[353] + "." + Data[352] + "." + Data[355] + "." + Data[354];
        }

        public void SetGprsDns_SIM2(byte v1, byte v2, byte v3, byte v4) {
            Data[352] = v2;
            Data[353] = v1;
            Data[354] = v4;
            Data[355] = v3;
        }

        /// <summary>
        /// Second SIM 2 DNS at 356-359, with the same swapped order.
        /// </summary>
        public string GetGprsDns2_SIM2() {
            return Data[357] + "." + Data[356] + "." + Data[359] + "." + Data[358];
        }

        public void SetGprsDns2_SIM2(byte v1, byte v2, byte v3, byte v4) {
            Data[356] = v2;
            Data[357] = v1;
            Data[358] = v4;
            Data[359] = v3;
        }

        /// <summary>
        /// Unlike the DNS fields, LAN addresses keep their octets in plain order at 228-231.
        /// </summary>
        public string GetLanIp() {
            return Data[228] + "." + Data[229] + "." + Data[230] + "." + Data[231];
        }

        public void SetLanIp(byte v1, byte v2, byte v3, byte v4) {
            Data[228] = v1;
            Data[229] = v2;
            Data[230] = v3;
            Data[231] = v4;
        }

        /// <summary>
        /// From VPoInt 501 the controller address is at 364-367, and below that at 280-283. VPoInt
        /// must already be set, or the other location is read.
        /// </summary>
        public string GetLanIpController() {
            string i;
            if(VPoInt >= 501) {
                i = Data[364] + "." + Data[365] + "." + Data[366] + "." + Data[367];
            } else {
                i = Data[280] + "." + Data[281] + "." + Data[282] + "." + Data[283];
            }
            return i;
        }

        public void SetLanIpController(byte v1, byte v2, byte v3, byte v4) {
            if(VPoInt >= 501) {
                Data[364] = v1;
                Data[365] = v2;
                Data[366] = v3;
                Data[367] = v4;
            } else {
                Data[280] = v1;
                Data[281] = v2;
                Data[282] = v3;
                Data[283] = v4;
            }
        }

        /// <summary>
        /// Mask at 232-235, in plain order.
        /// </summary>
        public string GetLanMask() {
            return Data[232] + "." + Data[233] + "." + Data[234] + "." + Data[235];
        }

        public void SetLanMask(byte v1, byte v2, byte v3, byte v4) {
            Data[232] = v1;
            Data[233] = v2;
            Data[234] = v3;
            Data[235] = v4;
        }

        /// <summary>
        /// Port word at 236-237. Ports up to 65535 read back unchanged.
        /// </summary>
        public void SetLanPort(int value) {
            Data[236] = (byte) ((value >> 8) & 0xFF);
            Data[237] = (byte) (value & 0xFF);
        }

        public string GetLanPort() {
            return (Data[236] * Bit8 + Data[237]).ToString();
        }

        /// <summary>
        /// Controller port at 368-369 from VPoInt 501, otherwise at 284-285, matching the address
        /// location.
        /// </summary>
        public void SetLanPortController(int value) {
            if(VPoInt >= 501) {
                Data[368] = (byte) ((value >> 8) & 0xFF);
                Data[369] = (byte) (value & 0xFF);
            } else {
                Data[284] = (byte) ((value >> 8) & 0xFF);
                Data[285] = (byte) (value & 0xFF);
            }
        }

        public string GetLanPortController() {
            if(VPoInt >= 501) {
                var i = Data[368] * Bit8 + Data[369];
                return i.ToString();
            }
            return (Data[284] * Bit8 + Data[285]).ToString();
        }

        /// <summary>
        /// The 32-bit value is stored as two big-endian words, low word first, so 0x12345678
        /// becomes 56 78 12 34 at 372-375. The shifted sum rebuilds the int, and a value with the
        /// top bit set reads back negative, as it was written.
        /// </summary>
        public string GetPUKSIM1() {
            var i = (Data[372] << 8) + Data[373] + (Data[374] << 24) + (Data[375] << 16);
            return i.ToString();
        }

        /// <summary>
        /// Writes the two halves in the same low-word-first order that GetPUKSIM1 reads.
        /// </summary>
        public void SetPUKSIM1(int value) {
            Data[372] = (byte) ((value >> 8) & 0xFF);
            Data[373] = (byte) (value & 0xFF);
            Data[374] = (byte) ((value >> 24) & 0xFF);
            Data[375] = (byte) ((value >> 16) & 0xFF);
        }

        /// <summary>
        /// SIM 2 PUK at 376-379, with the same layout.
        /// </summary>
        public string GetPUKSIM2() {
            var i = (Data[376] << 8) + Data[377] + (Data[378] << 24) + (Data[379] << 16);
            return i.ToString();
        }

        public void SetPUKSIM2(int value) {
            Data[376] = (byte) ((value >> 8) & 0xFF);
            Data[377] = (byte) (value & 0xFF);
            Data[378] = (byte) ((value >> 24) & 0xFF);
            Data[379] = (byte) ((value >> 16) & 0xFF);
        }

        /// <summary>
        /// The PIN is a single word at 380-381, and SetPINSIM1 keeps only its low 16 bits.
        /// </summary>
        public string GetPINSIM1() {
            var i = Data[380] * Bit8 + Data[381];
            return i.ToString();
        }

        public void SetPINSIM1(int value) {
            Data[380] = (byte) ((value >> 8) & 0xFF);
            Data[381] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// SIM 2 PIN at 382-383.
        /// </summary>
        public string GetPINSIM2() {
            var i = Data[382] * Bit8 + Data[383];
            return i.ToString();
        }

        public void SetPINSIM2(int value) {
            Data[382] = (byte) ((value >> 8) & 0xFF);
            Data[383] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Word 370-371: bit 0 is SIM 1 roaming and bit 1 is SIM 2 roaming.
        /// </summary>
        public bool GetRoamingSIM1() {
            var val = Data[370] * Bit8 + Data[371];
            return (val & Bit0) > 0;
        }

        public void SetRoamingSIM1(bool state) {
            var val = Data[370] * Bit8 + Data[371];
            if(state)
                val |= Bit0;
            else
                val &= ~Bit0;
            Data[370] = (byte) ((val >> 8) & 0xFF);
            Data[371] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// Bit 1 of word 370.
        /// </summary>
        public bool GetRoamingSIM2() {
            var val = Data[370] * Bit8 + Data[371];
            return (val & Bit1) > 0;
        }

        public void SetRoamingSIM2(bool state) {
            var val = Data[370] * Bit8 + Data[371];
            if(state)
                val |= Bit1;
            else
                val &= ~Bit1;
            Data[370] = (byte) ((val >> 8) & 0xFF);
            Data[371] = (byte) (val & 0xFF);
        }

        /// <summary>
        /// SIM 1 number at 412-431, using the pair-swapped encoding. Unlike the login getters, it
        /// has no early return on an empty first character.
        /// </summary>
        public string GetSIM1Number() {
            var res = "";
            for(int i = 412; i < 412 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetSIM1Number(string text) {
            text = ConvertString(text);
            int i;
            for(i = 412; i < 412 + 20; i++)
                Data[i] = 0;
            int j = 412;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// SIM 2 number at 432-451. From VPoInt 501 the IMEI field follows directly at 452.
        /// </summary>
        public string GetSIM2Number() {
            var res = "";
            for(int i = 432; i < 432 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetSIM2Number(string text) {
            text = ConvertString(text);
            int i;
            for(i = 432; i < 432 + 20; i++)
                Data[i] = 0;
            int j = 432;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// FTP login at 160-169.
        /// </summary>
        public string GetFtpLogin() {
            var res = "";
            for(int i = 160; i < 160 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetFtpLogin(string text) {
            text = ConvertString(text);
            int i;
            for(i = 160; i < 160 + 10; i++)
                Data[i] = 0;
            int j = 160;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// FTP password at 170-179.
        /// </summary>
        public string GetFtpPassword() {
            var res = "";
            for(int i = 170; i < 170 + 10; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetFtpPassword(string text) {
            text = ConvertString(text);
            int i;
            for(i = 170; i < 170 + 10; i++)
                Data[i] = 0;
            int j = 170;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// FTP site at 180-199.
        /// </summary>
        public string GetFtpSite() {
            var res = "";
            for(int i = 180; i < 180 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetFtpSite(string text) {
            text = ConvertString(text);
            int i;
            for(i = 180; i < 180 + 20; i++)
                Data[i] = 0;
            int j = 180;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Auto-dial number at 32-51.
        /// </summary>
        public string GetPhoneAutoDialing() {
            var res = "";
            for(int i = 32; i < 32 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetPhoneAutoDialing(string text) {
            text = ConvertString(text);
            int i;
            for(i = 32; i < 32 + 20; i++)
                Data[i] = 0;
            int j = 32;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Phone 1 number at 70-89, between option words 68 and 90.
        /// </summary>
        public string GetPhone1() {
            var res = "";
            for(int i = 70; i < 70 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetPhone1(string text) {
            text = ConvertString(text);
            int i;
            for(i = 70; i < 70 + 20; i++)
                Data[i] = 0;
            int j = 70;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Phone 2 number at 92-111, just before option word 112.
        /// </summary>
        public string GetPhone2() {
            var res = "";
            for(int i = 92; i < 92 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetPhone2(string text) {
            text = ConvertString(text);
            int i;
            for(i = 92; i < 92 + 20; i++)
                Data[i] = 0;
            int j = 92;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Stores the low 16 bits at 210-211.
        /// </summary>
        public void SetPeriodCommandCheck(int var) {
            Data[210] = (byte) ((var >> 8) & 0xFF);
            Data[211] = (byte) (var & 0xFF);
        }

        public string GetPeriodCommandCheck() {
            return (Data[210] * Bit8 + Data[211]).ToString();
        }

        /// <summary>
        /// Maps the caller's choice index to the stored code for the current VPoInt. Most ranges
        /// turn their last index into 254, which GetConnType shows as the "demo period over" text.
        /// Below 318, index 3 becomes 254. In 318-399, index 4 (at 318) or index 6 (above 318)
        /// becomes 254. Other indices pass through unchanged.
        /// </summary>
        public void SetConnType(int value) {
            if(VPoInt < 0x13E) {
                if(value == 3)
                    value = 254;
            } else if(VPoInt >= 0x13E && VPoInt < 0x190) {
                if(value == (VPoInt == 0x13E ? 4 : 6))
                    value = 254;
            } else if(VPoInt == 0x190) {
                switch (value) {
                    case 0:
                        value = 0;
                        break;
                    case 1:
                        value = 2;
                        break;
                    case 2:
                        value = 254;
                        break;
                }
            } else if(VPoInt < 0x194) {
                switch (value) {
                    case 0:
                        value = 0;
                        break;
                    case 1:
                        value = 2;
                        break;
                    case 2:
                        value = 3;
                        break;
                    case 3:
                        value = 4;
                        break;
                    case 4:
                        value = 254;
                        break;
                }
            } else if(VPoInt >= 0x194 && VPoInt < 0x258) {
                switch (value) {
                    case 0:
                        value = 0;
                        break;
                    case 1:
                        value = 2;
                        break;
                    case 2:
                        value = 3;
                        break;
                    case 3:
                        value = 4;
                        break;
                    case 4:
                        value = 5;
                        break;
                    case 5:
                        value = 6;
                        break;
                    case 6:
                        value = 7;
                        break;
                    case 7:
                        value = 8;
                        break;
                    case 8:
                        value = 9;
                        break;
                    case 9:
                        value = 254;
                        break;
                }
            } else if(VPoInt >= 0x2bc && VPoInt < 0x320) {
                // the value is stored as it is
            } else {
                // VPoInt 600-699 and 800 upwards end here and throw ModemException before any byte
                // is written.
                throw new ModemException("Неправильный тим соединения");
            }
            // Keeps only the low 16 bits of the mapped code, so 254 is stored as 0x00, 0xFE.
            Data[212] = (byte) ((value >> 8) & 0xFF);
            Data[213] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Returns the raw stored code without any mapping, so it differs from the index given to
        /// SetConnType.
        /// </summary>
        public int GetConnTypeInt() {
            return Data[212] * Bit8 + Data[213];
        }

        /// <summary>
        /// Decodes the stored code with a table chosen by VPoInt, following the ranges of
        /// SetConnType. Values 404-699 and 800 upwards all fall through to the last table.
        /// </summary>
        public string GetConnType() {
            var val = Data[212] * Bit8 + Data[213];
            if(VPoInt < 0x13E) {
                switch (val) {
                    case 1:
                        return "FTP подключение";
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 254:
                        return "Время работы демоверсии окончено!";
                    default:
                        return "GPRS не используется";
                }
            }

            // VPoInt 318 adds code 3, the transparent Modbus client.
            if(VPoInt == 0x13E) {
                switch (val) {
                    case 1:
                        return "FTP подключение";
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 3:
                        return "Постоянное подключение/Клиент/протокол прозрачный MODBUS";
                    case 254:
                        return "Время работы демоверсии окончено!";
                    default:
                        return "GPRS не используется";
                }
            }

            // VPoInt 319-399 add code 4 (Modbus over TCP client) and code 5 (Modbus over TCP
            // server).
            if(VPoInt >= 0x13F && VPoInt < 0x190) {
                switch (val) {
                    case 1:
                        return "FTP подключение";
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 3:
                        return "Постоянное подключение/Клиент/протокол прозрачный MODBUS";
                    case 4:
                        return "Постоянное подключение/Клиент/протокол MODBUS OVER TCP";
                    case 5:
                        return "Постоянное подключение/Сервер/протокол MODBUS OVER TCP";
                    case 254:
                        return "Время работы демоверсии окончено!";
                    default:
                        return "GPRS не используется";
                }
            }

            // VPoInt 400 knows only code 2 and 254. Anything else, 0 included, reads as "GPRS not
            // used".
            if(VPoInt == 0x190) {
                switch (val) {
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 254:
                        return "Время работы демоверсии окончено!";
                    default:
                        return "GPRS не используется";
                }
            }

            // Reached only for VPoInt 401-403.
            if(VPoInt < 0x194) {
                switch (val) {
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 3:
                        return "Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)";
                    case 4:
                        return "Постоянное подключение/Клиент/протокол прозрачный MODBUS";
                    case 254:
                        return "Время работы демоверсии окончено!";
                    default:
                        return "GPRS не используется";
                }
            }

            // VPoInt 700-799 store codes 1-10 exactly as given and have no 254 case. Unknown
            // values read as "not used".
            if(VPoInt >= 0x2BC && VPoInt < 0x320) {
                switch (val) {
                    case 1:
                        return "Постоянное подключение/Клиент/протокол «Torrevo»";
                    case 2:
                        return "Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)";
                    case 3:
                        return "Постоянное подключение/Клиент/протокол «Torrevo» (шифрование SSL)";
                    case 4:
                        return "Постоянное подключение/Сервер/протокол «Torrevo»";
                    case 5:
                        return "Постоянное подключение/Сервер/протокол «Torrevo» (шифрование)";
                    case 6:
                        return "Постоянное подключение/Сервер/протокол «Torrevo» (шифрование SSL)";
                    case 7:
                        return "Постоянное подключение/Клиент/протокол прозрачный MODBUS";
                    case 8:
                        return "Постоянное подключение/Сервер/протокол прозрачный MODBUS";
                    case 9:
                        return "Постоянное подключение/Клиент/протокол MODBUS TCP";
                    case 10:
                        return "Постоянное подключение/Сервер/протокол MODBUS TCP";
                    default:
                        return "не используется";
                }
            }

            // Codes 2-9 for VPoInt 404-699 and for 800 upwards.
            switch (val) {
                case 2:
                    return "Постоянное подключение/Клиент/протокол «Torrevo»";
                case 3:
                    return "Постоянное подключение/Клиент/протокол «Torrevo» (шифрование)";
                case 4:
                    return "Постоянное подключение/Сервер/протокол «Torrevo»";
                case 5:
                    return "Постоянное подключение/Сервер/протокол «Torrevo» (шифрование)";
                case 6:
                    return "Постоянное подключение/Клиент/протокол прозрачный MODBUS";
                case 7:
                    return "Постоянное подключение/Сервер/протокол прозрачный MODBUS";
                case 8:
                    return "Постоянное подключение/Клиент/протокол MODBUS OVER TCP";
                case 9:
                    return "Постоянное подключение/Сервер/протокол MODBUS OVER TCP";
                case 254:
                    return "Время работы демоверсии окончено!";
                default:
                    return "GPRS не используется";
            }
        }

        /// <summary>
        /// Stores the low 16 bits at 214-215.
        /// </summary>
        public void SetPortConnect(int var) {
            Data[214] = (byte) ((var >> 8) & 0xFF);
            Data[215] = (byte) (var & 0xFF);
        }

        public string GetPortConnect() {
            return (Data[214] * Bit8 + Data[215]).ToString();
        }

        /// <summary>
        /// For "V 3.05" the result is always 0, whatever bytes 202-203 hold.
        /// </summary>
        public int GetStationType() {
            var i = Data[202] * Bit8 + Data[203];
            if(VPo == "V 3.05") {
                return 0;
            }
            return i;
        }

        /// <summary>
        /// For "V 3.05" the word is forced to zero and value is ignored.
        /// </summary>
        public void SetStationType(int value) {
            if(VPo == "V 3.05") {
                Data[202] = 0;
                Data[203] = 0;
                return;
            }
            Data[202] = (byte) ((value >> 8) & 0xFF);
            Data[203] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Word 278-279. Equals compares it only for VPoInt 412-499.
        /// </summary>
        public int GetProtocol_SU() {
            return Data[278] * Bit8 + Data[279];
        }

        public void SetProtocol_SU(int value) {
            Data[278] = (byte) ((value >> 8) & 0xFF);
            Data[279] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// Word 244-245 as decimal text. Equals compares it from VPoInt 404.
        /// </summary>
        public string GetPinCode() {
            return (Data[244] * Bit8 + Data[245]).ToString();
        }

        public void SetPinCode(int value) {
            Data[244] = (byte) ((value >> 8) & 0xFF);
            Data[245] = (byte) (value & 0xFF);
        }

        public int GetCompatCode() {
            return Data[246] * Bit8 + Data[247];
        }

        /// <summary>
        /// Stores the low 16 bits at 248-249. Equals compares it from VPoInt 405.
        /// </summary>
        public void SetProtocolType(int var) {
            Data[248] = (byte) ((var >> 8) & 0xFF);
            Data[249] = (byte) (var & 0xFF);
        }

        public int GetProtocolType() {
            return Data[248] * Bit8 + Data[249];
        }

        /// <summary>
        /// Word 242-243. GetLanType gives codes 1-3 their own texts.
        /// </summary>
        public void SetLanType(int value) {
            Data[242] = (byte) ((value >> 8) & 0xFF);
            Data[243] = (byte) (value & 0xFF);
        }

        /// <summary>
        /// The default label comes first, but switch order does not matter: it catches 0 and
        /// everything above 3.
        /// </summary>
        public string GetLanType() {
            var val = Data[242] * Bit8 + Data[243];
            switch (val) {
                default:
                    return "протокол «Torrevo»";
                case 1:
                    return "протокол прозрачный MODBUS";
                case 2:
                    return "протокол MODBUS OVER TCP";
                case 3:
                    return "LAN для связи с КСУ";
            }
        }

        /// <summary>
        /// The cast to short makes the word signed, so 0xFFCE reads as -50.
        /// </summary>
        public short Balance => (short) (Data[272] * Bit8 + Data[273]);

        /// <summary>
        /// Word 270-271, compared by Equals from VPoInt 406.
        /// </summary>
        public int BalanceNumber {
            get { return Data[270] * Bit8 + Data[271]; }
            set {
                Data[270] = (byte) ((value >> 8) & 0xFF);
                Data[271] = (byte) (value & 0xFF);
            }
        }

        /// <summary>
        /// Text at 250-269, using the pair-swapped encoding.
        /// </summary>
        public string GetBalanceNumberText() {
            var res = "";
            for(int i = 250; i < 250 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }
                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }
            return res;
        }

        public void SetBalanceNumberText(string text) {
            text = ConvertString(text);
            int i;
            for(i = 250; i < 250 + 20; i++) {
                Data[i] = 0;
            }
            var j = 250;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// SIM 2 counterpart at 310-311, compared by Equals from VPoInt 500.
        /// </summary>
        public int BalanceNumber2 {
            get { return Data[310] * Bit8 + Data[311]; }
            set {
                Data[310] = (byte) ((value >> 8) & 0xFF);
                Data[311] = (byte) (value & 0xFF);
            }
        }

        /// <summary>
        /// Text at 290-309, using the same encoding.
        /// </summary>
        public string GetBalanceNumberText2() {
            var res = "";
            for(int i = 290; i < 290 + 20; i += 2) {
                if(Data[i + 1] != 0xFF && Data[i + 1] != 0) {
                    res += Convert.ToChar(Data[i + 1]);
                }

                if(Data[i] != 0xFF && Data[i] != 0) {
                    res += Convert.ToChar(Data[i]);
                }
            }

            return res;
        }

        /// <summary>
        /// Clears 290-309, then writes the swapped text.
        /// </summary>
        public void SetBalanceNumberText2(string text) {
            text = ConvertString(text);
            int i;
            for(i = 290; i < 290 + 20; i++) {
                Data[i] = 0;
            }
            var j = 290;
            foreach(var t in text) {
                Data[j++] = Convert.ToByte(t);
            }
        }

        /// <summary>
        /// Swaps each pair of characters so that, written byte by byte from an even offset, each
        /// character lands where the odd-byte-first readers expect it. An odd-length text first
        /// gets a trailing character 0, so "abcde" becomes "abcde\0" and then "badc\0e". A null
        /// text throws NullReferenceException at the Length read.
        /// </summary>
        private static string ConvertString(string text) {
            var textLen = text.Length;
            if(textLen % 2 == 1) {
                text += Convert.ToChar(0);
                textLen++;
            }
            var tmp = "";
            for(var offset = 0; offset < textLen; offset += 2) {
                tmp += text[offset + 1];
                tmp += text[offset];
            }
            return tmp;
        }

        /// <summary>
        /// Five entries, x = 0 to 4, each 20 bytes long starting at 594 + 20x. Decoding matches the
        /// other text getters, but an entry with no characters returns null instead of "". Equals
        /// still matches two such entries, because null == null.
        /// </summary>
        public string GetWhitelist(int x) {
            var res = "";
            var offset = 594 + x * 20;
            // The end i is fixed once and offset itself advances, finishing 20 bytes past the
            // entry start.
            for(int i = offset + 20; offset < i; offset += 2) {
                byte temp = Data[offset + 1];
                if(temp != 0xFF && temp != 0) {
                    res += Convert.ToChar(temp);
                }
                temp = Data[offset];
                if(temp != 0xFF && temp != 0) {
                    res += Convert.ToChar(temp);
                }
            }
            return res == "" ? null : res;
        }

        /// <summary>
        /// Clears the 20-byte entry, resets offset to its start and writes the swapped text.
        /// </summary>
        public void SetWhitelist(string text, int x) {
            var data = ConvertString(text);
            var offset = 594 + x * 20;
            for(int i = offset + 20; offset < i; offset++) {
                Data[offset] = 0;
            }
            offset = 594 + x * 20;
            foreach(var chr in data) {
                Data[offset++] = Convert.ToByte(chr);
            }
        }

        /// <summary>
        /// Compares decoded values, not raw bytes. Bytes outside the compared fields, or codes that
        /// decode alike such as 2 and 3 in the action fields, do not make two instances unequal.
        /// Which groups count depends only on this instance's VPoInt. An argument that is not a
        /// ModemSettings throws InvalidCastException at the cast.
        /// </summary>
        public override bool Equals(object obj) {
            // A null argument is unequal. The == and != operators never pass null here, because
            // object.Equals handles null first.
            if(obj == null) {
#pragma warning disable S2589
                return false;
#pragma warning restore S2589
            }

            var ms2 = (ModemSettings) obj;
            // This base group is compared for every VPoInt. Strings are compared by value with ==.
            var res = ms2.GetAdrLook() == GetAdrLook() && ms2.GetCbDoOut1() == GetCbDoOut1() &&
                      ms2.GetCbDoOut2() == GetCbDoOut2() && ms2.GetRbDo101() == GetRbDo101() &&
                      ms2.GetRbDo110() == GetRbDo110() && ms2.GetRbDo201() == GetRbDo201() &&
                      ms2.GetRbDo210() == GetRbDo210() && ms2.GetCbDoOff() == GetCbDoOff() &&
                      ms2.GetCbDoOn() == GetCbDoOn() && ms2.GetCbDo1Actions() == GetCbDo1Actions() &&
                      ms2.GetCbDo2Actions() == GetCbDo2Actions() && ms2.GetSwitchToModbus() == GetSwitchToModbus() &&
                      ms2.GetTimeCall() == GetTimeCall() && ms2.GetTCall() == GetTCall() &&
                      ms2.GetHCall() == GetHCall() && ms2.GetCbPhone1ON() == GetCbPhone1ON() &&
                      ms2.GetCbPhone1OFF() == GetCbPhone1OFF() && ms2.GetRbP1101No() == GetRbP1101No() &&
                      ms2.GetRbP1101Yes() == GetRbP1101Yes() && ms2.GetRbP1101Stop() == GetRbP1101Stop() &&
                      ms2.GetRbP1101Start() == GetRbP1101Start() && ms2.GetRbP1110No() == GetRbP1110No() &&
                      ms2.GetRbP1110Yes() == GetRbP1110Yes() && ms2.GetRbP1110Stop() == GetRbP1110Stop() &&
                      ms2.GetRbP1110Start() == GetRbP1110Start() && ms2.GetRbP1201No() == GetRbP1201No() &&
                      ms2.GetRbP1201Yes() == GetRbP1201Yes() && ms2.GetRbP1201Stop() == GetRbP1201Stop() &&
                      ms2.GetRbP1201Start() == GetRbP1201Start() && ms2.GetRbP1210No() == GetRbP1210No() &&
                      ms2.GetRbP1210Yes() == GetRbP1210Yes() && ms2.GetRbP1210Stop() == GetRbP1210Stop() &&
                      ms2.GetRbP1210Start() == GetRbP1210Start() && ms2.GetCbPhone2ON() == GetCbPhone2ON() &&
                      ms2.GetCbPhone2OFF() == GetCbPhone2OFF() && ms2.GetRbP2101No() == GetRbP2101No() &&
                      ms2.GetRbP2101Yes() == GetRbP2101Yes() && ms2.GetRbP2101Stop() == GetRbP2101Stop() &&
                      ms2.GetRbP2101Start() == GetRbP2101Start() && ms2.GetRbP2110No() == GetRbP2110No() &&
                      ms2.GetRbP2110Yes() == GetRbP2110Yes() && ms2.GetRbP2110Stop() == GetRbP2110Stop() &&
                      ms2.GetRbP2110Start() == GetRbP2110Start() && ms2.GetRbP2201No() == GetRbP2201No() &&
                      ms2.GetRbP2201Yes() == GetRbP2201Yes() && ms2.GetRbP2201Stop() == GetRbP2201Stop() &&
                      ms2.GetRbP2201Start() == GetRbP2201Start() && ms2.GetRbP2210No() == GetRbP2210No() &&
                      ms2.GetRbP2210Yes() == GetRbP2210Yes() && ms2.GetRbP2210Stop() == GetRbP2210Stop() &&
                      ms2.GetRbP2210Start() == GetRbP2210Start() && ms2.GetCbGprsOff() == GetCbGprsOff() &&
                      ms2.GetCbGprsOn() == GetCbGprsOn() && ms2.GetCbGprsSentByTimer() == GetCbGprsSentByTimer() &&
                      ms2.GetCbGprsSentId03() == GetCbGprsSentId03() &&
                      ms2.GetCbGprsSentId0304() == GetCbGprsSentId0304() && ms2.GetCbGPRSOut1() == GetCbGPRSOut1() &&
                      ms2.GetCbGprsOut2() == GetCbGprsOut2() && ms2.GetRbGprs101() == GetRbGprs101() &&
                      ms2.GetRbGprs110() == GetRbGprs110() && ms2.GetRbGprs201() == GetRbGprs201() &&
                      ms2.GetRbGprs210() == GetRbGprs210() && ms2.GetGprsTmr() == GetGprsTmr() &&
                      ms2.GetGprsLogin() == GetGprsLogin() && ms2.GetGprsPassword() == GetGprsPassword() &&
                      ms2.GetGprsEntryPoint() == GetGprsEntryPoint() && ms2.GetGprsDns() == GetGprsDns() &&
                      ms2.GetFtpLogin() == GetFtpLogin() && ms2.GetFtpPassword() == GetFtpPassword() &&
                      ms2.GetFtpSite() == GetFtpSite() && ms2.GetPeriodCommandCheck() == GetPeriodCommandCheck() &&
                      ms2.GetPhone1() == GetPhone1() && ms2.GetPhone2() == GetPhone2() &&
                      ms2.GetPhoneAutoDialing() == GetPhoneAutoDialing() && ms2.USpeed == USpeed &&
                      ms2.GetStationType() == GetStationType() && ms2.GetTimerRdActions() == GetTimerRdActions() &&
                      ms2.GetSendIn1Actions() == GetSendIn1Actions() && ms2.GetSendIn2Actions() == GetSendIn2Actions() &&
                      ms2.IdNum == IdNum && ms2.Ubat == Ubat && ms2.Uext == Uext && ms2.InternalTemp == InternalTemp &&
                      ms2.GetConnType() == GetConnType() && ms2.GetPortConnect() == GetPortConnect() &&
                      ms2.GetSIM1Number() == GetSIM1Number() && ms2.GetSIM2Number() == GetSIM2Number();

            // Each block below adds the fields compared from its threshold: 400 LAN address, mask
            // and port, 401 second DNS, 404 PIN and LAN type, 405 protocol type, 406 balance
            // number.
            if(VPoInt >= 0x190) {
                res = res && ms2.GetLanIp() == GetLanIp() && ms2.GetLanMask() == GetLanMask() &&
                      ms2.GetLanPort() == GetLanPort();
            }

            if(VPoInt >= 0x191) {
                res = res && ms2.GetGprsDns2() == GetGprsDns2();
            }

            if(VPoInt >= 0x194) {
                res = res && ms2.GetPinCode() == GetPinCode() && ms2.GetLanType() == GetLanType();
            }

            if(VPoInt >= 0x195) {
                res = res && ms2.GetProtocolType() == GetProtocolType();
            }

            if(VPoInt >= 0x196) {
                res = res && ms2.BalanceNumber == BalanceNumber && ms2.GetBalanceNumberText() == GetBalanceNumberText();
            }

            // Only for VPoInt 411-499, because from 500 word 276 is compared as Anal id 1.
            if(VPoInt >= 0x19B && VPoInt < 0x1F4) {
                res = res && ms2.GetFilterMODBUS() == GetFilterMODBUS() &&
                      ms2.GetFilterMODBUS_LAN() == GetFilterMODBUS_LAN();
            }

            // Only for VPoInt 412-499, because from 500 these bytes are compared as Anal id 2.
            if(VPoInt >= 0x19C && VPoInt < 0x1F4) {
                res = res && ms2.GetProtocol_SU() == GetProtocol_SU();
            }

            // From VPoInt 413. GetLanIpController and GetLanPortController pick their own location
            // by VPoInt.
            if(VPoInt >= 0x19d) {
                res = res && ms2.GetLanIpController() == GetLanIpController() &&
                      ms2.GetLanPortController() == GetLanPortController();
            }

            // From VPoInt 500: SIM 2 balance, UseSim2, UseAutoSims, the ReleOut word, and Anal and
            // KKAnal 0-3.
            if(VPoInt >= 0x1F4) {
                res = res && ms2.BalanceNumber2 == BalanceNumber2 &&
                      ms2.GetBalanceNumberText2() == GetBalanceNumberText2() && ms2.GetUseSim2() == GetUseSim2() &&
                      ms2.GetUseAutoSims() == GetUseAutoSims() && ms2.ReleOut == ReleOut && ms2.GetAnal(0) == GetAnal(0) &&
                      ms2.GetAnal(1) == GetAnal(1) && ms2.GetAnal(2) == GetAnal(2) && ms2.GetAnal(3) == GetAnal(3) &&
                      ms2.GetKKAnal(0) == GetKKAnal(0) && ms2.GetKKAnal(1) == GetKKAnal(1) &&
                      ms2.GetKKAnal(2) == GetKKAnal(2) && ms2.GetKKAnal(3) == GetKKAnal(3);
                // The SIM 2 GPRS text and DNS fields join the same 500 group.
                res = res && ms2.GetGprsLogin2() == GetGprsLogin2() && ms2.GetGprsPassword2() == GetGprsPassword2() &&
                      ms2.GetGprsEntryPoint2() == GetGprsEntryPoint2() && ms2.GetGprsDns_SIM2() == GetGprsDns_SIM2() &&
                      ms2.GetGprsDns2_SIM2() == GetGprsDns2_SIM2();
            }

            // From VPoInt 506 (0x1FA): roaming, PUK, PIN and SIM numbers.
            if(VPoInt >= 0x1FA) {
                res = res && ms2.GetRoamingSIM1() == GetRoamingSIM1() && ms2.GetRoamingSIM2() == GetRoamingSIM2() &&
                      ms2.GetPUKSIM1() == GetPUKSIM1() && ms2.GetPUKSIM2() == GetPUKSIM2() &&
                      ms2.GetPINSIM1() == GetPINSIM1() && ms2.GetPINSIM2() == GetPINSIM2() &&
                      ms2.GetSIM1Number() == GetSIM1Number() && ms2.GetSIM2Number() == GetSIM2Number();
            }

            // From VPoInt 510 (0x1FE): the five whitelist entries.
            if(VPoInt >= 0x1FE) {
                res = res && ms2.GetWhitelist(0) == GetWhitelist(0) && ms2.GetWhitelist(1) == GetWhitelist(1) &&
                      ms2.GetWhitelist(2) == GetWhitelist(2) && ms2.GetWhitelist(3) == GetWhitelist(3) &&
                      ms2.GetWhitelist(4) == GetWhitelist(4);
            }

            // From VPoInt 700 (0x2BC): the level in bits 13-15 of word 276.
            if(VPoInt >= 0x2BC) {
                res = res && ms2.GetLevelLog() == GetLevelLog();
            }

            return res;
        }

        /// <summary>
        /// ToString is not overridden in this class, so it returns the type name and every instance
        /// gets the same hash code. Equal instances therefore always hash alike, whatever bytes
        /// they hold.
        /// </summary>
        public override int GetHashCode() {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Equals(ms1, ms2) binds to the static object.Equals. It is true for the same reference or
        /// two nulls, false when only one is null, and otherwise calls the override above.
        /// </summary>
        public static bool operator ==(ModemSettings ms1, ModemSettings ms2) {
            return Equals(ms1, ms2);
        }

        /// <summary>
        /// Negates the same check, so != and == never disagree.
        /// </summary>
        public static bool operator !=(ModemSettings ms1, ModemSettings ms2) {
            return !Equals(ms1, ms2);
        }

        /// <summary>
        /// Passes Data to the list constructor, which copies each byte into the new instance's own
        /// 1024-byte array. The initializer then restores IsInit, which that constructor would
        /// otherwise leave true.
        /// </summary>
        public object Clone() {
            return new ModemSettings(Data) { IsInit = IsInit };
        }

        #endregion
    }
}
