/*
 * The IDE shell for the example: clipboard, settings and links are printed on the console, a
 * confirmation is answered by the next line typed (s/y = yes), and the theme is a fixed dark one.
 */
using System;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Newtonsoft.Json.Linq;

namespace Brironix.Example
{
    internal sealed class ConsoleHostShell : IHostShell
    {
        private TaskCompletionSource<bool> _confirm;

        public Task CopyToClipboardAsync(string text)
        {
            Console.Error.WriteLine("[área de transferência] " + text);
            return Task.CompletedTask;
        }

        public Task OpenSettingsAsync()
        {
            Console.Error.WriteLine("[opções] Ferramentas > Opções > Brironix");
            return Task.CompletedTask;
        }

        public Task OpenLinkAsync(string url)
        {
            Console.Error.WriteLine("[link] " + url);
            return Task.CompletedTask;
        }

        public Task<bool> ConfirmAsync(string message)
        {
            var confirm = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _confirm = confirm;
            Console.Error.WriteLine("[confirmar] " + message + " (s/n)");
            return confirm.Task;
        }

        /// <summary>Answers a pending confirmation with <paramref name="line"/>; false when none waits.</summary>
        public bool TryAnswer(string line)
        {
            var confirm = System.Threading.Interlocked.Exchange(ref _confirm, null);
            if (confirm == null) return false;
            confirm.SetResult(line.StartsWith("s", StringComparison.OrdinalIgnoreCase) || line.StartsWith("y", StringComparison.OrdinalIgnoreCase));
            return true;
        }

        public Task<JObject> GetThemeAsync() => Task.FromResult(new JObject
        {
            ["kind"] = "dark",
            ["vars"] = new JObject { ["--brx-bg"] = "#1e1e1e", ["--brx-fg"] = "#d4d4d4", ["--brx-accent"] = "#3794ff" },
        });
    }
}
