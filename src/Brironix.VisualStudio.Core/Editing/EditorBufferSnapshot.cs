/*
 * What the editor holds for one file: whether it is open, has unsaved changes, its text (null
 * when the editor is not a text one) and the encoding it saves with.
 */
using System.Text;

namespace Brironix.VisualStudio.Core.Editing
{
    public sealed class EditorBufferSnapshot
    {
        public bool IsOpen { get; set; }
        public bool IsDirty { get; set; }
        public string? Text { get; set; }
        public Encoding? Encoding { get; set; }

        /// <summary>O arquivo não está aberto em nenhum editor.</summary>
        public static EditorBufferSnapshot NotOpen() => new EditorBufferSnapshot();
    }
}
