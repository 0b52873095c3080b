/*
 * The Brironix tool window. It is created with the controller the package hands it as state,
 * hosts the panel page (Resources/panel.html) in WebView2, passes the page's web messages to the
 * router and, through AttachView, the router's messages to the page. An IDE theme change asks the
 * router to send the theme again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using Brironix.VisualStudio.Services;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Brironix.VisualStudio.ToolWindow
{
    [Guid(PackageGuids.ToolWindowString)]
    public sealed class BrironixToolWindow : ToolWindowPane
    {
        private readonly BrironixController _controller;
        private readonly WebView2 _web = new WebView2();

        // O shell passa aqui o estado devolvido por InitializeToolWindowAsync: o controlador.
        public BrironixToolWindow(object state) : base(null)
        {
            _controller = (BrironixController)state;
            Caption = "Brironix";
            Content = new Grid { Children = { _web } };
            VSColorTheme.ThemeChanged += OnThemeChanged;
            _controller.JoinableTaskFactory.RunAsync(InitializeWebAsync).FileAndForget("brironix/janela/webview");
        }

        private async Task InitializeWebAsync()
        {
            await _controller.JoinableTaskFactory.SwitchToMainThreadAsync();
            // A pasta padrão de dados do WebView2 fica ao lado do devenv.exe, onde não se escreve.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brironix", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(environment);
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;

            // Until ui.ready the router keeps its messages in the outbox, so attaching before the
            // page loads loses nothing.
            _controller.AttachView(PostToPageAsync);
            var page = Path.Combine(Path.GetDirectoryName(typeof(BrironixToolWindow).Assembly.Location)!, "Resources", "panel.html");
            _web.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
        }

        private async Task PostToPageAsync(string json)
        {
            await _controller.JoinableTaskFactory.SwitchToMainThreadAsync();
            _web.CoreWebView2?.PostWebMessageAsString(json);
        }

        private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { json = e.WebMessageAsJson; }
            // The router queues the message; its work leaves the UI thread.
            _controller.Router.HandleUiMessageAsync(json).FileAndForget("brironix/janela/mensagem");
        }

        private void OnThemeChanged(ThemeChangedEventArgs e)
        {
            _controller.Router.RefreshThemeAsync().FileAndForget("brironix/janela/tema");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                VSColorTheme.ThemeChanged -= OnThemeChanged;
                _web.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
