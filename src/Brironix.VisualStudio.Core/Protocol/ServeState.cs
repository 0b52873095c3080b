/*
 * The life-cycle states of the engine process that BrironixServeClient reports through
 * StateChanged.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    /// <summary>Estado do processo do engine visto pelo cliente.</summary>
    public enum ServeState
    {
        Stopped,
        Starting,
        Running,
        Reconnecting,
        Failed,
    }
}
