/*
 * A request whose reply did not arrive within its deadline.
 */
using System;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ServeTimeoutException : Exception
    {
        public string Method { get; }
        public TimeSpan Timeout { get; }

        public ServeTimeoutException(string method, TimeSpan timeout)
            : base(string.Format("o Brironix não respondeu a {0} em {1:0.#} s", method, timeout.TotalSeconds))
        {
            Method = method;
            Timeout = timeout;
        }
    }
}
