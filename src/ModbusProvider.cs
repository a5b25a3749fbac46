using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;

namespace MideNex {
    public struct SendDataPackage {

        public readonly int PackageSize;
        public readonly byte[] Bytes;

        public SendDataPackage(int size) {
            PackageSize = size;
            Bytes = new byte[size];
        }
        public byte this[int index] {
            get {
                return Bytes[index];
            }
            set {
                Bytes[index] = value;
            }
        }
        public string ToString() {
            string result = "";
            for (int i = 0; i < this.Bytes.Length; i++) {
                result += (i > 0 ? " " : "") + string.Format("{0:X2}", this.Bytes[i]);
            }
            return result;
        }

    }

    public struct Package2BPart1 {
        public string DeviceId;
        public string DeviceVersion;
        public string ProgramVersion;

        public bool Interpret(byte[] message) {
            try {
                List<Byte> byteList = new List<byte>();
                int iCounter = 8; //группа полей после счетчика - после 6(Id)  и 7(AFh или C0h) байтов

                if (message[iCounter++] != 0) {
                    return false;
                } //номер параметра - для прибора это  00
                int length = message[iCounter++];
                for (int i = 0; i < length; i++) {
                    byteList.Add(message[iCounter++]);

                }
                DeviceId = System.Text.Encoding.ASCII.GetString(byteList.ToArray());

                if (message[iCounter++] != 1) {
                    return false;
                } //номер параметра - для прибора это  01
                byteList.Clear();
                length = message[iCounter++]; //длина поля
                for (int i = 0; i < length; i++) {
                    byteList.Add(message[iCounter++]);
                }
                DeviceVersion = System.Text.Encoding.ASCII.GetString(byteList.ToArray()); //версия

                if (message[iCounter++] != 2) {
                    return false;
                }
                //номер параметра  - для прибора это  02
                byteList.Clear();
                length = message[iCounter++]; //длина поля
                for (int i = 0; i < length; i++) {
                    byteList.Add(message[iCounter++]);
                }
                ProgramVersion = System.Text.Encoding.ASCII.GetString(byteList.ToArray());
                return true;
            } catch (Exception ex) {
                return false;
            }
        }

    }

    public struct Package2BPart2 {
        public int SettingsStartPos;
        public int SettingsEndPos;
        public int DimSettingsPos;
        public int Command04StartPos;
        public int Command04EndPos;
        public int DimCommand04Pos;
        public int WellId;
        public int BushId;
        public int DepartmentId;
        public int ControllerId;

        public bool Interpret(byte[] message) {
            try {
                SettingsStartPos = (message[10] << 8) + message[11];
                SettingsEndPos = (message[14] << 8) + message[15];
                DimSettingsPos = (message[18] << 8) + message[19];
                Command04StartPos = (message[22] << 8) + message[23];
                Command04EndPos = (message[26] << 8) + message[27];
                DimCommand04Pos = (message[30] << 8) + message[31];
                WellId = (message[34] << 8) + message[35];
                BushId = (message[38] << 8) + message[39];
                DepartmentId = (message[42] << 8) + message[43];
                ControllerId = (message[54] << 8) + message[55];
                return true;
            } catch (Exception ex) {
                return false;
            }
        }

    }

    public struct Package2BPart3 {
        public int NumberOfFiles;
        public int FileLength;

        public bool Interpret(byte[] message) {
            try {

                NumberOfFiles = (message[10] << 8) + message[11];
                FileLength = (message[14] << 8) + message[15];
                return true;
            } catch {
                return false;
            }
        }

    }

    public abstract class ModbusProvider {
        /// <summary>Стандатное количество попыток </summary>
        protected const int DefaultNumberIteration = 3;
        public static readonly object LockThis = new object();

        protected List<byte> _buffer;
        protected byte[] _crc;

        public bool isTCPAnswer = false;

