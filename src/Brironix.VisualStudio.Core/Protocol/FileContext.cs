/*
 * A file's content sent as context, possibly clipped in the middle.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class FileContext
    {
        public string Path { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public bool Truncated { get; set; }
    }
}
