/*
 * The engine's answer to "health": its version and the capabilities it announces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class HealthResult
    {
        public string Version { get; private set; } = string.Empty;
        public IList<string> Capabilities { get; private set; } = new List<string>();

        /// <summary>O engine anunciou a capacidade <paramref name="capability"/>?</summary>
        public bool Has(string capability) => Capabilities.Contains(capability, StringComparer.Ordinal);

        public static HealthResult Parse(JObject result)
        {
            var caps = Json.Arr(result, "capabilities");
            return new HealthResult
            {
                Version = Json.StrOr(result, "version", string.Empty),
                // Só entradas de texto contam como capacidade.
                Capabilities = caps == null
                    ? new List<string>()
                    : caps.Where(t => t.Type == JTokenType.String).Select(t => (string)t!).ToList(),
            };
        }
    }
}
