/*
 * Test helper: the editor, shell and panel ports of the router, recording what the router posts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Tests
{
    /// <summary>
    /// One object implements all three ports, so the tests pass the same instance to the router
    /// three times and read every effect from its lists.
    /// </summary>
    internal sealed class FakeHost : IEditorHost, IHostShell, IUiChannel
    {
        /// <summary>
        /// Workspace, Context and Buffer are returned by the workspace, context and buffer queries,
        /// and tests reassign them between steps to change what the next query sees.
        /// </summary>
        public string Workspace = "/ws";
        public EditorContextSnapshot Context = new EditorContextSnapshot();
        public EditorBufferSnapshot Buffer = EditorBufferSnapshot.NotOpen();
        /// <summary>
        /// Each posted JSON message is parsed and kept in posting order, under a lock on this list,
        /// because posts can come from other threads.
        /// </summary>
        public readonly List<JObject> Posted = new List<JObject>();
        /// <summary>What reached the shell: "link:url", "copy:text", "settings".</summary>
        public readonly List<string> Shell = new List<string>();

        /// <summary>
        /// Filters by the type field and copies the matches under the lock, so callers can
        /// enumerate the result while posts continue.
        /// </summary>
        public IEnumerable<JObject> OfType(string type) { lock (Posted) return Posted.Where(m => (string)m["type"] == type).ToList(); }

        public Task PostAsync(string json) { lock (Posted) Posted.Add(JObject.Parse(json)); return Task.CompletedTask; }

        public Task<EditorContextSnapshot> CaptureContextAsync() => Task.FromResult(Context);
        public Task ShowDiffAsync(DiffPreview preview, string requestId) => Task.CompletedTask;
        /// <summary>
        /// The same snapshot is returned whatever path is asked for.
        /// </summary>
        public Task<EditorBufferSnapshot> GetBufferAsync(string path) => Task.FromResult(Buffer);
        public Task<bool> SaveAsync(string path) => Task.FromResult(true);
        public Task<bool> DiscardChangesAsync(string path) => Task.FromResult(true);
        public Task BeforeExternalWriteAsync(string path) => Task.CompletedTask;
        /// <summary>
        /// Writes are reported as touching no open document, and save, discard and confirm always
        /// succeed, so these tests never reach the failure branches of those calls.
        /// </summary>
        public Task<ReloadOutcome> AfterExternalWriteAsync(string path) => Task.FromResult(ReloadOutcome.NotOpen);
        public Task<string> GetWorkspaceFolderAsync() => Task.FromResult(Workspace);

        public Task CopyToClipboardAsync(string text) { Shell.Add("copy:" + text); return Task.CompletedTask; }
        public Task OpenSettingsAsync() { Shell.Add("settings"); return Task.CompletedTask; }
        public Task OpenLinkAsync(string url) { Shell.Add("link:" + url); return Task.CompletedTask; }
        public Task<bool> ConfirmAsync(string message) => Task.FromResult(true);
        public Task<JObject> GetThemeAsync() => Task.FromResult<JObject>(null);
    }
}
