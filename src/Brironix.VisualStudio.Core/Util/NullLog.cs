/*
 * A log that drops every line, so callers never test the log for null.
 */
namespace Brironix.VisualStudio.Core.Util
{
    public sealed class NullLog : IBrironixLog
    {
        public static readonly NullLog Instance = new NullLog();

        private NullLog() { }

        public void Info(string message) { }

        public void Warn(string message) { }
    }
}
