/*
 * Opens the engine session for the router: checks the engine's health and compatibility, takes
 * the workspace from the editor, starts (or resumes) the conversation and tells the panel about
 * the session, its models, its remote-control state and the ready state. Failures end in a status
 * the panel can act on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Bridge
{
    public sealed partial class BridgeRouter
    {
        /// <summary>
        /// Abre a sessão no engine já em execução. <paramref name="conversationId"/> null abre
        /// uma conversa nova; senão retoma aquela.
        /// </summary>
        private async Task EstablishSessionAsync(string conversationId)
        {
            CompatibilityReport compatibility;
            try
            {
                compatibility = new CompatibilityReport(await _client.HealthAsync().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                await SetStatusAsync("error", "O Brironix não respondeu à verificação de saúde.", ex.Message).ConfigureAwait(false);
                return;
            }
            Compatibility = compatibility;
            if (!compatibility.IsSupported)
            {
                await SetStatusAsync("update_required", "Este Brironix é antigo demais para a extensão; atualize o CLI.",
                    "faltam: " + string.Join(", ", compatibility.Missing)).ConfigureAwait(false);
                return;
            }

            _workspace = await _editor.GetWorkspaceFolderAsync().ConfigureAwait(false);

            SessionStartResult started;
            try
            {
                started = await _client.StartSessionAsync(new SessionStartRequest
                {
                    Workspace = _workspace,
                    Lang = _options.Lang,
                    ResumeConversationId = conversationId,
                }).ConfigureAwait(false);
            }
            catch (ServeProtocolException ex) when (ex.Code == "not_logged_in")
            {
                await SetStatusAsync("login_required", "Entre no Brironix (`brironix login`) e reinicie.", ex.Message).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                await SetStatusAsync("error", "Não deu para abrir a sessão do Brironix.", ex.Message).ConfigureAwait(false);
                return;
            }

            SessionId = started.SessionId;
            _conversationId = started.ConversationId;
            // Estados do processo publicados antes desta sessão deixam de valer.
            Interlocked.Increment(ref _sessionEpoch);
            _log.Info("[ponte] sessão " + started.SessionId + " (conversa " + started.ConversationId + ")" + (conversationId != null ? " retomada" : string.Empty));

            _lastSession = new JObject
            {
                ["type"] = "session",
                ["sessionId"] = started.SessionId,
                ["conversationId"] = started.ConversationId,
                ["resumed"] = conversationId != null,
                ["workspace"] = _workspace ?? string.Empty,
            };
            await PostAsync(_lastSession).ConfigureAwait(false);
            _lastModels = Models(started.Model);
            await PostAsync(_lastModels).ConfigureAwait(false);
            // A new session has a new remote control, off until the user turns it on.
            _lastRc = RcState(RcAvailable, false, string.Empty, false, null, null);
            await PostAsync(_lastRc).ConfigureAwait(false);
            await SetStatusAsync("ready", "Pronto.").ConfigureAwait(false);
        }
    }
}
