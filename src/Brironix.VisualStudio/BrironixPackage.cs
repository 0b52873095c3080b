/*
 * Registers the extension so it can load in the background, and wires up its commands on the main
 * thread during initialization. A single controller is built lazily on the first tool window or
 * command request and is handed to the window as its initialization state. The selection command
 * opens the window, gets the controller and then continues on the thread pool. Disposing the
 * package disposes the controller.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Commands;
using Brironix.VisualStudio.Services;
using Brironix.VisualStudio.ToolWindow;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Brironix.VisualStudio
{
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("Brironix", "Brironix para Visual Studio", "0.1.0")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(BrironixToolWindow), Style = VsDockStyle.Tabbed, Window = "{3AE79031-E1BC-11D0-8F78-00A0C9110057}")]
    [ProvideOptionPage(typeof(BrironixOptionsPage), "Brironix", "Geral", 0, 0, true)]
    [ProvideBindingPath]
    [Guid(PackageGuids.PackageString)]
    public sealed class BrironixPackage : AsyncPackage
    {
        /// <summary>
        /// This stays null until the first GetControllerAsync call, and it becomes null again after
        /// Dispose.
        /// </summary>
        private BrironixController? _controller;
        /// <summary>
        /// The creation still awaiting, shared by the callers that arrive meanwhile so that they all
        /// get the same controller; cleared once it settles, so a failed creation is tried again.
        /// </summary>
        private JoinableTask<BrironixController>? _controllerCreation;

        internal BrironixController? Controller => _controller;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            await BrironixCommands.InitializeAsync(this);
        }

        public override IVsAsyncToolWindowFactory? GetAsyncToolWindowFactory(Guid toolWindowType)
        {
            // Only the Brironix tool window type gets this package as its async factory; any other
            // window type gets null.
            if (!toolWindowType.Equals(new Guid(PackageGuids.ToolWindowString)))
                return null;
            return this;
        }

        protected override string GetToolWindowTitle(Type toolWindowType, int id)
            => toolWindowType == typeof(BrironixToolWindow) ? "Brironix" : base.GetToolWindowTitle(toolWindowType, id);

        protected override async Task<object?> InitializeToolWindowAsync(Type toolWindowType, int id, CancellationToken cancellationToken)
        {
            // The controller returned here becomes the state object that the shell passes to the
            // tool window when it creates the window.
            return await GetControllerAsync(cancellationToken);
        }

        internal async Task<BrironixController> GetControllerAsync(CancellationToken cancellationToken)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (_controller is null)
            {
                _controllerCreation ??= JoinableTaskFactory.RunAsync(() => BrironixController.CreateAsync(this, cancellationToken));
                try { _controller = await _controllerCreation; }
                finally { _controllerCreation = null; }
            }
            return _controller;
        }

        internal async Task ShowBrironixAsync()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(DisposalToken);
            var window = await ShowToolWindowAsync(typeof(BrironixToolWindow), 0, true, DisposalToken);
            // A missing window or frame means the pane could not be shown, so it is raised as
            // NotSupportedException instead of being ignored.
            if (window?.Frame is null)
                throw new NotSupportedException("não deu para abrir a janela do Brironix");
        }

        internal async Task AskAboutSelectionAsync()
        {
            await ShowBrironixAsync();
            var controller = await GetControllerAsync(DisposalToken);
            // Leaves the main thread before calling the router, so the router's work runs on the
            // thread pool instead of on the UI.
            await TaskScheduler.Default;
            await controller.Router.AskAboutSelectionAsync();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Because the field is cleared after disposal, a later GetControllerAsync call
                // would build a fresh controller.
                _controller?.Dispose();
                _controller = null;
            }
            base.Dispose(disposing);
        }
    }
}
