/*
 * What the router may expect from the engine it talks to, worked out from the health answer:
 * the capabilities it cannot run without, and the optional ones it adapts to.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class CompatibilityReport
    {
        /// <summary>Sem estas o roteador não funciona: sessões e pedidos de controle.</summary>
        public static readonly string[] RequiredCapabilities = { "session", "control" };

        public HealthResult Health { get; }

        /// <summary>Capacidades obrigatórias que o engine não anunciou.</summary>
        public IList<string> Missing { get; }

        /// <summary>Engine novo o bastante para o roteador.</summary>
        public bool IsSupported => Missing.Count == 0;

        /// <summary>O engine entende a recusa com motivo <c>editor_conflict</c>.</summary>
        public bool ExplainsEditorConflict => Health.Has("editor_conflict");

        public CompatibilityReport(HealthResult health)
        {
            Health = health;
            Missing = RequiredCapabilities.Where(c => !health.Has(c)).ToList();
        }
    }
}
