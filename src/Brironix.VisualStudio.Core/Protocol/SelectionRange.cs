/*
 * The first and last line (1-based) of a selection sent as context.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class SelectionRange
    {
        public int StartLine { get; set; }
        public int EndLine { get; set; }
    }
}
