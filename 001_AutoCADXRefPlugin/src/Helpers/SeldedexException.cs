using System;

namespace ElviDor.Helpers
{
    /// <summary>
    /// Common exception class for Seldedex plugins
    /// </summary>
    public class SeldedexException : Exception
    {
        /// <summary>
        /// Takes a message only; no inner exception is kept.
        /// </summary>
        public SeldedexException(string msg) : base(msg) { }
    }
}
