/*
 * Builds the per-session link between the IDE and the helper program. It resolves the output log,
 * the options page, the editor host and the workspace folder, then creates the serve client and
 * the bridge router. The router posts to the view through a channel that drops messages until
 * AttachView supplies a target. Applying options updates the router's confirmation mode at once.
 * Solution and folder events compare the new workspace with the stored one and, once a view is
 * attached, restart the router off the UI thread. Dispose unhooks every handler, then disposes the
 * router and then the client.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Binary;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Protocol;
using Brironix.VisualStudio.Core.Util;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Brironix.VisualStudio.Services
{
    // O objeto montado UMA vez por sessão do Visual Studio, ligado à pasta aberta.
    // A Tool Window pode ser fechada e reaberta — o controlador vive no pacote, não nela.
    internal sealed class BrironixController : IDisposable
    {
        /// <summary>
        /// Kept so that workspace changes can update WorkingDirectory in the same object that was
        /// given to the client, and so that later comparisons read the updated value.
        /// </summary>
        private readonly ServeClientOptions _clientOptions;
        private readonly VsEditorHost _editor;
        private readonly BrironixOptionsPage _options;
        private readonly JoinableTaskFactory _jtf;
        /// <summary>
        /// Set by AttachView. Until then, a workspace change only records the new folder and
        /// triggers no restart.
        /// </summary>
        private bool _viewAttached;
        private bool _disposed;

        public IBrironixLog Log { get; }
        public BrironixServeClient Client { get; }
        public BridgeRouter Router { get; }
        internal JoinableTaskFactory JoinableTaskFactory => _jtf;

        // A ponte nasce ligada a um canal de postagem ainda sem destino (a janela pode nunca ser aberta); o destino
        // de verdade é ligado no AttachView assim que a view existir.
        private readonly ViewChannel _view = new ViewChannel();

        private BrironixController(IBrironixLog log, BrironixOptionsPage options, VsEditorHost editor, VsHostShell shell, ServeClientOptions clientOptions, JoinableTaskFactory jtf)
        {
            Log = log;
            _options = options;
            _editor = editor;
            _clientOptions = clientOptions;
            _jtf = jtf;
            Client = new BrironixServeClient(clientOptions);
            Router = new BridgeRouter(Client, editor, shell, _view, new BridgeRouterOptions
            {
                Lang = string.IsNullOrWhiteSpace(options.Lang) ? "pt" : options.Lang.Trim(),
                Mode = options.Mode
            }, log);

            options.Applied += OnOptionsApplied;
            // Trocar a solução (ou abrir/fechar pasta) pode mudar a pasta de trabalho: reinício.
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterOpenSolution += OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterCloseSolution += OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterOpenFolder += OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterCloseFolder += OnWorkspaceChanged;
        }

        public static async Task<BrironixController> CreateAsync(AsyncPackage package, CancellationToken cancellationToken)
        {
            await package.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            var output = await package.GetServiceAsync(typeof(SVsOutputWindow)) as IVsOutputWindow;
            var log = OutputPaneLog.Create(output);
            var options = (BrironixOptionsPage)package.GetDialogPage(typeof(BrironixOptionsPage));
            var editor = await VsEditorHost.CreateAsync(package);
            var workspace = await editor.GetWorkspaceFolderAsync();

            var clientOptions = new ServeClientOptions
            {
                ResolveBinary = () => BinaryResolver.RequirePath(new SystemBinaryEnvironment(options.BinaryPath ?? string.Empty), log.Info),
                WorkingDirectory = workspace,
                Log = log
            };

            log.Info("[vs] extensão carregada; pasta de trabalho: " + (workspace ?? "(nenhuma)"));
            return new BrironixController(log, options, editor, new VsHostShell(package), clientOptions, package.JoinableTaskFactory);
        }

        public void AttachView(Func<string, Task> post)
        {
            _view.Attach(post);
            _viewAttached = true;
        }

        private void OnOptionsApplied(object? sender, EventArgs e)
        {
            // Only the mode reaches the router now; the log message notes that the binary path
            // waits for the next restart.
            Router.Mode = _options.Mode;
            Log.Info("[vs] opções aplicadas (modo de confirmação e caminho do binário valem no próximo reinício)");
        }

        private void OnWorkspaceChanged(object? sender, EventArgs e)
        {
            if (_disposed)
                return;
            // FileAndForget lets the event handler return at once. Failures are reported under the
            // given fault event name instead of being thrown to the caller.
            VsTaskLibraryHelper.FileAndForget(_jtf.RunAsync(async () =>
            {
                var workspace = await _editor.GetWorkspaceFolderAsync();
                // The comparison ignores case, so C:\Repo and c:\repo count as the same folder and
                // cause no restart; two nulls also compare as equal.
                if (string.Equals(workspace, _clientOptions.WorkingDirectory, StringComparison.OrdinalIgnoreCase))
                    return;
                _clientOptions.WorkingDirectory = workspace;
                // Without an attached view, the new folder is only stored and no restart happens.
                if (!_viewAttached)
                    return;
                Log.Info("[vs] pasta de trabalho mudou para " + (workspace ?? "(nenhuma)") + " — reiniciando o Brironix");
                await TaskScheduler.Default; // RestartAsync roda fora da UI
                await Router.RestartAsync();
            }), "brironix/workspace/troca-de-solucao", null);
        }

        public void Dispose()
        {
            // Calls after the first one do nothing.
            if (_disposed)
                return;
            _disposed = true;
            _options.Applied -= OnOptionsApplied;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterOpenSolution -= OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterCloseSolution -= OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterOpenFolder -= OnWorkspaceChanged;
            Microsoft.VisualStudio.Shell.Events.SolutionEvents.OnAfterCloseFolder -= OnWorkspaceChanged;
            Router.Dispose();
            Client.Dispose();
        }

        // Sem view anexada, as mensagens são descartadas; depois do Attach, vão para o destino da view.
        private sealed class ViewChannel : IUiChannel
        {
            private Func<string, Task>? _post;

            public void Attach(Func<string, Task> post) => _post = post;

            /// <summary>
            /// With no target, the post returns a task that has already finished, so the router can
            /// await it either way.
            /// </summary>
            public Task PostAsync(string json) => _post?.Invoke(json) ?? Task.FromResult(true);
        }
    }
}