        public ModbusProvider() {
            this._buffer = new List<byte>();
            this._crc = new byte[2];
        }
        //Функция определения открыт ли порт
        public virtual bool IsOpen { get { return false; } }
        //статичный массив байтов из 6 полей
        protected SendDataPackage GetBodyFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity) {
            return new SendDataPackage(6) {
                [0] = address,
                [1] = function,
                [2] = hiStartAdr,
                [3] = lowStartAdr,
                [4] = hiQuantity,
                [5] = lowQuantity
            };
        }
        //функция, делающая SendDataPackage - массив байт, принимая параметры в виде массива
        protected SendDataPackage GetBodyFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, ICollection<byte> values) {
            var result = new SendDataPackage(7 + (byte)(values.Count));
            result[0] = address;
            result[1] = function;
            result[2] = hiStartAdr;
            result[3] = lowStartAdr;
            result[4] = hiQuantity;
            result[5] = lowQuantity;
            result[6] = (byte)values.Count;
            int i = 7;
            foreach (byte value in values) {
                result[i++] = value;
            }
            return result;
        }

        protected SendDataPackage GetBodyFunction(byte address, byte function, byte byteCount, byte refType, byte hiFileId, byte lowFileId, byte hiRecordNum, byte lowRecordNum, byte hiRecordLen, byte lowRecordLen) {
            return new SendDataPackage(10) {
                [0] = address,
                [1] = function,
                [2] = byteCount,
                [3] = refType,
                [4] = hiFileId,
                [5] = lowFileId,
                [6] = hiRecordNum,
                [7] = lowRecordNum,
                [8] = hiRecordLen,
                [9] = lowRecordLen,
            };
        }

        protected SendDataPackage GetBodyFunction(byte address, byte function, byte byteCount,
        byte refType1, byte hiFileId1, byte lowFileId1, byte hiRecordNum1, byte lowRecordNum1, byte hiRecordLen1, byte lowRecordLen1,
        byte refType2, byte hiFileId2, byte lowFileId2, byte hiRecordNum2, byte lowRecordNum2, byte hiRecordLen2, byte lowRecordLen2
         ) {
            return new SendDataPackage(17) {
                [0] = address,
                [1] = function,
                [2] = byteCount,
                [3] = refType1,
                [4] = hiFileId1,
                [5] = lowFileId1,
                [6] = hiRecordNum1,
                [7] = lowRecordNum1,
                [8] = hiRecordLen1,
                [9] = lowRecordLen1,
                [10] = refType2,
                [11] = hiFileId2,
                [12] = lowFileId2,
                [13] = hiRecordNum2,
                [14] = lowRecordNum2,
                [15] = hiRecordLen2,
                [16] = lowRecordLen2
            };
        }

        protected SendDataPackage GetBodyFunction1019(int address, byte type, int cmdData, List<byte> values) {
            int valuesLength = values.Count;
            var result = new SendDataPackage(11 + valuesLength);

            result[0] = 0xFC;
            result[1] = 0x05;
            result[2] = (byte)((address >> 8) & 0xFF);
            result[3] = (byte)((address) & 0xFF);
            result[4] = (byte)((valuesLength >> 8) & 0xFF);
            result[5] = (byte)((valuesLength) & 0xFF);
            result[6] = type;
            result[7] = (byte)((cmdData >> 24) & 0xFF);
            result[8] = (byte)((cmdData >> 16) & 0xFF);
            result[9] = (byte)((cmdData >> 8) & 0xFF);
            result[10] = (byte)((cmdData) & 0xFF);
            int i = 11;
            foreach (var value in values) {
                result[i++] = value;
            }

            return result;
        }

        protected SendDataPackage GetBodyFunction1013(int address, byte stationId, byte hronotype) {
            return new SendDataPackage(6) {
                [0] = (byte)0xFC,
                [1] = 0x05,
                [2] = (byte)((address >> 8) & 0xFF),
                [3] = (byte)((address) & 0xFF),
                [4] = stationId,
                [5] = hronotype
            };
        }

        protected SendDataPackage GetBodyFunction202X(int address, int blockId, byte bits) {
            return new SendDataPackage(7) {
                [0] = 0xFC,
                [1] = 0x05,
                [2] = (byte)((address >> 8) & 0xFF),
                [3] = (byte)((address) & 0xFF),
                [4] = (byte)((blockId >> 8) & 0xFF),
                [5] = (byte)((blockId) & 0xFF),
                [6] = bits
            };
        }
        /// <summary>
        /// Подключение к устройству
        /// </summary>
        /// <param name="str">Название COM порта</param>
        /// <param name="i">Скорость работы COM порта</param>
        public abstract void Connect(string str, int i);
        /// <summary>
        /// Отключение от устройства
        /// </summary>
        public abstract void Disconnect();
        /// <summary>
        /// Проверка подключение к GSM модему
        /// </summary>
        /// <param name="responseMessage">сообщение</param>
        /// <returns>статус</returns>
        public abstract bool GSMCheckAT(ref string responseMessage);
        /// <summary>
        /// Запись данных в порт
        /// </summary>
        /// <param name="bytes">байты</param>
        protected abstract void Write(byte[] bytes, int size);

        #region GetFunctions
        /// <summary>
        /// Получает ответ от устройства на запрос функции Modbus
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="function">тип функции</param>
        /// <param name="hiStartAdr">начальный адрес регистра для считывания (старший)</param>
        /// <param name="lowStartAdr">начальный адрес регистра для считывания (младший)</param>
        /// <param name="hiQuantity">количество регистров для считывания (старший)</param>
        /// <param name="lowQuantity">количество регистров для считывания (младший)</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity);

        public abstract List<byte> GetFunctionNoRepeat(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity);

        public abstract List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, int responseSize);
        /// <summary>
        /// Получение ответа
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="function">тип функции</param>
        /// <param name="hiStartAdr">начальный адрес регистра для чтения старший</param>
        /// <param name="lowStartAdr">начальный адрес регистра для чтения младший</param>
        /// <param name="hiQuantity">количество регистров для чтения старший</param>
        /// <param name="lowQuantity">количество регистров для чтения младший</param>
        /// <param name="values">значения которые записываются в регистры</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, byte[] values);
        /// <summary>
        /// Получает ответ от устройства на запрос функции Modbus
        /// </summary>
        public abstract List<byte> GetFunction14(byte address, byte function, byte byteCount, byte refType, byte hiFileId, byte lowFileId, byte hiRecordNum, byte lowRecordNum, byte hiRecordLen, byte lowRecordLen);

        public abstract List<byte> GetFunction14(byte address, byte function, byte byteCount, byte refType1, byte hiFileId1, byte lowFileId1, byte hiRecordNum1, byte lowRecordNum1, byte hiRecordLen1, byte lowRecordLen1, byte refType2, byte hiFileId2, byte lowFileId2, byte hiRecordNum2, byte lowRecordNum2, byte hiRecordLen2, byte lowRecordLen2);
        /// <summary>
        /// Получает ответ от устройства на запрос системной функции 1013 протокола А1700
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="stationId">код станции 00-сеанс одной станции 0FF-главная 080-текущая</param>
        /// <param name="hronotype">код реагирования на событие в ходе сеанса обмена</param>
        /// <returns>ответ от устройства</returns>
        public abstract List<byte> GetFunctionPackage1013(int address, byte stationId, byte hronotype);
        /// <summary>
        /// Получение ответа
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="function">тип функции</param>
        /// <param name="valueAdr">адрес регистра для записи</param>
        /// <param name="value">значение которое записывается в регистр</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunctionPackage(byte address, byte function, int valueAdr, int value);
        /// <summary>
        /// Получает ответ от устройства на функцию обмена с удаленным устройством
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="type">тип запроса</param>
        /// <param name="cmdData">данные для отправки</param>
        /// <param name="values">массив байт</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunctionPackage1019(int address, byte type, int cmdData, List<byte> values);
        /// <summary>
        /// Получает ответ от устройства на запрос чтения параметров (часть 1) Modbus
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunction2BPart1Package(byte address);
        /// <summary>
        /// Получает ответ от устройства на запрос чтения параметров (часть 2) Modbus 
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunction2BPart2Package(byte address);
        /// <summary>
        /// Получает ответ от устройства на запрос чтения параметров (часть 3) Modbu
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <returns>ответ от устройства или null</returns>
        public abstract List<byte> GetFunction2BPart3Package(byte address);
        /// <summary>
        /// Получает ответ от устройства на запрос функции
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="blockId">идентификатор блока или структуры</param>
        /// <param name="bits">тип блока</param>
        /// <param name="subBlockSize">размер блока подчтитывается при бекапах</param>
        public abstract List<byte> GetFunction202XPackage(int address, int blockId, byte bits, int subBlockSize);

        #endregion

        #region SendFunctions
        /// <summary>
        /// Отправка запроса функции Modbus
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="function">тип функции</param>
        /// <param name="hiStartAdr">начальный адрес регистра для чтения старший</param>
        /// <param name="lowStartAdr">начальный адрес регистра для чтения младший</param>
        /// <param name="hiQuantity">количество регистров для чтения старший</param>
        /// <param name="lowQuantity">количество регистров для чтения младший</param>
        protected abstract void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity);
        /// <summary>
        /// Отправка запроса функции Modbus
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="function">тип функции</param>
        /// <param name="hiStartAdr">начальный адрес регистра для записи старший</param>
        /// <param name="lowStartAdr">начальный адрес регистра для записи младший</param>
        /// <param name="hiQuantity">количество регистров для записи старший</param>
        /// <param name="lowQuantity">количество регистров для записи младший</param>
        /// <param name="values">значения которые записываются в регистры</param>
        protected abstract void SendFunction(byte address, byte function, byte hiStartAdr, byte lowStartAdr, byte hiQuantity, byte lowQuantity, ICollection<byte> values);
        /// <summary>
        /// Отправка запроса на чтение данных с удаленного устройства
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="type">тип запроса</param>
        /// <param name="cmdData">командные данные</param>
        /// <param name="values">массив байт</param>
        protected abstract void SendFunction1019(int address, byte type, int cmdData, List<byte> values);
        /// <summary>
        /// Отправка запроса на изменение часового пояса
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="stationId">код станции 00-сеанс одной станции 0FF-главная 080-текущая</param>
        /// <param name="hronotype">код реагирования на событие в ходе сеанса обмена</param>
        protected abstract void SendFunction1013(int address, byte stationId, byte hronotype);
        /// <summary>
        /// Запрос чтения параметров (часть 1)
        /// </summary>
        /// <param name="address">адрес устройства</param>
        protected abstract void SendFunction2BPart1(byte address);
        /// <summary>
        /// Запрос чтения параметров (часть 2)
        /// </summary>
        /// <param name="address">адрес устройства</param>
        protected abstract void SendFunction2BPart2(byte address);
        /// <summary>
        /// Запрос чтения параметров (часть 3)
        /// </summary>
        /// <param name="address">адрес устройства</param>
        protected abstract void SendFunction2BPart3(byte address);
        /// <summary>
        /// Отправка запроса функции 14 Modbus
        /// </summary>
        protected abstract void SendFunction14(byte address, byte function, byte byteCount, byte refType, byte hiFileId, byte lowFileId, byte hiRecordNum, byte lowRecordNum, byte hiRecordLen, byte lowRecordLen);

        protected abstract void SendFunction14(byte address, byte function, byte byteCount, byte refType1, byte hiFileId1, byte lowFileId1, byte hiRecordNum1, byte lowRecordNum1, byte hiRecordLen1, byte lowRecordLen1, byte refType2, byte hiFileId2, byte lowFileId2, byte hiRecordNum2, byte lowRecordNum2, byte hiRecordLen2, byte lowRecordLen2);
        /// <summary>
        /// Отправка запроса на отправку информации о блоках
        /// </summary>
        /// <param name="address">адрес устройства</param>
        /// <param name="blockId">идентификатор блока или структуры</param>
        /// <param name="bits">тип блока</param>
        protected abstract void SendFunction202X(int address, int blockId, byte bits);

        #endregion

        #region GetResponse

        /// <summary>
        /// Получает данные 
        /// </summary>
        /// <param name="responseSize">ожидаемый размер ответа если 0 - размер неизвестен</param>
        /// <returns>успешность</returns>
        protected abstract bool GetResponse(int responseSize);

        #endregion
        protected abstract bool GSMGetResponseAfterWait();
    }


}
