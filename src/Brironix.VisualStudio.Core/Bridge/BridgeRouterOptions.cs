/*
 * Holds the settings a bridge router reads: the language for messages to the user, a confirmation
 * mode, the ContextOptions used for building chat context, an outbox cap, and the prompt prefilled
 * when a selection is sent.
 */
using Brironix.VisualStudio.Core.Context;

namespace Brironix.VisualStudio.Core.Bridge
{
    /// <summary>
    /// Knobs the router reads when mapping a Studio message to something the IDE can
    /// actually run. Nothing here is hard-coded; the caller wires settings in.
    /// </summary>
    public sealed class BridgeRouterOptions
    {
        public string Lang { get; set; } = "pt";          // to-user messages ("pt" / "en")
        /// <summary>
        /// Has no initializer, so it stays at the enum's default value unless the caller sets it.
        /// </summary>
        public ConfirmationMode Mode { get; set; }
        public ContextOptions Context { get; set; } = new ContextOptions();
        public int MaxOutbox { get; set; } = 500;
        /// <summary>Prefilled into the composer for "Send selection".</summary>
        public string SelectionPrompt { get; set; } = "Explique este trecho.";
    }
}
