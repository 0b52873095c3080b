/*
 * Raised when no engine binary can be found; the message tells the user where it was looked for.
 */
using System;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class BinaryUnavailableException : Exception
    {
        public BinaryUnavailableException(string message) : base(message) { }
    }
}
