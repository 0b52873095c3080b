/*
 * What a launcher needs to start the engine: the resolved binary, its arguments, the working
 * directory and the extra environment variables.
 */
using System.Collections.Generic;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ServeLaunchSpec
    {
        public string FileName { get; set; } = string.Empty;
        public string Arguments { get; set; } = string.Empty;
        /// <summary>Null herda a pasta do processo da IDE.</summary>
        public string? WorkingDirectory { get; set; }
        /// <summary>Variáveis somadas ao ambiente herdado; null não soma nada.</summary>
        public IDictionary<string, string>? Environment { get; set; }
    }
}
