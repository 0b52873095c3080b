/*
 * The log sink the core writes to. The extension hands in its output pane; tests and the example
 * hand in their own, and NullLog stands in when nobody gives one.
 */
namespace Brironix.VisualStudio.Core.Util
{
    public interface IBrironixLog
    {
        void Info(string message);
        void Warn(string message);
    }
}
