/*
 * Decides whether a pending file write may go ahead by comparing what the diff preview recorded as
 * its base (a SHA-256 hash, or the original text when no hash was sent) with the file bytes on
 * disk and the open editor buffer. Evaluate runs its checks in a fixed order: unsaved editor work,
 * then a missing preview, then disk state against the hash, then the buffer itself. The first
 * check that fails returns its verdict, and passing them all returns kind None. Buffers are
 * checked against the hash through BufferMatchesHash, which tries several encodings, while
 * hash-less previews fall back to ordinal text equality through TextMatches and Decode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brironix.VisualStudio.Core.Protocol;
using Brironix.VisualStudio.Core.Util;

namespace Brironix.VisualStudio.Core.Editing
{
    /// <summary>
    /// Per-file pre-apply conflict check. Pure core — no Visual Studio references — so it is
    /// unit-testable. Meant to run just before an edit is applied, because the preview the user
    /// reviewed may have gone stale in the meantime.
    ///
    /// Detects:
    ///  - Dirty buffer: never write over unsaved editor work.
    ///  - Divergent buffer (clean): the open file no longer matches the version the diff was
    ///    computed from — silently discards editor-only work.
    ///  - Stale on disk: file changed (or appeared/disappeared) since the preview.
    ///  - Unverifiable: shown for review instead of a false "clean" verdict (missing diff,
    ///    non-text editors, truncated file reads).
    /// </summary>
    public static class EditConflictDetector
    {
        /// <summary>
        /// A U+FEFF character left at the start of decoded text is stripped before every
        /// comparison, so a file saved with a byte order mark does not look different from the same
        /// text without one.
        /// </summary>
        private const char Bom = '\uFEFF';

        /// <summary>
        /// A null buffer is treated as "file not open in the editor", and a null diskBytes as "file
        /// does not exist on disk". BaseSha256 has three states: null means a hash-less preview
        /// that is checked by text, an empty string means a file creation, and any other value is
        /// the hex hash of the original file.
        /// </summary>
        public static EditConflictVerdict Evaluate(
            DiffPreview? preview, string targetPath, EditorBufferSnapshot? buffer, byte[]? diskBytes)
        {
            buffer = buffer ?? EditorBufferSnapshot.NotOpen();
            // The fallback name is used only inside the user messages; targetPath itself is passed
            // through unchanged into every verdict.
            var name = string.IsNullOrEmpty(targetPath) ? "o arquivo" : Path.GetFileName(targetPath);

            // This check comes before the preview null check, so unsaved work blocks approval even
            // when there is no diff to compare against.
            if (buffer.IsOpen && buffer.IsDirty)
            {
                return new EditConflictVerdict(
                    EditConflictKind.DirtyBuffer,
                    name + " tem alterações não salvas no editor. Salve ou descarte antes de aprovar.",
                    targetPath);
            }

            if (preview == null)
            {
                return new EditConflictVerdict(
                    EditConflictKind.Unverifiable,
                    "O Brironix não mandou o diff desta escrita; não dá para conferir o arquivo antes de aprovar.",
                    targetPath);
            }

            var baseHash = preview.BaseSha256;
            bool isCreate = preview.IsNewFile || (baseHash != null && baseHash.Length == 0);

            // Diff created the file but the file already exists on disk now.
            if (baseHash != null && isCreate && diskBytes != null)
            {
                return new EditConflictVerdict(
                    EditConflictKind.StaleOnDisk,
                    name + " passou a existir depois que o Brironix calculou a mudança.",
                    targetPath);
            }

            // For an existing file with a hash, the disk must hash to the base value, with the hex
            // compared case-insensitively. For example, a preview based on the saved file,
            // followed by another save from outside, gives StaleOnDisk here before the buffer is
            // looked at. A file that is now missing is also stale.
            if (baseHash != null && !isCreate)
            {
                if (diskBytes != null)
                {
                    var diskHash = Hashing.Sha256Hex(diskBytes);
                    if (!string.Equals(diskHash, baseHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return new EditConflictVerdict(
                            EditConflictKind.StaleOnDisk,
                            name + " mudou no disco depois que o Brironix calculou a mudança.",
                            targetPath);
                    }
                }
                else
                {
                    return new EditConflictVerdict(
                        EditConflictKind.StaleOnDisk,
                        name + " não está mais no disco.",
                        targetPath);
                }
            }

            // Once the disk checks have passed, a file that is not open needs only the hash-less
            // text check. If diskBytes is null on this path, an untruncated preview gives None.
            if (!buffer.IsOpen)
            {
                // Disk is the same object the diff saw — nothing more to verify without an editor.
                if (baseHash != null) return None(targetPath);
                // Hash-less diff: a truncated preview carries only part of the original text, so
                // it cannot be compared against the file on disk and is shown for review.
                if (preview.Truncated) return TruncatedBase(name, targetPath);
                // The disk bytes are decoded with the snapshot's encoding, which Decode replaces
                // with BOM-less UTF-8 when it is null, and then compared ordinally with the
                // preview's original text.
                if (diskBytes != null && !TextMatches(Decode(diskBytes, buffer.Encoding), preview.OriginalText))
                {
                    return new EditConflictVerdict(
                        EditConflictKind.StaleOnDisk,
                        name + " mudou no disco depois que o Brironix calculou a mudança.",
                        targetPath);
                }
                return None(targetPath);
            }

            // The buffer is open but has no text, which marks an editor that cannot be read as
            // text, so nothing can be compared.
            if (buffer.Text == null)
            {
                return new EditConflictVerdict(
                    EditConflictKind.Unverifiable,
                    name + " está aberto num editor que não é de texto; confira antes de aprovar.",
                    targetPath);
            }

            var bufferText = buffer.Text!;
            // For a creation, the buffer must be empty apart from a leading BOM. For example, a
            // buffer holding only U+FEFF passes, while a buffer holding "x" means the editor has
            // content the diff did not expect, so the result is Divergent.
            if (isCreate)
            {
                if (bufferText.TrimStart(Bom).Length != 0)
                {
                    return Divergent(name, targetPath);
                }
                return None(targetPath);
            }

            if (baseHash != null)
            {
                // The open buffer must hash to the diff's base hash; otherwise approving writes a
                // blind replacement over edits the editor holds that are missing from the saved file.
                if (!BufferMatchesHash(bufferText, buffer.Encoding, baseHash))
                {
                    return Divergent(name, targetPath);
                }
                return None(targetPath);
            }

            // Hash-less diff: text equality only, and never "none" for a preview that carries a
            // truncated file read.
            if (preview.Truncated) return TruncatedBase(name, targetPath);
            // This is reached only for a hash-less, untruncated preview. Comparing the whole
            // buffer with OriginalText catches any editor-only change, down to a single character.
            if (!TextMatches(bufferText, preview.OriginalText))
            {
                return Divergent(name, targetPath);
            }
            return None(targetPath);
        }

        // ── Verdict helpers ──────────────────────────────────────────────────────────

        private static EditConflictVerdict None(string? path) =>
            new EditConflictVerdict(EditConflictKind.None, "Sem conflito com o editor.", path);

        private static EditConflictVerdict Divergent(string name, string? path) =>
            new EditConflictVerdict(
                EditConflictKind.Divergent,
                "O texto de " + name + " no editor não é o que o Brironix usou como base. Recarregue do disco ou peça para refazer a edição.",
                path);

        private static EditConflictVerdict TruncatedBase(string name, string? path) =>
            new EditConflictVerdict(
                EditConflictKind.Unverifiable,
                name + " é grande demais para o Brironix (versão sem hash) mandar a base inteira; " +
                    "confira antes de aprovar.",
                path);

        // ── Pure text helpers ────────────────────────────────────────────────────────

        /// <summary>
        /// Compares buffer vs preview ignoring a leading BOM. ORDINAL only, so that e.g.
        /// "### AF21-" and "### AF21." never count as equal.
        /// </summary>
        public static bool TextMatches(string? bufferText, string? baseText) =>
            string.Equals(
                (bufferText ?? string.Empty).TrimStart(Bom),
                (baseText ?? string.Empty).TrimStart(Bom),
                StringComparison.Ordinal);

        /// <summary>
        /// Encodes the open buffer and SHA-256s it. Candidate encodings: the editor-reported one,
        /// plus UTF-8 with BOM, each hashed with and without a preamble.
        /// </summary>
        public static bool BufferMatchesHash(string? text, Encoding? encoding, string baseHash)
        {
            // Leading BOM characters are removed first, so the two Sha256Hex calls for each
            // encoding differ only in their final flag.
            var stripped = (text ?? string.Empty).TrimStart(Bom);
            // At most four hashes are computed, two for each candidate encoding, and the loop
            // returns as soon as one matches.
            foreach (var enc in CandidateEncodings(encoding))
            {
                if (string.Equals(Hashing.Sha256Hex(stripped, enc, false), baseHash, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(Hashing.Sha256Hex(stripped, enc, true), baseHash, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hashing UTF-8-with-BOM without its preamble gives plain UTF-8 bytes, so this one entry
        /// covers UTF-8 files both with and without a BOM. Distinct relies on Encoding.Equals, so
        /// an editor encoding equal to UTF-8-with-BOM is tried only once.
        /// </summary>
        private static IEnumerable<Encoding> CandidateEncodings(Encoding? encoding)
        {
            var list = new List<Encoding>();
            if (encoding != null) list.Add(encoding);
            list.Add(new UTF8Encoding(true));
            return list.Distinct();
        }

        /// <summary>
        /// The preamble is skipped only when the bytes really start with it. BOM-less UTF-8, and
        /// any encoding with an empty preamble, decode every byte; a BOM that is left in ends up as
        /// U+FEFF, which TextMatches then strips.
        /// </summary>
        private static string Decode(byte[] bytes, Encoding? encoding)
        {
            var enc = encoding ?? new UTF8Encoding(false);
            var preamble = enc.GetPreamble();
            var skip = preamble.Length > 0 && bytes.Length >= preamble.Length
                && preamble.SequenceEqual(bytes.Take(preamble.Length)) ? preamble.Length : 0;
            return enc.GetString(bytes, skip, bytes.Length - skip);
        }
    }
}
