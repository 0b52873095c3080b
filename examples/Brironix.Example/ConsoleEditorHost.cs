/*
 * The editor for the example: buffers over the files of a workspace folder. Files opened with
 * "open" are the open documents, the last one is active, "select" sets its selection and "edit"
 * changes a buffer without saving it, so context, conflicts, save/discard and reload are real.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;

namespace Brironix.Example
{
    /// <summary>
    /// Models the editor as one in-memory buffer per opened file. The disk is only touched when a
    /// buffer is first opened, saved, discarded or reloaded.
    /// </summary>
    internal sealed class ConsoleEditorHost : IEditorHost
    {
        /// <summary>
        /// Edit sets Dirty; SaveAsync and DiscardChangesAsync clear it.
        /// </summary>
        private sealed class Buffer
        {
            public string Text;
            public bool Dirty;
        }

        private readonly string _workspace;
        /// <summary>
        /// Keys are full paths compared without case, so two spellings of one workspace file share
        /// a buffer. The lookup methods below use the path exactly as given, so a relative path
        /// finds nothing there.
        /// </summary>
        private readonly Dictionary<string, Buffer> _buffers = new Dictionary<string, Buffer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays null until the first Open, and Select throws while it is null.
        /// </summary>
        private string _active;
        /// <summary>
        /// Selection lines are 1-based, and a start of 0 means no selection. Open resets both ends
        /// to 0.
        /// </summary>
        private int _selStart, _selEnd;

        public ConsoleEditorHost(string workspace) { _workspace = workspace; }

        /// <summary>
        /// A relative path is joined to the workspace. An absolute path is kept as is by
        /// Path.Combine.
        /// </summary>
        private string Full(string path) => Path.GetFullPath(Path.Combine(_workspace, path));

        /// <summary>
        /// A missing file reads as empty text, so opening or discarding a file that is not on disk
        /// gives an empty buffer instead of an exception.
        /// </summary>
        private static string ReadDisk(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;

        public void Open(string path)
        {
            var full = Full(path);
            // Reopening a file keeps its buffer, unsaved edits included, and only makes it active
            // again.
            lock (_buffers)
                if (!_buffers.ContainsKey(full)) _buffers[full] = new Buffer { Text = ReadDisk(full) };
            _active = full;
            _selStart = _selEnd = 0;
            Console.Error.WriteLine("[editor] aberto " + full);
        }

        public void Select(int first, int last)
        {
            if (_active == null) throw new IOException("nenhum arquivo aberto");
            _selStart = first;
            _selEnd = last;
        }

        public void Edit(string path, string text)
        {
            // Opening first makes the edited file active and resets the selection. A new buffer is
            // loaded from disk before its text is replaced.
            Open(path);
            lock (_buffers) { _buffers[_active].Text = text; _buffers[_active].Dirty = true; }
            Console.Error.WriteLine("[editor] " + Path.GetFileName(_active) + " alterado, não salvo");
        }

        public Task<EditorContextSnapshot> CaptureContextAsync()
        {
            lock (_buffers)
            {
                // No buffer is ever removed, so every file opened so far counts as an open
                // document.
                var snapshot = new EditorContextSnapshot { WorkspaceFolder = _workspace, OpenDocuments = _buffers.Keys.ToList() };
                if (_active != null)
                {
                    var text = _buffers[_active].Text;
                    snapshot.ActiveFile = _active;
                    // The language is the bare extension, so "src/a.cs" gives "cs" and a file with
                    // no extension gives an empty id.
                    snapshot.LanguageId = Path.GetExtension(_active).TrimStart('.');
                    snapshot.ActiveFileText = text;
                    if (_selStart > 0)
                    {
                        var lines = text.Split('\n');
                        snapshot.SelectionStartLine = _selStart;
                        snapshot.SelectionEndLine = _selEnd;
                        snapshot.SelectionText = string.Join("\n", lines.Skip(_selStart - 1).Take(Math.Max(1, _selEnd - _selStart + 1)));
                    }
                }
                return Task.FromResult(snapshot);
            }
        }

        public Task ShowDiffAsync(DiffPreview preview, string requestId)
        {
            Console.Error.WriteLine("[diff " + requestId + "] --- antes\n" + preview.OriginalText + "\n[diff " + requestId + "] +++ depois\n" + preview.NewText);
            return Task.CompletedTask;
        }

        public Task<EditorBufferSnapshot> GetBufferAsync(string path)
        {
            lock (_buffers)
            {
                if (!_buffers.TryGetValue(path, out var b)) return Task.FromResult(EditorBufferSnapshot.NotOpen());
                // The encoding is UTF-8 without a byte order mark, the same one SaveAsync writes
                // with.
                return Task.FromResult(new EditorBufferSnapshot { IsOpen = true, IsDirty = b.Dirty, Text = b.Text, Encoding = new UTF8Encoding(false) });
            }
        }

        public Task<bool> SaveAsync(string path)
        {
            lock (_buffers)
            {
                if (!_buffers.TryGetValue(path, out var b)) return Task.FromResult(false);
                // Dirty is cleared only after the write returns, so a failed write leaves the
                // buffer dirty.
                File.WriteAllText(path, b.Text, new UTF8Encoding(false));
                b.Dirty = false;
            }
            Console.Error.WriteLine("[editor] salvo " + path);
            return Task.FromResult(true);
        }

        public Task<bool> DiscardChangesAsync(string path)
        {
            lock (_buffers)
            {
                if (!_buffers.TryGetValue(path, out var b)) return Task.FromResult(false);
                // Replaces the buffer with the disk text, or with empty text if the file is gone.
                b.Text = ReadDisk(path);
                b.Dirty = false;
            }
            Console.Error.WriteLine("[editor] alterações descartadas em " + path);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Buffers live only in memory, so nothing needs preparing before the engine writes.
        /// </summary>
        public Task BeforeExternalWriteAsync(string path) => Task.CompletedTask;

        public Task<ReloadOutcome> AfterExternalWriteAsync(string path)
        {
            lock (_buffers)
            {
                if (!_buffers.TryGetValue(path, out var b)) return Task.FromResult(ReloadOutcome.NotOpen);
                // A dirty buffer keeps the user's edits, and a later SaveAsync would write them
                // over the engine's file.
                if (b.Dirty) return Task.FromResult(ReloadOutcome.SkippedDirty);
                b.Text = ReadDisk(path);
            }
            Console.Error.WriteLine("[editor] recarregado " + path);
            return Task.FromResult(ReloadOutcome.Reloaded);
        }

        public Task<string> GetWorkspaceFolderAsync() => Task.FromResult(_workspace);
    }
}
