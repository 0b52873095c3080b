/*
 * Turns an editor snapshot into three things: the MessageContext sent with a chat request, a list
 * of other open tabs for the prompt suffix, and the pills shown in the UI. Build fills these in
 * order: workspace, active file, then either the selection or the whole file body, then the other
 * tabs. A secret-looking active file keeps its path but none of its text, and secret-looking tabs
 * are dropped. Size caps come from ContextOptions; selections are cut at the end, while file
 * bodies keep their head and tail through ClipMiddle. Displayed paths become workspace-relative
 * through IsInside and Relative, or just a file name through SafeName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brironix.VisualStudio.Core.Protocol;

namespace Brironix.VisualStudio.Core.Context
{
    /// <summary>Lightweight stand-in for the VS-specific editor model. Caller fills these in.</summary>
    public sealed class EditorContextSnapshot
    {
        public string? WorkspaceFolder { get; set; }
        public string? ActiveFile { get; set; }
        public string? LanguageId { get; set; }
        public string? ActiveFileText { get; set; }
        public string? SelectionText { get; set; }
        /// <summary>
        /// Build clamps the start line to at least 1 and the end line to no earlier than the start,
        /// so zero or inverted values from the caller are accepted.
        /// </summary>
        public int SelectionStartLine { get; set; }
        public int SelectionEndLine { get; set; }
        public IList<string> OpenDocuments { get; set; } = new List<string>();

        /// <summary>
        /// An empty string counts as no selection, but whitespace-only text counts as a selection.
        /// </summary>
        public bool HasSelection => !string.IsNullOrEmpty(SelectionText);
    }

    public sealed class ContextOptions
    {
        /// <summary>
        /// Both limits count string characters (UTF-16 units), not bytes.
        /// </summary>
        public int MaxSelectionChars { get; set; } = 32_768;
        public int MaxActiveFileChars { get; set; } = 32_768;
        public int MaxOpenTabs { get; set; } = 20;
        /// <summary>
        /// This only applies when there is no selection, because a selection always takes the place
        /// of the file body.
        /// </summary>
        public bool IncludeActiveFileContent { get; set; } = true;
        public bool IncludeOpenTabs { get; set; } = true;
    }

    /// <summary>What the chat header shows. <c>Label</c> for the composer pill, <c>Detail</c>
    /// as the tooltip body.</summary>
    public sealed class ContextPill
    {
        public string Kind { get; set; } = string.Empty;     // "workspace" | "active_file" | "selection" | "file_content" | "open_tabs" | "sensitive"
        public string Label { get; set; } = string.Empty;    // short UI text
        public string? Detail { get; set; }                  // tooltip text
        /// <summary>
        /// Set when the content behind the pill was cut short or when entries were dropped.
        /// </summary>
        public bool Truncated { get; set; }
    }

    public sealed class BuiltContext
    {
        public MessageContext Message { get; set; } = new MessageContext();
        /// <summary>
        /// Holds workspace-relative paths using forward slashes, or bare file names; PromptSuffix
        /// lists them.
        /// </summary>
        public IList<string> OpenTabs { get; set; } = new List<string>();
        public IList<ContextPill> Pills { get; set; } = new List<ContextPill>();

        /// <summary>Glued just under the typed prompt so the model is aware of other open tabs.</summary>
        public string PromptSuffix()
        {
            // For example, tabs "a.cs" and "src/b.cs" produce two newlines, the header line, then
            // "- a.cs" and "- src/b.cs", each on its own line.
            if (OpenTabs.Count == 0) return string.Empty;
            return "\n\n[Open editor tabs]\n" + string.Join("\n", OpenTabs.Select(t => "- " + t));
        }
    }

    /// <summary>
    /// Turns the IDE's current editor state into plain chat chips: workspace folder,
    /// active file, the text selection (or the file body), and other open tabs.
    ///
    /// Files flagged by <see cref="SensitiveFiles"/> never have their contents read, sent, or
    /// enumerated — a selection inside a <c>.env</c> is refused, and so is the file body, even
    /// when openDocuments lists them.
    /// </summary>
    public static class ContextBuilder
    {
        /// <summary>
        /// snap is dereferenced and must not be null; a null options value means defaults are used.
        /// </summary>
        public static BuiltContext Build(EditorContextSnapshot snap, ContextOptions? options = null)
        {
            var opts = options ?? new ContextOptions();
            var b = new BuiltContext();
            var m = b.Message;

            // An empty workspace counts as no workspace. That turns off the inside-workspace
            // filter for tabs and makes Relative fall back to file names.
            var ws = string.IsNullOrEmpty(snap.WorkspaceFolder) ? null : snap.WorkspaceFolder;
            if (ws != null)
            {
                m.Workspace = ws;
                b.Pills.Add(new ContextPill { Kind = "workspace", Label = "Pasta", Detail = SafeName(ws) });
            }

            var active = string.IsNullOrEmpty(snap.ActiveFile) ? null : snap.ActiveFile;
            var activeSensitive = active != null && SensitiveFiles.IsSensitive(active);
            if (active != null)
            {
                m.ActiveFile = active;
                m.LanguageId = snap.LanguageId;
                b.Pills.Add(new ContextPill { Kind = "active_file", Label = "Arquivo ativo", Detail = Relative(active, ws) });
                // Sensitivity takes priority over both the selection and the file body, but the
                // path and language id are still sent.
                if (activeSensitive)
                {
                    b.Pills.Add(new ContextPill { Kind = "sensitive", Label = "Conteúdo omitido", Detail = "arquivo com cara de segredo" });
                }
                else if (snap.HasSelection)
                {
                    var sel = snap.SelectionText!;
                    // For example, a 40,000-character selection with the 32,768 limit keeps its
                    // first 32,768 characters, and its pill is marked Truncated.
                    var trunc = sel.Length > opts.MaxSelectionChars;
                    m.Selection = trunc ? sel.Substring(0, opts.MaxSelectionChars) : sel;
                    // A snapshot with both lines at 0 gives the range L1–1.
                    var start = Math.Max(1, snap.SelectionStartLine);
                    var end = Math.Max(start, snap.SelectionEndLine);
                    m.SelectionRange = new SelectionRange { StartLine = start, EndLine = end };
                    b.Pills.Add(new ContextPill
                    {
                        Kind = "selection",
                        Label = "Seleção",
                        Detail = $"L{start}–{end}",
                        Truncated = trunc
                    });
                }
                else if (opts.IncludeActiveFileContent && !string.IsNullOrEmpty(snap.ActiveFileText))
                {
                    var text = snap.ActiveFileText!;
                    var trunc = text.Length > opts.MaxActiveFileChars;
                    m.Files.Add(new FileContext
                    {
                        Path = active,
                        Content = trunc ? ClipMiddle(text, opts.MaxActiveFileChars) : text,
                        Truncated = trunc
                    });
                    // The pill's size comes from the original text length, not the clipped
                    // content.
                    b.Pills.Add(new ContextPill
                    {
                        Kind = "file_content",
                        Label = "Conteúdo do arquivo",
                        Detail = HumanSize(text.Length),
                        Truncated = trunc
                    });
                }
            }

            // Filters run lazily, one path at a time, so seen.Add keeps only the first of any
            // paths that differ only in case. The active file and secret-looking names are
            // dropped, and so are paths outside the workspace when one is set.
            if (opts.IncludeOpenTabs && snap.OpenDocuments.Count > 0)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var others = snap.OpenDocuments
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Where(p => !string.Equals(p, active, StringComparison.OrdinalIgnoreCase))
                    .Where(p => !SensitiveFiles.IsSensitive(p))
                    .Where(p => ws == null || IsInside(p, ws))
                    .Where(p => seen.Add(p))
                    .ToList();
                // For example, 25 eligible tabs with the default limit of 20 keep the first 20,
                // show a Detail of "20" and mark the pill Truncated.
                var kept = others.Take(opts.MaxOpenTabs).Select(p => Relative(p, ws)).ToList();
                b.OpenTabs = kept;
                if (kept.Count > 0)
                    b.Pills.Add(new ContextPill
                    {
                        Kind = "open_tabs",
                        Label = "Abas abertas",
                        Detail = kept.Count.ToString(),
                        Truncated = others.Count > opts.MaxOpenTabs
                    });
            }

            return b;
        }

        // ── helpers ──────────────────────────────────────────────────────────────────

        /// <summary>
        /// Keep the head + tail of a file that's too big to send whole, with a 60/40 split.
        /// </summary>
        public static string ClipMiddle(string s, int max)
        {
            if (s.Length <= max) return s;
            // About 64 characters are set aside for the marker. With max 32,768, head is 19,622
            // and tail is 13,081; the marker counts the characters between them.
            var head = (int)((max - 64) * 0.6);
            var tail = (int)((max - 64) * 0.4);
            return s.Substring(0, head) + "\n\n…[" + (s.Length - head - tail) + " caracteres omitidos]…\n\n"
                + s.Substring(s.Length - tail);
        }

        /// <summary>Is <paramref name="path"/> inside <paramref name="folder"/> boundary-safely
        /// (<c>C:\proj-2</c> is NOT inside <c>C:\proj</c>)?</summary>
        public static bool IsInside(string path, string folder)
        {
            try
            {
                // GetFullPath resolves relative paths and ".." segments before comparing, and any
                // exception it throws makes the result false.
                var p = Path.GetFullPath(path);
                var f = Path.GetFullPath(folder).TrimEnd('\\', '/');
                var cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // Adding a separator to the folder keeps a sibling such as C:\proj-2 out, and the
                // folder itself counts as inside. Case is ignored only when the platform separator
                // is a backslash.
                return p.StartsWith(f + Path.DirectorySeparatorChar, cmp)
                    || p.StartsWith(f + "/", cmp)
                    || string.Equals(p, f, cmp);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// For example, workspace C:\proj and path C:\proj\src\A.cs give "src/A.cs"; a path outside
        /// the workspace, or the folder itself, gives only its file name.
        /// </summary>
        private static string Relative(string path, string? ws)
        {
            if (ws == null || !IsInside(path, ws)) return SafeName(path);
            var f = Path.GetFullPath(ws).TrimEnd('\\', '/');
            var p = Path.GetFullPath(path);
            if (p.Length <= f.Length) return SafeName(path);
            return p.Substring(f.Length).TrimStart('\\', '/').Replace('\\', '/');
        }

        private static string SafeName(string path)
        {
            try
            {
                // Trimming trailing separators lets a folder path such as C:\proj\ yield "proj". A
                // root, which has no name, returns the path unchanged.
                var n = Path.GetFileName(path.TrimEnd('\\', '/'));
                return string.IsNullOrEmpty(n) ? path : n;
            }
            catch (ArgumentException) { return path; }
        }

        /// <summary>
        /// Takes a character count. For example, 2,048 gives "2 KB" through integer division, and
        /// 1,572,864 gives "1.5 MB", with the decimal mark following the current culture.
        /// </summary>
        private static string HumanSize(int chars)
        {
            if (chars < 1024) return chars + " B";
            if (chars < 1024 * 1024) return (chars / 1024) + " KB";
            return (chars / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }
    }
}
