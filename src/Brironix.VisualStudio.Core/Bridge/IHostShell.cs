/*
 * The IDE shell port of the router: clipboard, settings page, links, confirmations and theme.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Bridge
{
    public interface IHostShell
    {
        Task CopyToClipboardAsync(string text);
        Task OpenSettingsAsync();
        Task OpenLinkAsync(string url);
        /// <summary>Pergunta sim/não ao usuário.</summary>
        Task<bool> ConfirmAsync(string message);
        /// <summary>{ kind: "light" | "dark", vars: { ... } }, ou null.</summary>
        Task<JObject> GetThemeAsync();
    }
}
