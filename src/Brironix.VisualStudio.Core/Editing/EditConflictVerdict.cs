/*
 * The detector's answer for one file: the kind of conflict, a message for the user and the path.
 * Dirty, divergent and stale files block an approval; an unverifiable one is only shown.
 */
namespace Brironix.VisualStudio.Core.Editing
{
    public sealed class EditConflictVerdict
    {
        public EditConflictKind Kind { get; }
        public string Message { get; }
        public string? Path { get; }

        public EditConflictVerdict(EditConflictKind kind, string message, string? path)
        {
            Kind = kind;
            Message = message;
            Path = path;
        }

        /// <summary>Aprovar agora escreveria por cima de trabalho do editor ou de um disco mudado.</summary>
        public bool BlocksApproval =>
            Kind == EditConflictKind.DirtyBuffer || Kind == EditConflictKind.Divergent || Kind == EditConflictKind.StaleOnDisk;

        /// <summary>Só um arquivo sem conflito nenhum pode ser aprovado sem perguntar.</summary>
        public bool CanAutoApprove => Kind == EditConflictKind.None;
    }
}
