/*
 * Exercises EditConflictDetector.Evaluate, which weighs a write preview against the editor buffer
 * snapshot and the bytes on disk and returns a verdict kind plus the BlocksApproval and
 * CanAutoApprove flags. It also exercises BufferMatchesHash, which compares unsaved text with a
 * base hash. Expected hashes are produced with Hashing.Sha256Hex, so both sides of each comparison
 * come from the same routine. Every case passes the same path /f, and only the preview, the
 * snapshot and the disk bytes vary.
 */
using System.Text;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;
using Brironix.VisualStudio.Core.Util;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class EditConflictDetectorTests
    {
        /// <summary>
        /// The original text and base hash vary per test, while the proposed text is fixed.
        /// </summary>
        private static DiffPreview Preview(string text, string hash) => new DiffPreview { OriginalText = text, BaseSha256 = hash, NewText = "novo" };

        [Fact]
        public void DirtyBufferBlocksApproval()
        {
            // An open, dirty buffer is expected to decide the verdict even with no base hash and
            // no disk bytes, and it blocks approval rather than only warning.
            var v = EditConflictDetector.Evaluate(Preview("a", null), "/f", new EditorBufferSnapshot { IsOpen = true, IsDirty = true, Text = "a" }, null);
            Assert.Equal(EditConflictKind.DirtyBuffer, v.Kind);
            Assert.True(v.BlocksApproval);
        }

        [Fact]
        public void DiskThatNoLongerHashesToTheBaseIsStale()
        {
            var hash = Hashing.Sha256Hex(Encoding.UTF8.GetBytes("a"));
            // Disk bytes equal to the base allow approval without asking; changing the disk
            // content from a to b turns the verdict into StaleOnDisk.
            var ok = EditConflictDetector.Evaluate(Preview("a", hash), "/f", EditorBufferSnapshot.NotOpen(), Encoding.UTF8.GetBytes("a"));
            Assert.True(ok.CanAutoApprove);
            var stale = EditConflictDetector.Evaluate(Preview("a", hash), "/f", EditorBufferSnapshot.NotOpen(), Encoding.UTF8.GetBytes("b"));
            Assert.Equal(EditConflictKind.StaleOnDisk, stale.Kind);
        }

        [Fact]
        public void CreatingAFileThatNowExistsIsStale()
        {
            // A new-file preview with an empty base expects nothing on disk, so even one byte
            // found there counts as stale.
            var v = EditConflictDetector.Evaluate(new DiffPreview { BaseSha256 = "", IsNewFile = true }, "/f", EditorBufferSnapshot.NotOpen(), new byte[] { 1 });
            Assert.Equal(EditConflictKind.StaleOnDisk, v.Kind);
        }

        [Fact]
        public void BufferSavedWithBomStillMatchesItsHash()
        {
            // The expected hash is taken over the text saved with a UTF-8 byte order mark; the
            // buffer check must still match it for the same text and reject different text.
            var withBom = Hashing.Sha256Hex("texto", new UTF8Encoding(true), true);
            Assert.True(EditConflictDetector.BufferMatchesHash("texto", Encoding.UTF8, withBom));
            Assert.False(EditConflictDetector.BufferMatchesHash("outro", Encoding.UTF8, withBom));
        }

        [Fact]
        public void TruncatedPreviewIsOnlyUnverifiableOpenOrNot()
        {
            // A truncated preview holds only part of the original, so it cannot be compared with
            // either the buffer or the disk; the verdict is Unverifiable, which neither blocks
            // approval nor permits automatic approval.
            var preview = new DiffPreview { OriginalText = "a", Truncated = true };
            var v = EditConflictDetector.Evaluate(preview, "/f", new EditorBufferSnapshot { IsOpen = true, Text = "a" }, null);
            Assert.Equal(EditConflictKind.Unverifiable, v.Kind);
            Assert.False(v.BlocksApproval);
            Assert.False(v.CanAutoApprove);
            // Sem editor aberto, o disco também não pode ser conferido com uma base parcial.
            var closed = EditConflictDetector.Evaluate(preview, "/f", EditorBufferSnapshot.NotOpen(), Encoding.UTF8.GetBytes("a e mais"));
            Assert.Equal(EditConflictKind.Unverifiable, closed.Kind);
            Assert.False(closed.CanAutoApprove);
        }
    }
}
