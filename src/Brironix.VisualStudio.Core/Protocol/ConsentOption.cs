/*
 * One answer offered by a consent question.
 */
namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ConsentOption
    {
        public string Id { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }
}
