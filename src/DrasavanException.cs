using System;

namespace MideNex
{
    public sealed class DrasavanException : Exception
    {
        public DrasavanException(string text)
            : base(text)
        {
        }
    }
}
