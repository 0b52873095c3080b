/*
 * The kinds of conflict EditConflictDetector finds between a write preview, the editor buffer and
 * the file on disk.
 */
namespace Brironix.VisualStudio.Core.Editing
{
    public enum EditConflictKind
    {
        None,
        DirtyBuffer,
        Divergent,
        StaleOnDisk,
        Unverifiable,
    }
}
