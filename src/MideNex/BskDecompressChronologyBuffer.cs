/*
 * Unpacks a byte buffer compressed with an LZW-style scheme. Codes start at 9 bits and widen as a
 * 4096-slot dictionary fills, and each slot holds one byte plus a link to its prefix slot. Decode
 * takes codes from ReadCode, which pulls bits through ReadBits and Fgetc and keeps escape state
 * between calls. For each code, WriteString appends the code's bytes to the target list, and
 * Decode then adds one dictionary entry. When the dictionary is full, Shrink drops the entries
 * that no other entry extends and packs the rest into low slots. Callers construct with the packed
 * bytes, call Decode, then read Target.
 */
using System;
using System.Collections.Generic;

namespace MideNex
{
    /// <summary>
    /// Класс декомпрессии хронологии
    /// </summary>
    class BskDecompressChronologyBuffer
    {
        /// <summary>
        /// Метка неиспользуемой записи словаря
        /// </summary>
        private readonly int Unused = 0;
        /// <summary>
        /// Первичный код
        /// </summary>
        private static readonly Int32 FstCode = 257;
        /// <summary>
        /// Размерность словаря
        /// </summary>
        private readonly int DicSize = 1 << 12;
        /// <summary>
        /// База
        /// </summary>
        private readonly int Base = 1 << 8;
        /// <summary>
        /// Признак отсутствия связи
        /// </summary>
        private readonly int Nil = 1 << 8;         
        /// <summary>
        /// Конечный код
        /// </summary>
        private readonly int Eof = int.MaxValue;

        /// <summary>
        /// Класс для записи в словарь декомпрессии 
        /// </summary>
        private class DicItem
        {
            public int Name = 0;
            /// <summary>
            /// Normally Nil. WriteString uses it as a temporary forward link, and Shrink uses it as
            /// the head of a child list.
            /// </summary>
            public int Son = 0;
            /// <summary>
            /// Prefix entry, or Nil for the initial slots. During Shrink it temporarily holds the
            /// next sibling.
            /// </summary>
            public int Dad = 0;
        }

        /// <summary>
        /// Pending input bits; _bits counts how many low bits of _bitbuf are not yet consumed.
        /// </summary>
        private Int64 _bitbuf = 0;
        private Int64 _bits = 0;
        private int _codeLen = 9;
        /// <summary>
        /// Starts one below FstCode because the first code adds no entry but still advances this
        /// counter, so the first real entry lands in slot 257.
        /// </summary>
        private int _available = FstCode - 1;
        private int _code;
        /// <summary>
        /// _mapped, _tagged and _pureChar carry ReadCode's decoding state from one call to the
        /// next.
        /// </summary>
        private int _mapped;
        private int _tagged;
        private int _pureChar;
        private BskDecompressChronologyBuffer.DicItem[] _dic;
        private List<byte> _source;
        private int _sourcePos = 0;
        private List<byte> _target;

