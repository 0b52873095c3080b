/*
 * A request that could not be answered because the engine process is gone, was replaced or was
 * never started.
 */
using System;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ServeDisconnectedException : Exception
    {
        public ServeDisconnectedException(string message) : base(message) { }
    }
}
