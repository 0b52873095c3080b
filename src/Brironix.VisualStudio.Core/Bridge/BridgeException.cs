/*
 * A failure the router reports to the panel as an error with a code (no_session, empty_message...).
 */
using System;

namespace Brironix.VisualStudio.Core.Bridge
{
    public sealed class BridgeException : Exception
    {
        public string Code { get; }

        public BridgeException(string code, string message) : base(message)
        {
            Code = code;
        }
    }
}