        /// <summary>
        /// Контейнер распакованных данных
        /// </summary>
        public List<byte> Target()
        {
            return _target;
        }
        /// <summary>
        /// Декомпрессия хронологии
        /// </summary>
        /// <param name="buffer"> Буффер хронологии</param>
        public BskDecompressChronologyBuffer(List<byte> buffer)
        {
            _source = buffer;
            _dic = new DicItem[DicSize];
            _target = new List<byte>();

            for (int i = 0; i < DicSize; i++)
                _dic[i] = new DicItem();

            // Slots 0 through 256 are single-byte roots with no parent and no pending child link.
            for (int i = 0; i < FstCode; i++)
            {
                _dic[i].Name = i;
                _dic[i].Son = Nil;
                _dic[i].Dad = Nil;
            }
        }
        /// <summary>
        /// Выполнение распаковки
        /// </summary>
        public bool Decode()
        {
            // Any exception raised while decoding is turned into a false result.
            try
            {
                if (_source == null)
                    return false;

                int lChar = Nil;
                int code;
                while (true)
                {
                    _code = ReadCode();
                    // When input runs out, ReadCode yields Eof and Decode returns true. A code
                    // equal to Nil (256), or one beyond the next free slot, stops decoding with
                    // false.
                    if (_code == Eof || _code == Nil || _code > _available)
                        break;

                    // A code equal to _available refers to the entry this very step creates. Its
                    // bytes are therefore the previous string followed by that string's first
                    // byte.
                    if ((_code < _available) || (lChar == Nil))
                    {
                        code = WriteString(_code);
                    }
                    else
                    {
                        code = WriteString(lChar);
                        Fputc((byte)code);
                    }

                    if (lChar != Nil)
                    {
                        // The new entry extends the previous code's string by the first byte of
                        // the current one.
                        _dic[_available].Name = code;
                        _dic[_available].Son = Nil;
                        _dic[_available].Dad = lChar;
                    }

                    ++_available;
                    // The width grows when the next slot needs one more bit; for example,
                    // _available reaching 512 switches from 9 to 10 bits.
                    if (_available == (1 << _codeLen))
                        ++_codeLen;
                    lChar = _code;

                    if (_available == DicSize) 
                    { 
                        Shrink();
                        // After Shrink the width drops to the smallest one covering the new slot
                        // count. For example, width 13 with _available 3000 drops to 12, since
                        // 3000 > 2048. Decrementing _available and clearing lChar lets the next
                        // code bring it back without adding an entry.
                        while (_available <= (1 << (_codeLen - 1)))
                            _codeLen--;
                        _available--;
                        lChar = Nil;
                    }
                }

                return _code == Eof;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Получение кода из словоря декомпрессии
        /// </summary>
        /// <returns> Получение неупакованного кода </returns>
        private int ReadCode()
        {
            int code;

            if (_tagged == 0)
            {
                code = ReadBits(_codeLen);

                if (code == Eof)
                    return Eof;

                // Codes up to _available are returned as they are. Larger values are escapes:
                // their excess over _available+1 is returned, and a raw 8-bit byte follows on the
                // next call. With width 9 and _available 300, code 200 is returned, and since
                // 200+301 < 512, _mapped is set.
                if (_mapped == 0)
                {
                    if (code <= _available)
                    {
                        if (code + _available + 1 < (1 << _codeLen))
                            _mapped = 1;
                        return code;
                    }
                    code -= _available + 1;
                    _tagged = 1;
                    _pureChar = 1;
                    return code;
                }
                else
                    _mapped = 0;

                // In the mapped state, values are read relative to Base. Continuing the example,
                // code 10 becomes 266, and since 10+301-256 < 512, _mapped is set again.
                if (code <= _available - Base)
                {
                    if (code + _available + 1 - Base < (1 << _codeLen))
                        _mapped = 1;
                    return code + Base;
                }
                else
                {
                    code -= _available + 1 - Base;
                    _tagged = 1;
                    _pureChar = 1;
                    return code + Base;
                }
            }

            if (_pureChar > 0)
            {
                code = ReadBits(8);
                _pureChar = 0;
                return code;
            }

            // While tagged, a 0 bit announces a raw byte and a 1 bit announces a full-width code,
            // which also leaves the tagged state.
            int ok = ReadBits(1);
            if (ok == Eof)
                return Eof;

            if (ok == 0)
            {
                code = ReadBits(8);
                return code;
            }
            else
                _tagged = 0;


            code = ReadBits(_codeLen);
            if (code == Eof)
                return Eof;

            if (code > _available - Base)
            {
                code -= _available - Base + 1;
                _tagged = 1;
                _pureChar = 1;
            }
            else
            {
                if (code + _available + 1 - Base < (1 << _codeLen))
                    _mapped = 1;
            }
            return code + Base;
        }
        /// <summary>
        /// Извлечение следующего байта из буфера
        /// </summary>
        private int Fgetc()
        {
            if (_sourcePos < _source.Count)
                return _source[_sourcePos++] & 0xff;

            return Eof;
        }
        /// <summary>
        /// Запись значения в сохраняемый буфер
        /// </summary>
        private void Fputc(byte field)
        {
            _target.Add(field);
        }
        /// <summary>
        /// Выделение длины байта
        /// </summary>
        private int ReadBits(int len)
        {
            // Whole bytes are shifted in, most significant first, until enough bits are pending.
            // For example, reading 9 bits from an empty reservoir pulls two bytes, leaves 7
            // pending and returns the top 9 of those 16 bits. Pending bits are kept if input runs
            // out.
            while (_bits < len)
            {
                int c = Fgetc();
                if (c == Eof)
                {
                    return Eof;
                }
                _bitbuf = (_bitbuf << 8) | (uint)c;
                _bits += 8;
            }
            _bits -= len;
            return (int)(_bitbuf >> (int)_bits) & ((1 << len) - 1);
        }
        /// <summary>
        /// Обработка запрошенной строки
        /// </summary>
        private int WriteString(int codeValue)
        {
            int code = codeValue;
            int previous;
            // First climb from the code to its root, setting each parent's Son to the child just
            // left, which turns the prefix chain into a forward list.
            while (_dic[code].Dad != Nil)
            {
                previous = code;
                code = _dic[code].Dad;
                _dic[code].Son = previous;
            }

            int fString = _dic[code].Name;

            // Then walk that list, writing each Name and resetting Son to Nil so that later calls
            // and Shrink see clean links. The returned root Name is the string's first byte.
            while (true)
            {
                int tmp = _dic[code].Son;
                _dic[code].Son = Nil;
                Fputc((byte)_dic[code].Name);
                code = tmp;
                if (code == Nil)
                    break;
            }

            return fString;
        }
        /// <summary>
        /// Преобразование массива в неупакованную последовательность
        /// </summary>
        private void Shrink()
        {
            int current;
            int previous;
            int next;

            // Walking down from the top, an entry that no other entry has as its parent is a leaf.
            // It is marked Unused, and _available falls to the lowest such slot. Kept entries are
            // pushed onto their parent's child list, with Dad reused as the next-sibling link.
            for (current = _available - 1; current >= FstCode; current--)
            {
                int parent = _dic[current].Dad;
                if (_dic[parent].Son == Nil)
                    _dic[parent].Son = Unused;

                if (_dic[current].Son == Nil)
                {
                    _dic[current].Son = Unused;
                    if (current < _available)
                        _available = current;
                    continue;
                }

                if (_dic[current].Son == Unused)
                    _dic[current].Son = Nil;
                if (_dic[parent].Son == Unused)
                    _dic[parent].Son = Nil;
                _dic[current].Dad = _dic[parent].Son;
                _dic[parent].Son = current;
            }
            
            // Roots whose children were all dropped are set back to Nil.
            for (current = 0; current < FstCode; current++)
            {
                if (_dic[current].Son == Unused)
                    _dic[current].Son = Nil;
            }

            // Kept entries above _available are moved down into the free slot, and the link that
            // pointed to them is redirected. _available then advances to the next slot still
            // marked Unused.
            for (current = 0; current < _available; current++)
            {
                if ((next = _dic[current].Son) != Nil && (next > _available))
                {
                    _dic[_available].Dad = _dic[next].Dad;
                    _dic[_available].Son = _dic[next].Son;
                    _dic[_available].Name = _dic[next].Name;
                    _dic[current].Son = _available;
                    _dic[next].Son = Unused;
                    do
                    {
                        _available++;
                    } while (_dic[_available].Son != Unused);
                }

                if ((next = _dic[current].Dad) != Nil && (next > _available))
                {
                    _dic[_available].Dad = _dic[next].Dad;
                    _dic[_available].Son = _dic[next].Son;
                    _dic[_available].Name = _dic[next].Name;
                    _dic[current].Dad = _available;
                    _dic[next].Son = Unused;
                    do
                    {
                        _available++;
                    } while (_dic[_available].Son != Unused);
                }
            }

            // Each child list is walked, and its members get Dad set back to their parent,
            // restoring the prefix-tree form that Decode and WriteString expect.
            for (current = 0; current < _available; current++)
            {
                next = _dic[current].Son;
                _dic[current].Son = Nil;
                while (next != Nil)
                {
                    previous = _dic[next].Dad;
                    _dic[next].Dad = current;
                    next = previous;
                }
            }
        }
    }
}
