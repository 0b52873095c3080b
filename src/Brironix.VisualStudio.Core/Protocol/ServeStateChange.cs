/*
 * One state transition of the engine process: the new state, a human-readable detail and whether
 * the sessions opened in the old process were lost with it.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    /// <summary>Argumento de <see cref="BrironixServeClient.StateChanged"/>.</summary>
    public sealed class ServeStateChange
    {
        public ServeState State { get; }
        public string? Detail { get; }
        /// <summary>Verdadeiro quando o processo que guardava as sessões morreu.</summary>
        public bool SessionsLost { get; }

        public ServeStateChange(ServeState state, string? detail, bool sessionsLost)
        {
            State = state;
            Detail = detail;
            SessionsLost = sessionsLost;
        }
    }
}
