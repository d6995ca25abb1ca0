using System;

namespace Talvitix.Keygen
{
    /// <summary>
    /// Fehler des Keygen mit einer Meldung für den Benutzer.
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
