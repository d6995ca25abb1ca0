using System;

namespace Talvitix.Keygen
{
    /// <summary>
    /// Exception explicite du module Keygen.
    /// </summary>
    public sealed class KeygenException : Exception
    {
        /// <summary>
        /// Message is the only payload; no inner exception is chained.
        /// </summary>
        public KeygenException(string message) : base(message)
        {
        }
    }
}
