/*
 * The Visual Studio editor as the router sees it. Context comes from DTE's active document and
 * selection; buffers are found in the running document table and read through the editor's
 * ITextDocument (text, dirty flag, encoding, save and reload); diffs open in the IDE's comparison
 * window over two temporary files; the workspace is the solution's (or the open folder's) directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Brironix.VisualStudio.Services
{
    /// <summary>
    /// Every member that touches DTE, the running document table or editor buffers first switches
    /// to the main thread; ShowDiffAsync writes its temporary files before switching. The services
    /// are resolved once in CreateAsync and kept for the host's lifetime.
    /// </summary>
    internal sealed class VsEditorHost : IEditorHost
    {
        private readonly AsyncPackage _package;
        private readonly DTE2 _dte;
        private readonly IVsRunningDocumentTable _rdt;
        private readonly IVsSolution _solution;
        private readonly IVsEditorAdaptersFactoryService _adapters;
        private readonly IVsDifferenceService _diff;

        private VsEditorHost(AsyncPackage package, DTE2 dte, IVsRunningDocumentTable rdt, IVsSolution solution,
            IVsEditorAdaptersFactoryService adapters, IVsDifferenceService diff)
        {
            _package = package;
            _dte = dte;
            _rdt = rdt;
            _solution = solution;
            _adapters = adapters;
            _diff = diff;
        }

        /// <summary>
        /// Resolves the services on the main thread. The editor adapter factory is a MEF component,
        /// so it comes from IComponentModel and not from GetServiceAsync.
        /// </summary>
        public static async Task<VsEditorHost> CreateAsync(AsyncPackage package)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var dte = (DTE2)(await package.GetServiceAsync(typeof(DTE)))!;
            var rdt = (IVsRunningDocumentTable)(await package.GetServiceAsync(typeof(SVsRunningDocumentTable)))!;
            var solution = (IVsSolution)(await package.GetServiceAsync(typeof(SVsSolution)))!;
            var model = (IComponentModel)(await package.GetServiceAsync(typeof(SComponentModel)))!;
            var diff = (IVsDifferenceService)(await package.GetServiceAsync(typeof(SVsDifferenceService)))!;
            return new VsEditorHost(package, dte, rdt, solution, model.GetService<IVsEditorAdaptersFactoryService>(), diff);
        }

        public async Task<string> GetWorkspaceFolderAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Solução ou pasta aberta: GetSolutionInfo dá a pasta nos dois casos; nada aberto, null.
            if (ErrorHandler.Failed(_solution.GetSolutionInfo(out var directory, out _, out _)) || string.IsNullOrEmpty(directory))
                return null!;
            // Trailing separators are trimmed, so "C:\src\app\" becomes "C:\src\app".
            return directory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Records the workspace and the full path of every open document, skipping those with an
        /// empty FullName. It then fills active-file fields only when there is an active document.
        /// A non-text document contributes just its path and language.
        /// </summary>
        public async Task<EditorContextSnapshot> CaptureContextAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var snapshot = new EditorContextSnapshot { WorkspaceFolder = await GetWorkspaceFolderAsync() };
            var open = new List<string>();
            foreach (Document doc in _dte.Documents)
                if (!string.IsNullOrEmpty(doc.FullName)) open.Add(doc.FullName);
            snapshot.OpenDocuments = open;

            var active = _dte.ActiveDocument;
            if (active == null) return snapshot;
            snapshot.ActiveFile = active.FullName;
            snapshot.LanguageId = active.Language;
            if (active.Object("TextDocument") is TextDocument text)
            {
                // The whole text runs from StartPoint to EndPoint and includes edits that are not
                // saved.
                snapshot.ActiveFileText = text.StartPoint.CreateEditPoint().GetText(text.EndPoint);
                var selection = text.Selection;
                if (selection != null && !selection.IsEmpty)
                {
                    snapshot.SelectionText = selection.Text;
                    // TopPoint and BottomPoint give start <= end whichever way the user dragged,
                    // and DTE lines are 1-based; an empty selection leaves all three selection
                    // fields unset.
                    snapshot.SelectionStartLine = selection.TopPoint.Line;
                    snapshot.SelectionEndLine = selection.BottomPoint.Line;
                }
            }
            return snapshot;
        }

        /// <summary>O ITextDocument de um arquivo aberto; null quando não está aberto ou não é texto.</summary>
        private ITextDocument? FindDocument(string path, out bool isOpen)
        {
            // There are three outcomes: not open gives null with isOpen false, open in a non-text
            // editor gives null with isOpen true, and open as text gives the document with isOpen
            // true.
            ThreadHelper.ThrowIfNotOnUIThread();
            isOpen = false;
            // RDT_NoLock takes no document lock, but docData still carries a COM reference that
            // has to be released.
            if (ErrorHandler.Failed(_rdt.FindAndLockDocument((uint)_VSRDTFLAGS.RDT_NoLock, path, out _, out _, out var docData, out _))
                || docData == IntPtr.Zero)
                return null;
            isOpen = true;
            try
            {
                // The Release in finally balances the reference from FindAndLockDocument even when
                // the conversion or buffer lookup throws.
                var data = System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(docData);
                // Some documents hold their buffer behind a provider instead of being one.
                var vsBuffer = data as IVsTextBuffer;
                if (vsBuffer == null && data is IVsTextBufferProvider provider && provider.GetTextBuffer(out var provided) == VSConstants.S_OK)
                    vsBuffer = provided;
                // GetDocumentBuffer maps the shell buffer to the editor's ITextBuffer, whose
                // property bag holds the ITextDocument.
                var buffer = vsBuffer == null ? null : _adapters.GetDocumentBuffer(vsBuffer);
                return buffer != null && buffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument document) ? document : null;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.Release(docData);
            }
        }

        public async Task<EditorBufferSnapshot> GetBufferAsync(string path)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var document = FindDocument(path, out var isOpen);
            if (!isOpen) return EditorBufferSnapshot.NotOpen();
            // Aberto num editor que não é de texto: sem texto, o detector diz "não verificável".
            if (document == null) return new EditorBufferSnapshot { IsOpen = true };
            // The text comes from CurrentSnapshot, so it matches what the user sees. IsDirty and
            // Encoding let the caller compare it with the file on disk, for example against a
            // preview's BaseSha256.
            return new EditorBufferSnapshot
            {
                IsOpen = true,
                IsDirty = document.IsDirty,
                Text = document.TextBuffer.CurrentSnapshot.GetText(),
                Encoding = document.Encoding,
            };
        }

        /// <summary>
        /// A file that is not open counts as saved because the disk already holds its content. An
        /// open non-text document gives false. Save failures that IsFileError recognises give
        /// false, and any other exception propagates.
        /// </summary>
        public async Task<bool> SaveAsync(string path)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var document = FindDocument(path, out var isOpen);
            // Nada aberto, nada a salvar.
            if (!isOpen) return true;
            if (document == null) return false;
            try { document.Save(); return true; }
            catch (Exception e) when (IsFileError(e)) { return false; }
        }

        /// <summary>
        /// Reload replaces the buffer with the disk content, dropping edits that are not saved. The
        /// outcomes for not-open, non-text and file errors are the same as in SaveAsync.
        /// </summary>
        public async Task<bool> DiscardChangesAsync(string path)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var document = FindDocument(path, out var isOpen);
            if (!isOpen) return true;
            if (document == null) return false;
            try { document.Reload(); return true; }
            catch (Exception e) when (IsFileError(e)) { return false; }
        }

        /// <summary>Falhas de salvar/recarregar que viram "não deu", não exceção.</summary>
        private static bool IsFileError(Exception e) =>
            e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException;

        // O Visual Studio vê a mudança no disco sozinho; a recarga é feita em AfterExternalWriteAsync.
        public Task BeforeExternalWriteAsync(string path) => Task.CompletedTask;

        /// <summary>
        /// Maps the buffer's state after the engine wrote the file: not open, non-text (Failed),
        /// dirty (left alone), or reloaded from disk. A reload error that IsFileError recognises
        /// becomes Failed.
        /// </summary>
        public async Task<ReloadOutcome> AfterExternalWriteAsync(string path)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            var document = FindDocument(path, out var isOpen);
            if (!isOpen) return ReloadOutcome.NotOpen;
            if (document == null) return ReloadOutcome.Failed;
            // Buffer com alterações humanas não é tocado.
            if (document.IsDirty) return ReloadOutcome.SkippedDirty;
            try { document.Reload(); return ReloadOutcome.Reloaded; }
            catch (Exception e) when (IsFileError(e)) { return ReloadOutcome.Failed; }
        }

        public async Task ShowDiffAsync(DiffPreview preview, string requestId)
        {
            // Os dois lados vão para arquivos temporários com a extensão do alvo (para o realce).
            var folder = Path.Combine(Path.GetTempPath(), "Brironix", "diff", requestId);
            Directory.CreateDirectory(folder);
            var before = Path.Combine(folder, "antes.txt");
            var after = Path.Combine(folder, "depois.txt");
            // WriteAllText without an encoding writes UTF-8 with no BOM.
            File.WriteAllText(before, preview.OriginalText);
            File.WriteAllText(after, preview.NewText);

            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // requestId serves as both caption suffix and tooltip. The left label shows "(arquivo
            // novo)" for a new file. Both sides are flagged as temporary files for the difference
            // service.
            _diff.OpenComparisonWindow2(before, after, "Brironix: " + requestId, requestId,
                preview.IsNewFile ? "(arquivo novo)" : "Atual", "Proposto pelo Brironix", null, null,
                (uint)(__VSDIFFSERVICEOPTIONS.VSDIFFOPT_LeftFileIsTemporary | __VSDIFFSERVICEOPTIONS.VSDIFFOPT_RightFileIsTemporary));
        }
    }
}
