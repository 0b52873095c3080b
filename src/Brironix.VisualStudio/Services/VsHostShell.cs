/*
 * The IDE shell as the router sees it: clipboard, the Brironix options page, the external browser,
 * a yes/no message box and the current color theme (light or dark, with a few CSS variables the
 * panel page reads).
 */
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Services
{
    /// <summary>
    /// Implements IHostShell on top of the package, and every member except OpenLinkAsync switches
    /// to the main thread before it touches the IDE.
    /// </summary>
    internal sealed class VsHostShell : IHostShell
    {
        private readonly AsyncPackage _package;

        public VsHostShell(AsyncPackage package) { _package = package; }

        public async Task CopyToClipboardAsync(string text)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // A null text is passed to the clipboard as an empty string instead of as null.
            System.Windows.Clipboard.SetText(text ?? string.Empty);
        }

        public async Task OpenSettingsAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            _package.ShowOptionPage(typeof(BrironixOptionsPage));
        }

        public Task OpenLinkAsync(string url)
        {
            // O roteador só deixa passar http(s); o navegador padrão abre.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // Process.Start runs synchronously on the calling thread, so nothing is awaited and a
            // completed task is returned.
            return Task.CompletedTask;
        }

        public async Task<bool> ConfirmAsync(string message)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // OLEMSGDEFBUTTON_SECOND makes No the default button, so pressing Enter declines.
            var answer = VsShellUtilities.ShowMessageBox(_package, message, "Brironix",
                OLEMSGICON.OLEMSGICON_QUERY, OLEMSGBUTTON.OLEMSGBUTTON_YESNO, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND);
            // Any result other than IDYES gives false.
            return answer == (int)VSConstants.MessageBoxResult.IDYES;
        }

        public async Task<JObject> GetThemeAsync()
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            // The kind comes from Color.GetBrightness, which is (max + min) / 2 of the RGB
            // channels on a 0–1 scale: #1e1e1e gives about 0.12, which is dark, and #f5f5f5 gives
            // about 0.96, which is light.
            var background = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
            return new JObject
            {
                ["kind"] = background.GetBrightness() > 0.5f ? "light" : "dark",
                ["vars"] = new JObject
                {
                    ["--brx-bg"] = Css(background),
                    ["--brx-fg"] = Css(VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey)),
                    ["--brx-border"] = Css(VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBorderColorKey)),
                    ["--brx-accent"] = Css(VSColorTheme.GetThemedColor(EnvironmentColors.ControlLinkTextColorKey)),
                },
            };
        }

        /// <summary>
        /// Writes each channel as two lowercase hex digits and drops alpha, so R=30, G=30, B=30
        /// gives "#1e1e1e".
        /// </summary>
        private static string Css(Color c) => "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
    }
}
