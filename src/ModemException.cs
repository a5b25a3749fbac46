using System;

namespace MideNex
{
    public sealed class ModemException : Exception
    {
        public ModemException(string text)
            : base(text)
        {
        }
    }
}
