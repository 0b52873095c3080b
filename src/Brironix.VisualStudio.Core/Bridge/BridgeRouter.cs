/*
 * Routes traffic between the chat panel and the assistant service. JSON messages from the panel,
 * and events and state changes from the service, all go through one SerialQueue. Dispatch methods
 * turn them into control-protocol requests, IDE actions or panel messages. Every panel message
 * goes through PostAsync, which holds lines in a bounded outbox until the panel sends ui.ready;
 * the last status, session, models and remote-control state are then sent again. Approval requests
 * wait in a locked dictionary keyed by request id. Write approvals are checked against the editor
 * buffer and the disk, and files for allowed writes are reloaded when a turn or tool finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Editing;
using Brironix.VisualStudio.Core.Protocol;
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Bridge
{
    /// <summary>
    /// Ponte entre o serviço (o <c>brironix serve --json</c>) e a tela do Visual Studio.
    ///
    /// Direção serviço → tela: eventos do <see cref="BrironixServeClient"/> viram mensagens
    /// do vocabulário da tela (<c>assistant.delta</c>, <c>activity</c>, <c>tool</c>...),
    /// aprovações viram <c>approval.request</c>, e o estado do serviço vira <c>status</c>.
    ///
    /// Direção tela → serviço: mensagens do DOM viram ops do protocolo de controle
    /// (<c>session.send</c>, <c>control.respond</c>, <c>session.setModel</c>) ou ações da IDE
    /// (abrir o diff, abrir link, copiar, abrir as configurações).
    ///
    /// <para>
    /// A ponte não fala Visual Studio: tudo que a IDE oferece chega por interfaces. A ordem
    /// das mensagens é respeitada via <see cref="SerialQueue"/>.
    /// </para>
    /// </summary>
    public sealed partial class BridgeRouter : IDisposable
    {
        /// <summary>
        /// Its EventReceived and StateChanged events are subscribed in the constructor and
        /// unsubscribed in Dispose.
        /// </summary>
        private readonly BrironixServeClient _client;
        private readonly IEditorHost _editor;
        private readonly IHostShell _shell;
        private readonly IUiChannel _ui;
        private readonly BridgeRouterOptions _options;
        private readonly IBrironixLog _log;
        /// <summary>
        /// Panel messages, service events and service state changes are all queued here, so their
        /// handlers share the fields below through one queue.
        /// </summary>
        private readonly SerialQueue _queue;

        // Estado da tela: nada é postado antes do "ui.ready" (o navegador do painel ainda não
        // está pronto) e o último status é refeito quando a tela volta, ou o painel nasce em
        // "carregando" para sempre depois de um recarregamento.
        private bool _uiReady;
        /// <summary>
        /// Starts as a "starting" status, so a panel that sends ui.ready before any SetStatusAsync
        /// still gets a status, and State reads "starting".
        /// </summary>
        private JObject _lastStatus = Status("starting", "Iniciando o Brironix…", null, null);
        /// <summary>
        /// Holds lines serialized by PostAsync before ui.ready. Once it has _options.MaxOutbox
        /// entries, further lines are dropped without notice.
        /// </summary>
        private readonly List<string> _outbox = new List<string>();
        /// <summary>
        /// Guards _uiReady and _outbox together. A post can then never land in the outbox after
        /// OnUiReadyAsync has copied and cleared it.
        /// </summary>
        private readonly object _outboxGate = new object();

        // Sessão do serviço.
        private int _engineStarted;
        /// <summary>
        /// Read with Volatile.Read when a state change is raised and again when it is handled. A
        /// change captured under another value is dropped, unless it reports Running.
        /// </summary>
        private int _sessionEpoch;
        /// <summary>
        /// Set when the service goes into Reconnecting. The next Running state then reopens the
        /// session with _conversationId and clears the flag.
        /// </summary>
        private bool _resumeOnRunning;
        /// <summary>
        /// Fallback workspace folder for prompt snapshots, and the base that ResolvePath uses for
        /// relative write targets.
        /// </summary>
        private string _workspace;
        /// <summary>
        /// Conversation resumed by the Running handler and by RestartCoreAsync(resume: true).
        /// </summary>
        private string _conversationId;

        // Contexto montado quando o usuário confirma o menu de contexto
        // (consumido pelo próximo envio).
        private EditorContextSnapshot _pendingContext;

        // Último estado conhecido dos itens de UI que o host resume de uma vez só
        // (uma tela nova não faz o engine republicar tudo).
        private JObject _lastSession;
        /// <summary>
        /// Set by OnModelSetAsync from the model the service reports, and sent again on every
        /// ui.ready.
        /// </summary>
        private JObject _lastModels;
        /// <summary>
        /// Set when a session opens, and reset by DropSessionAsync. While it is null, ui.ready
        /// sends a default unavailable state.
        /// </summary>
        private JObject _lastRc;

        // Controles abertos no serviço e esperando a resposta: requestId -> info local.
        private readonly Dictionary<string, PendingControl> _pending = new Dictionary<string, PendingControl>(StringComparer.Ordinal);

        // Caminhos escritos pelo agente que precisam de recarga — adiada até o fim do turno.
        private readonly List<string> _pendingReloads = new List<string>();

        /// <summary>Cria o roteador. Os quatro primeiros argumentos são portos de VS.</summary>
        public BridgeRouter(BrironixServeClient client, IEditorHost editor, IHostShell shell, IUiChannel ui, BridgeRouterOptions options = null, IBrironixLog log = null)
        {
            // Each of the four IDE ports and the client is required. Options and log fall back to
            // defaults.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
            _shell = shell ?? throw new ArgumentNullException(nameof(shell));
            _ui = ui ?? throw new ArgumentNullException(nameof(ui));
            _options = options ?? new BridgeRouterOptions();
            _log = log ?? NullLog.Instance;
            // Receives exceptions that escape a queued job. It logs only the exception type and
            // message; nothing reaches the panel from here.
            _queue = new SerialQueue(ex => _log.Warn($"[ponte] {ex.GetType().Name}: {ex.Message}"));

            // Subscribing here means events can arrive before StartAsync. They are queued, and
            // their panel messages wait in the outbox until ui.ready.
            _client.EventReceived += OnServeEvent;
            _client.StateChanged += OnServeState;
        }

        /// <summary>Id da sessão no serviço, ou null enquanto ela não foi estabelecida/caiu.</summary>
        public string SessionId { get; private set; }

        /// <summary>Relatório de compatibilidade da última sessão estabelecida.</summary>
        public CompatibilityReport Compatibility { get; private set; }

        /// <summary>Modo de confirmação atual. O comando "Alternar modo" só muda isso.</summary>
        public ConfirmationMode Mode { get => _options.Mode; set => _options.Mode = value; }

        /// <summary>Último estado publicado para a tela (<c>starting</c>, <c>ready</c>, <c>error</c>...).</summary>
        public string State => Json.StrOr(_lastStatus, "state", "starting");

        /// <summary>Quantos controles abertos no serviço esperam a resposta desta IDE.</summary>
        public int PendingControlCount { get { lock (_pending) return _pending.Count; } }

        /// <summary>Espera a fila de mensagens esvaziar.</summary>
        public Task Drain() => _queue.Drain();

        // ------------------------------------------------------------------
        // Ponto de entrada da tela
        // ------------------------------------------------------------------

        /// <summary>
        /// Entrega a JSON de uma mensagem da tela para a ponte (enfileirada na ordem da chegada).
        /// Mensagens que não são objetos JSON válidos são ignoradas.
        /// </summary>
        public Task HandleUiMessageAsync(string json)
        {
            // A null payload becomes an empty string before parsing, so it takes the same ignored
            // path as any non-object JSON.
            var msg = Json.ParseObject(json ?? string.Empty);
            if (msg == null)
            {
                _log.Warn("[ponte] mensagem da tela ilegível");
                // A completed task is returned, so the caller sees no failure for an unreadable
                // message.
                return Task.FromResult(true);
            }
            // Parsing happens on the caller's thread; only the dispatch is queued.
            return _queue.Enqueue(() => DispatchUiAsync(msg));
        }

        /// <summary>Sobe o serviço e abre a sessão, como no primeiro carregamento do painel.</summary>
        public Task StartAsync() => _queue.Enqueue(StartIfNeededAsync);

        /// <summary>Reinicia o serviço com uma conversa nova.</summary>
        public Task RestartAsync() => _queue.Enqueue(() => RestartCoreAsync(resume: false));

        /// <summary>Usa a seleção atual do editor como contexto do próximo prompt.</summary>
        public Task AskAboutSelectionAsync() => _queue.Enqueue(AskAboutSelectionCoreAsync);

        /// <summary>Repropaga o tema da IDE (depois de mudar o tema do painel).</summary>
        public Task RefreshThemeAsync() => _queue.Enqueue(PostThemeAsync);

        // ------------------------------------------------------------------
        // Tela → serviço
        // ------------------------------------------------------------------

        private async Task DispatchUiAsync(JObject msg)
        {
            // A message with no type becomes an empty string and falls to the default branch,
            // which only logs it.
            var type = Json.StrOr(msg, "type", string.Empty);
            // Only a failed prompt.send marks its error as ending the turn. OnPromptSendAsync may
            // already have posted turn.started, and the panel must close that turn.
            var endsTurn = type == "prompt.send";
            try
            {
                switch (type)
                {
                    case "ui.ready":
                        await OnUiReadyAsync().ConfigureAwait(false);
                        break;
                    case "prompt.send":
                        await OnPromptSendAsync(msg).ConfigureAwait(false);
                        break;
                    case "turn.cancel":
                        // Throws no_session when no session is open. The catch below turns that
                        // into an error message for the panel.
                        await _client.CancelSessionAsync(RequireSession()).ConfigureAwait(false);
                        break;
                    case "model.set":
                        await OnModelSetAsync(msg).ConfigureAwait(false);
                        break;
                    case "approval.respond":
                        await OnApprovalRespondAsync(msg).ConfigureAwait(false);
                        break;
                    case "approval.resolveConflict":
                        await OnResolveConflictAsync(msg).ConfigureAwait(false);
                        break;
                    case "diff.open":
                        await OnDiffOpenAsync(msg).ConfigureAwait(false);
                        break;
                    case "rc.set":
                        await OnRcSetAsync(msg).ConfigureAwait(false);
                        break;
                    case "link.open":
                        await OnLinkOpenAsync(msg).ConfigureAwait(false);
                        break;
                    case "clipboard.copy":
                        await _shell.CopyToClipboardAsync(Json.Str(msg, "text") ?? string.Empty).ConfigureAwait(false);
                        break;
                    case "engine.restart":
                        await RestartCoreAsync(resume: true).ConfigureAwait(false);
                        break;
                    case "settings.open":
                        await _shell.OpenSettingsAsync().ConfigureAwait(false);
                        break;
                    case "context.clear":
                        await ClearPendingContextAsync().ConfigureAwait(false);
                        break;
                    default:
                        _log.Warn("[ponte] mensagem da tela desconhecida: " + type);
                        break;
                }
            }
            catch (BridgeException ex)
            {
                // Bridge and protocol errors carry their own code. Any exception not listed here
                // goes on to the queue's error callback and is only logged.
                await PostErrorAsync(ex.Message, ex.Code, endsTurn).ConfigureAwait(false);
            }
            catch (ServeProtocolException ex)
            {
                await PostErrorAsync(ex.Message, ex.Code, endsTurn).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ServeDisconnectedException || ex is ServeTimeoutException || ex is OperationCanceledException)
            {
                // Timeouts are reported with the code "timeout". Disconnects and cancellations are
                // both reported as "disconnected".
                await PostErrorAsync(ex.Message, ex is ServeTimeoutException ? "timeout" : "disconnected", endsTurn).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs each time the panel sends ui.ready, including after the panel reloads. The panel
        /// must then be rebuilt from remembered state, not from fresh engine events.
        /// </summary>
        private async Task OnUiReadyAsync()
        {
            List<string> queued;
            // The flag is set and the outbox is copied and cleared in one locked step. Posts made
            // from here on go straight to the panel.
            lock (_outboxGate)
            {
                _uiReady = true;
                queued = _outbox.ToList();
                _outbox.Clear();
            }

            // Order sent: theme, status, session, models, remote-control state, then the queued
            // lines, the pending selection chip and any open approvals.
            await PostThemeAsync().ConfigureAwait(false);
            // O status é repetido e o resto do estado também: a tela recém-recriada pode chegar
            // depois de um início que já aconteceu, e os itens que o host resume de uma vez
            // (sessão, modelos, RC) não serão republicados, porque nada mudou no engine.
            await PostAsync(_lastStatus).ConfigureAwait(false);
            if (_lastSession != null) await PostAsync(_lastSession).ConfigureAwait(false);
            if (_lastModels != null) await PostAsync(_lastModels).ConfigureAwait(false);
            // With no remembered state, the panel gets remote control as unavailable and disabled,
            // with no link or message.
            await PostAsync(_lastRc ?? RcState(false, false, string.Empty, false, null, null)).ConfigureAwait(false);
            // O que a fila guardou (mensagens que vieram antes do pronto e não foram de estado).
            var replayed = new HashSet<string> { "theme", "status", "session", "models", "rc.state" };
            foreach (var message in queued)
            {
                var json = Json.ParseObject(message);
                var type = Json.Str(json, "type");
                // A queued line whose type cannot be read is still posted as it is.
                if (type == null || !replayed.Contains(type)) await _ui.PostAsync(message).ConfigureAwait(false);
            }
            // A selection captured before the panel reloaded gets its label chip back.
            if (_pendingContext != null) await PostAsync(ContextPending(LabelOf(_pendingContext))).ConfigureAwait(false);
            // Controles ainda abertos no serviço são reapresentados à tela nova.
            foreach (var control in SnapshotPending())
                await PostApprovalRequestAsync(control).ConfigureAwait(false);
            // After the first start the Interlocked flag makes this a no-op, so a panel reload
            // does not start the service twice.
            await StartIfNeededAsync().ConfigureAwait(false);
        }

        private async Task OnPromptSendAsync(JObject msg)
        {
            // Whitespace-only text is rejected before the session check, so an empty prompt
            // reports empty_message even when no session is open.
            var text = Json.Str(msg, "text") ?? string.Empty;
            if (text.Trim().Length == 0) throw new BridgeException("empty_message", "mensagem vazia");
            var sessionId = RequireSession();

            // A selection chosen with the context command is used by exactly one prompt and then
            // cleared. Otherwise a fresh editor snapshot is taken.
            var fromPending = _pendingContext != null;
            EditorContextSnapshot snapshot;
            if (fromPending)
            {
                snapshot = _pendingContext;
                _pendingContext = null;
            }
            else
            {
                snapshot = await _editor.CaptureContextAsync().ConfigureAwait(false);
            }
            // Snapshots without a workspace folder get the one remembered for the session.
            if (string.IsNullOrEmpty(snapshot.WorkspaceFolder)) snapshot.WorkspaceFolder = _workspace;
            // Builds the context message and the text suffix appended to the prompt, using the
            // context options.
            var built = ContextBuilder.Build(snapshot, _options.Context);

            // O turno é anunciado na tela antes de qualquer chamada que possa falhar. Turnos
            // pedidos por outro cliente chegam do serviço como user.message de origem remote.
            if (fromPending)
                await PostAsync(ContextPending(string.Empty)).ConfigureAwait(false);
            // turn.started is posted before SendAsync can fail. DispatchUiAsync's error message
            // then carries endTurn=true, which lets the panel close this turn.
            await PostAsync(new JObject { ["type"] = "turn.started", ["origin"] = "local" }).ConfigureAwait(false);

            try
            {
                // The prompt is sent as the user's text followed by the built suffix, with the
                // structured context beside it.
                await _client.SendAsync(new SessionSendRequest
                {
                    SessionId = sessionId,
                    Message = text + built.PromptSuffix(),
                    Context = built.Message,
                }).ConfigureAwait(false);
            }
            catch (ServeProtocolException ex) when (ex.Code == "session_busy")
            {
                // session_busy is reported as a bridge error with a message saying a remote turn
                // is running; its code stays the same.
                throw new BridgeException("session_busy", "A sessão está num turno pedido pelo WebChat; espere ele terminar ou cancele.");
            }
        }

        private async Task OnModelSetAsync(JObject msg)
        {
            // The model name is trimmed before checking, so "  " is rejected as invalid_params.
            var model = (Json.Str(msg, "model") ?? string.Empty).Trim();
            if (model.Length == 0) throw new BridgeException("invalid_params", "modelo vazio");
            var sessionId = RequireSession();
            var result = await _client.RequestAsync("session.setModel", new JObject { ["session_id"] = sessionId, ["model"] = model }).ConfigureAwait(false);
            // The model the service returns wins over the one asked for. The list has that single
            // model and allowSelect is false.
            _lastModels = Models(Json.StrOr(result, "model", model));
            await PostAsync(_lastModels).ConfigureAwait(false);
        }

        private async Task OnDiffOpenAsync(JObject msg)
        {
            // A missing or unknown request id, or a request without a preview, both end in the
            // no_preview error.
            var control = FindPending(Json.Str(msg, "requestId"));
            if (control?.Request.Preview == null) throw new BridgeException("no_preview", "este pedido não tem diff para mostrar");
            await _editor.ShowDiffAsync(control.Request.Preview, control.Request.RequestId).ConfigureAwait(false);
        }

        private Task OnLinkOpenAsync(JObject msg)
        {
            var url = (Json.Str(msg, "url") ?? string.Empty).Trim();
            if (url.Length == 0 || url.Length > 2000 || Regex.IsMatch(url, @"[\s<>""'`]")
                || (!Regex.IsMatch(url, @"^https?://[^/\s]+", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(url, @"^mailto:[^\s]+@[^\s]+$", RegexOptions.IgnoreCase)))
                throw new BridgeException("link_refused", "link recusado");
            return _shell.OpenLinkAsync(url);
        }

        private async Task ClearPendingContextAsync()
        {
            // Posting an empty label tells the panel that no selection is waiting.
            _pendingContext = null;
            await PostAsync(ContextPending(string.Empty)).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs an open session and a health report that lists the live_control capability. With
        /// no compatibility report this is false.
        /// </summary>
        private bool RcAvailable => SessionId != null && (Compatibility?.Health.Has("live_control") ?? false);

        /// <summary>
        /// Answers with a new rc.state in every path: unavailable, refused with a reason, or the
        /// state the service reports.
        /// </summary>
        private async Task OnRcSetAsync(JObject msg)
        {
            var enable = Json.Bool(msg, "enable");
            if (!RcAvailable)
            {
                // No request is sent. The panel gets available=false with an explanation.
                _lastRc = RcState(false, false, string.Empty, false, null, "O controle remoto não está disponível nesta sessão.");
                await PostAsync(_lastRc).ConfigureAwait(false);
                return;
            }

            JObject reply;
            try
            {
                reply = await _client.RequestAsync(enable ? "live_control.enable" : "live_control.disable", new JObject { ["session_id"] = SessionId }).ConfigureAwait(false);
            }
            catch (ServeProtocolException ex) when (ex.Code == "live_control_unavailable")
            {
                // Recusas conhecidas viram mensagem de verdade na tela, junto do estado desligado.
                _lastRc = RcState(true, false, string.Empty, false, null, RcReason(ex.Reason, ex.Message));
                // A refusal keeps available=true but enabled=false, with a reason the user can act
                // on.
                await PostAsync(_lastRc).ConfigureAwait(false);
                return;
            }
            // When the reply has no link, the link from the previous state is kept, so toggling
            // does not lose it.
            _lastRc = RcState(true, Json.Bool(reply, "enabled"), Json.StrOr(reply, "state", string.Empty), Json.Bool(reply, "controlled"), Json.Str(reply, "link") ?? Json.Str(_lastRc, "link"), null);
            await PostAsync(_lastRc).ConfigureAwait(false);
        }

        // Mensagem acionavel para cada recusa conhecida do servico (a que chega e generica).
        private static string RcReason(string reason, string fallback)
        {
            // Known refusal codes get a message that says what to do. Unknown codes use the
            // exception message.
            switch (reason)
            {
                case "not_logged_in": return "Entre no Brironix (`brironix login`) para usar o controle remoto.";
                case "no_instance_id": return "Esta instalação ainda não tem identificação; rode `brironix login` de novo.";
                case "policy_denied": return "A política da sua organização não permite o controle remoto.";
                case "session_not_found": return "A sessão acabou; reabra a conversa.";
                default: return fallback;
            }
        }

        /// <summary>
        /// link and message are left out of the payload when they are empty.
        /// </summary>
        private static JObject RcState(bool available, bool enabled, string state, bool controlled, string link, string message)
        {
            var m = new JObject { ["type"] = "rc.state", ["available"] = available, ["enabled"] = enabled, ["state"] = state, ["controlled"] = controlled };
            if (!string.IsNullOrEmpty(link)) m["link"] = link;
            if (!string.IsNullOrEmpty(message)) m["message"] = message;
            return m;
        }

        /// <summary>
        /// Handles the user's answer on an approval card. Consent questions, plain tool uses and
        /// file writes each take their own path.
        /// </summary>
        private async Task OnApprovalRespondAsync(JObject msg)
        {
            var requestId = Json.Str(msg, "requestId") ?? string.Empty;
            var control = FindPending(requestId);
            if (control == null)
            {
                // An id that is no longer pending is closed as "unknown", so the panel can drop a
                // card whose control has gone away.
                await PostClosedAsync(requestId, "unknown").ConfigureAwait(false);
                return;
            }
            // The session id carried by the request is preferred. When it is empty, the current
            // session is used, which throws no_session if none is open.
            var sessionId = control.Request.SessionId.Length > 0 ? control.Request.SessionId : RequireSession();
            // True whenever the panel sent a string answer. Only the consent path below uses it.
            var hasAnswer = msg["answer"] != null && msg["answer"].Type == JTokenType.String;
            // Any decision other than "allow", including a missing one, is treated as deny.
            var decision = Json.Str(msg, "decision") == "allow" ? "allow" : "deny";

            if (control.Request.IsConsent)
            {
                // A string answer is sent as it is. Without one, allow becomes "allow_once" and
                // deny becomes an empty answer.
                var answer = hasAnswer ? Json.Str(msg, "answer") : decision == "allow" ? "allow_once" : string.Empty;
                await RespondAsync(control, ControlResponse.ConsentAnswer(sessionId, control.Request.RequestId, answer), false, "answered", answer).ConfigureAwait(false);
                return;
            }

            // Tool uses that are not writes get a plain allow or deny, with no conflict check.
            if (!control.Request.IsWrite)
            {
                var plain = decision == "allow" ? ControlResponse.Allow(sessionId, control.Request.RequestId) : ControlResponse.Deny(sessionId, control.Request.RequestId);
                await RespondAsync(control, plain, false, decision == "allow" ? "allowed" : "denied", null).ConfigureAwait(false);
                return;
            }

            // Aprovacao de escrita: um conflito com o editor bloqueia a aprovacao ate ser
            // resolvido; negar com conflito vira recusa por conflito de edicao.
            var verdict = await EvaluateAsync(control.Request.Preview, control.Path).ConfigureAwait(false);
            // The conflict is checked again at answer time, because the buffer or the disk may
            // have changed since the request arrived.
            control.Verdict = verdict;
            if (decision == "allow")
            {
                // A blocking conflict sends nothing to the service. The card gets an update with
                // the reason and the control stays pending.
                if (verdict.BlocksApproval)
                {
                    await PostApprovalUpdateAsync(control, busy: false, message: verdict.Message).ConfigureAwait(false);
                    return;
                }
                // allowedWrite=true makes RespondAsync prepare the editor first and queue the file
                // for reload.
                await RespondAsync(control, ControlResponse.Allow(sessionId, control.Request.RequestId), true, "allowed", null).ConfigureAwait(false);
            }
            else
            {
                // The denial is sent as an editor conflict when the panel names that reason or the
                // fresh verdict blocks. The compatibility flag is passed along with it.
                var deny = Json.Str(msg, "reason") == "editor_conflict" || verdict.BlocksApproval
                    ? ControlResponse.EditorConflict(sessionId, control.Request.RequestId, ExplainsConflict)
                    : ControlResponse.Deny(sessionId, control.Request.RequestId);
                await RespondAsync(control, deny, false, "denied", null).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Saves or discards the editor's unsaved changes for a write approval, then checks the
        /// conflict again so the card shows the new state.
        /// </summary>
        private async Task OnResolveConflictAsync(JObject msg)
        {
            var requestId = Json.Str(msg, "requestId") ?? string.Empty;
            var control = FindPending(requestId);
            if (control == null) { await PostClosedAsync(requestId, "unknown").ConfigureAwait(false); return; }
            // Only writes with a resolved path have a buffer to save or discard.
            if (control.Path == null || !control.Request.IsWrite)
            {
                await PostApprovalUpdateAsync(control, false, "Este pedido não tem arquivo aberto para salvar ou descartar.").ConfigureAwait(false);
                return;
            }
            var discard = Json.Str(msg, "action") == "discard";
            // The card is marked busy during the save, discard or confirmation dialog, and every
            // path below clears that flag again.
            await PostApprovalUpdateAsync(control, busy: true).ConfigureAwait(false);

            bool ok;
            if (discard)
            {
                // Discarding asks the user first. Declining only clears busy and leaves the
                // conflict as it was.
                if (!await _shell.ConfirmAsync("Descartar as alterações não salvas de " + System.IO.Path.GetFileName(control.Path) + "? (Ctrl+Z no editor desfaz)").ConfigureAwait(false))
                {
                    await PostApprovalUpdateAsync(control, false).ConfigureAwait(false);
                    return;
                }
                ok = await _editor.DiscardChangesAsync(control.Path).ConfigureAwait(false);
            }
            else
            {
                ok = await _editor.SaveAsync(control.Path).ConfigureAwait(false);
            }

            // Checked again whether or not the action worked. ConflictJson then clears the card's
            // conflict once nothing blocks.
            control.Verdict = await EvaluateAsync(control.Request.Preview, control.Path).ConfigureAwait(false);
            string message = null;
            // A failed action is reported first. A successful save can still leave a stale-on-disk
            // verdict, and an unverifiable verdict shows its own message.
            if (!ok)
                message = discard ? "Não deu para descartar as alterações do editor." : "Não deu para salvar o arquivo.";
            else if (!discard && control.Verdict.Kind == EditConflictKind.StaleOnDisk)
                // Salvo, mas o arquivo no disco ja nao e o que o agente usou: negar por
                // conflito de edicao faz o agente refazer sobre o arquivo atual.
                message = "Salvo. O arquivo mudou depois que o Brironix calculou a mudança: negue por conflito de edição para ele refazer sobre o arquivo atual.";
            else if (control.Verdict.Kind == EditConflictKind.Unverifiable)
                message = control.Verdict.Message;
            // Clears busy. When no branch above set a message, the update carries none.
            await PostApprovalUpdateAsync(control, false, message).ConfigureAwait(false);
        }

        /// <summary>
        /// False when no session has reported compatibility yet.
        /// </summary>
        private bool ExplainsConflict => Compatibility?.ExplainsEditorConflict ?? false;

        /// <summary>
        /// Sends a control response and closes the pending request. For allowed writes it calls
        /// BeforeExternalWriteAsync first. On any failure it calls AfterExternalWriteAsync again,
        /// so the editor is never left waiting for a write that will not happen.
        /// </summary>
        private async Task RespondAsync(PendingControl control, ControlResponse response, bool allowedWrite, string closeReason, string answer)
        {
            if (allowedWrite && control.Path != null) await _editor.BeforeExternalWriteAsync(control.Path).ConfigureAwait(false);
            try
            {
                await _client.RespondControlAsync(response).ConfigureAwait(false);
            }
            catch (ServeProtocolException ex) when (ex.Code == "unknown_request_id")
            {
                // O engine pode ter cancelado o controle (timeout/cancelled) logo depois da
                // resposta: o pedido é dado como expirado.
                RemovePending(control.Request.RequestId);
                // The service no longer knows this id, so the request is removed and closed as
                // "expired" instead of raising an error.
                if (allowedWrite && control.Path != null) await _editor.AfterExternalWriteAsync(control.Path).ConfigureAwait(false);
                await PostClosedAsync(control.Request.RequestId, "expired").ConfigureAwait(false);
                return;
            }
            catch
            {
                // Other failures undo the editor preparation and rethrow. The control stays
                // pending, so its card can be answered again.
                if (allowedWrite && control.Path != null) await _editor.AfterExternalWriteAsync(control.Path).ConfigureAwait(false);
                throw;
            }
            // Removed only after the service accepted the response, so a failed send leaves the
            // request findable.
            RemovePending(control.Request.RequestId);
            // The path is queued once and reloaded at the next turn or tool end. A path already
            // queued is not added twice.
            if (allowedWrite && control.Path != null) lock (_pendingReloads) { if (!_pendingReloads.Contains(control.Path)) _pendingReloads.Add(control.Path); }
            _log.Info($"[ponte] {control.Request.RequestId} → {closeReason}" + (response.Code == "editor_conflict" ? " (editor_conflict)" : string.Empty));
            await PostClosedAsync(control.Request.RequestId, closeReason, answer).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------
        // Serviço → tela
        // ------------------------------------------------------------------

        private async Task OnControlRequestAsync(ServeEvent evt)
        {
            // Requests without an id are ignored, because the panel and the service could not
            // match an answer to them.
            var request = ControlRequest.Parse(evt);
            if (request.RequestId.Length == 0) return;

            var control = new PendingControl { Request = request };
            if (request.IsWrite)
            {
                // Only writes get a path and a verdict. A relative target with no workspace
                // resolves to null.
                control.Path = ResolvePath(request.TargetPath);
                control.Verdict = await EvaluateAsync(request.Preview, control.Path).ConfigureAwait(false);
            }
            // Registered before posting, so an answer from the panel can always find it. A
            // repeated id replaces the earlier entry.
            lock (_pending) _pending[request.RequestId] = control;

            await PostApprovalRequestAsync(control).ConfigureAwait(false);
            // Auto-approval needs the EditWithoutAsking mode and a verdict that allows it. The
            // card is posted first and then closed by RespondAsync.
            if (request.IsWrite && _options.Mode == ConfirmationMode.EditWithoutAsking && control.Verdict != null && control.Verdict.CanAutoApprove)
            {
                // The request's own session id, else the current one, else an empty string.
                var sessionId = request.SessionId.Length > 0 ? request.SessionId : (SessionId ?? string.Empty);
                try
                {
                    await RespondAsync(control, ControlResponse.Allow(sessionId, request.RequestId), true, "allowed", null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failed auto-approval is only logged. If the response never reached the
                    // service, the card stays open for a manual answer.
                    _log.Warn($"[ponte] aprovação automática de {request.RequestId} falhou: {ex.Message}");
                }
            }
        }

        private async Task PostApprovalRequestAsync(PendingControl control)
        {
            var request = control.Request;
            var options = new JArray();
            // Structured consent options come first, and an empty label falls back to the id.
            // Without them, string entries of the raw "options" array are used as both id and
            // label.
            if (request.ConsentOptions.Count > 0)
            {
                foreach (var option in request.ConsentOptions)
                    options.Add(new JObject { ["id"] = option.Id, ["label"] = string.IsNullOrEmpty(option.Label) ? option.Id : option.Label });
            }
            else if (request.IsConsent)
            {
                // Opções sem estrutura: ids e rótulos soltos da mensagem crua.
                var raw = Json.Arr(request.Raw, "options");
                if (raw != null)
                    foreach (var item in raw.Where(t => t.Type == JTokenType.String))
                        options.Add(new JObject { ["id"] = (string)item, ["label"] = (string)item });
            }

            // risk is normalized: any value other than "low" or "high", such as a missing one,
            // becomes "medium".
            var message = new JObject
            {
                ["type"] = "approval.request",
                ["requestId"] = request.RequestId,
                ["subtype"] = request.IsConsent ? "ask_user" : "can_use_tool",
                ["toolName"] = request.ToolName,
                ["summary"] = request.Summary,
                ["risk"] = request.Risk == "low" || request.Risk == "high" ? request.Risk : "medium",
                ["path"] = control.Path ?? request.TargetPath ?? string.Empty,
                // Escrita sem preview (engine mais antigo): a tela mostra um aviso de que o
                // diff nao sera exibido.
                ["hasDiff"] = request.Preview != null,
                ["isNewFile"] = request.Preview?.IsNewFile ?? false,
                ["truncated"] = request.Preview?.Truncated ?? false,
                ["question"] = Json.Str(request.Raw, "question") ?? Json.Str(request.Consent, "capability_label") ?? string.Empty,
                ["options"] = options,
                ["conflict"] = ConflictJson(control.Verdict),
            };
            await PostAsync(message).ConfigureAwait(false);
            // The conflict field only carries blocking verdicts, so an unverifiable verdict's
            // message is sent as a follow-up update.
            if (control.Verdict != null && control.Verdict.Kind == EditConflictKind.Unverifiable)
                await PostApprovalUpdateAsync(control, false, control.Verdict.Message).ConfigureAwait(false);
        }

        /// <summary>
        /// Used for busy flags and messages on an open card. The conflict is always rebuilt from
        /// control.Verdict.
        /// </summary>
        private Task PostApprovalUpdateAsync(PendingControl control, bool busy, string message = null)
        {
            var update = new JObject
            {
                ["type"] = "approval.update",
                ["requestId"] = control.Request.RequestId,
                ["conflict"] = ConflictJson(control.Verdict),
                ["busy"] = busy,
            };
            if (!string.IsNullOrEmpty(message)) update["message"] = message;
            return PostAsync(update);
        }

        /// <summary>
        /// Returns null when there is no verdict or it does not block. DirtyBuffer is labelled
        /// "dirty"; every other blocking kind is labelled "divergent".
        /// </summary>
        private static JToken ConflictJson(EditConflictVerdict v)
        {
            if (v == null || !v.BlocksApproval) return JValue.CreateNull();
            return new JObject
            {
                ["kind"] = v.Kind == EditConflictKind.DirtyBuffer ? "dirty" : "divergent",
                ["message"] = v.Message,
            };
        }

        /// <summary>
        /// answer is included only when given, which happens only for consent answers.
        /// </summary>
        private Task PostClosedAsync(string requestId, string reason, string answer = null)
        {
            var closed = new JObject { ["type"] = "approval.closed", ["requestId"] = requestId, ["reason"] = reason };
            if (answer != null) closed["answer"] = answer;
            return PostAsync(closed);
        }

        /// <summary>Avalia o conflito de edição contra o buffer do editor e o arquivo no disco.</summary>
        private async Task<EditConflictVerdict> EvaluateAsync(DiffPreview preview, string path)
        {
            // The path is null for a write with no target, or one that could not be resolved
            // against the workspace.
            if (path == null)
                // Escrita sem caminho: o detector decide sem buffer nem disco.
                return EditConflictDetector.Evaluate(preview, null, EditorBufferSnapshot.NotOpen(), null);

            var buffer = await _editor.GetBufferAsync(path).ConfigureAwait(false);
            byte[] diskBytes = null;
            // A missing file leaves diskBytes null. IO and access errors are logged and also
            // treated as null, while any other exception propagates.
            try { if (System.IO.File.Exists(path)) diskBytes = System.IO.File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                _log.Warn("[ponte] leitura do disco para conferir conflito falhou: " + ex.Message);
            }
            return EditConflictDetector.Evaluate(preview, path, buffer, diskBytes);
        }

        /// <summary>
        /// After Dispose, events still raised by the client are dropped; otherwise they are queued
        /// behind panel messages.
        /// </summary>
        private void OnServeEvent(object sender, ServeEvent evt)
        {
            if (_disposed) return;
            _queue.Enqueue(() => HandleServeEventAsync(evt));
        }

        private async Task HandleServeEventAsync(ServeEvent evt)
        {
            // Events tagged with another session are dropped. Untagged events, and any event while
            // no session is open, pass.
            if (evt.SessionId != null && SessionId != null && evt.SessionId != SessionId) return;
            var d = evt.Data;
            switch (evt.Name)
            {
                case "control_request":
                    await OnControlRequestAsync(evt).ConfigureAwait(false);
                    break;

                case "control_cancelled":
                {
                    var cancelled = ControlCancelled.Parse(evt);
                    RemovePending(cancelled.RequestId);
                    // Only timeout, answered_remotely and cancelled are passed on. Any other
                    // reason is reported as "cancelled".
                    var reason = cancelled.Reason == "timeout" || cancelled.Reason == "answered_remotely" || cancelled.Reason == "cancelled"
                        ? cancelled.Reason
                        : "cancelled";
                    await PostClosedAsync(cancelled.RequestId, reason).ConfigureAwait(false);
                    break;
                }

                case "assistant.delta":
                    await PostAsync(new JObject { ["type"] = "assistant.delta", ["text"] = Json.Str(d, "text") ?? string.Empty }).ConfigureAwait(false);
                    break;

                case "assistant.done":
                    await PostAsync(new JObject { ["type"] = "assistant.done", ["stopReason"] = Json.StrOr(d, "stop_reason", "done"), ["model"] = Json.Str(d, "model") ?? string.Empty }).ConfigureAwait(false);
                    // End of the assistant reply: files written during the turn are reloaded now.
                    await FlushReloadsAsync().ConfigureAwait(false);
                    break;

                case "run.finished":
                 {
                    // Fim do turno: ferramentas, duração e tokens vêm da própria mensagem do serviço.
                    var summary = TurnSummary(d);
                    // turn.summary is skipped when the service reported no tools, duration or
                    // tokens.
                    if (summary.Length > 0) await PostAsync(new JObject { ["type"] = "turn.summary", ["text"] = summary }).ConfigureAwait(false);
                    break;
                 }

                case "activity":
                {
                    var kind = Json.StrOr(d, "activity", "activity");
                    var title = Json.Str(d, "title") ?? string.Empty;
                    // The key joins kind and title, so activity "search" with title "Foo" gets the
                    // key "search:Foo", and the same pair updates the same row.
                    await PostAsync(new JObject { ["type"] = "activity", ["key"] = kind + ":" + title, ["kind"] = kind, ["title"] = title, ["status"] = Json.Str(d, "status") ?? string.Empty }).ConfigureAwait(false);
                    break;
                }

                case "tool.done":
                    // Once a tool.done arrives, later tool.finished and tool.failed events no
                    // longer produce tool messages.
                    _sawToolDone = true;
                    await PostAsync(ToolMessage(
                        Json.StrOr(d, "id", string.Empty),
                        Json.StrOr(d, "tool_name", string.Empty),
                        Json.StrOr(d, "status", string.Empty),
                        Json.Long(d, "duration_ms"),
                        Json.Long(d, "exit_code"),
                        Json.Str(d, "error_class") ?? Json.Str(d, "reason"))).ConfigureAwait(false);
                    // Each finished tool flushes reloads, so files edited by that tool are
                    // refreshed without waiting for the turn to end.
                    await FlushReloadsAsync().ConfigureAwait(false);
                    break;

                case "tool.finished":
                case "tool.failed":
                    if (!_sawToolDone)
                        await PostAsync(ToolMessage("legacy-" + Guid.NewGuid().ToString("N").Substring(0, 8), Json.StrOr(d, "tool", string.Empty), evt.Name == "tool.finished" ? "success" : "failed", Json.Long(d, "duration_ms"), null, null)).ConfigureAwait(false);
                    await FlushReloadsAsync().ConfigureAwait(false);
                    break;

                case "cost":
                {
                    // Cost events without context_tokens post nothing. Window and model are added
                    // only when present.
                    var tokens = Json.Long(d, "context_tokens");
                    if (tokens == null) break;
                    var usage = new JObject { ["type"] = "usage", ["contextTokens"] = tokens.Value };
                    var window = Json.Long(d, "context_window");
                    if (window != null) usage["contextWindow"] = window.Value;
                    var model = Json.Str(d, "model");
                    if (model != null) usage["model"] = model;
                    await PostAsync(usage).ConfigureAwait(false);
                    break;
                }

                case "error":
                    // Engine errors always end the turn, and files already written are still
                    // reloaded.
                    await PostErrorAsync(Json.StrOr(d, "message", "erro sem mensagem"), "engine_error", true).ConfigureAwait(false);
                    await FlushReloadsAsync().ConfigureAwait(false);
                    break;

                case "user.message":
                    // Turno que outro cliente (o WebChat) pediu na mesma sessão: aqui ele vira
                    // o turno/mensagem do vocabulário do chat. Turnos deste host nascem no envio
                    // e não têm origem remote, então nenhum aparece dobrado.
                    if (Json.Str(d, "origin") != "remote") break;
                    // A remote prompt is shown as a user message first, then a remote turn is
                    // started.
                    await PostAsync(new JObject { ["type"] = "user.message", ["text"] = Json.Str(d, "text") ?? string.Empty, ["origin"] = "remote" }).ConfigureAwait(false);
                    await PostAsync(new JObject { ["type"] = "turn.started", ["origin"] = "remote" }).ConfigureAwait(false);
                    break;

                case "live_control.state":
                    // Mudança de estado do controle remoto (inclusive revogação).
                    _lastRc = RcState(available: true, enabled: Json.Bool(d, "enabled"), state: Json.StrOr(d, "state", string.Empty), controlled: Json.Bool(d, "controlled"), link: Json.Str(_lastRc, "link"), message: Json.Str(d, "reason") == "revoked" ? "O controle remoto foi revogado." : null);
                    // The previous link is kept. A "revoked" reason adds a message; any other
                    // reason clears it.
                    await PostAsync(_lastRc).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Tells whether the service sends tool.done, so the older tool events are not shown twice.
        /// </summary>
        private bool _sawToolDone;

        /// <summary>
        /// durationMs, exitCode and detail are only included when present.
        /// </summary>
        private static JObject ToolMessage(string id, string name, string status, long? durationMs, long? exitCode, string detail)
        {
            var message = new JObject { ["type"] = "tool", ["id"] = id, ["name"] = name, ["status"] = status };
            if (durationMs != null) message["durationMs"] = durationMs.Value;
            if (exitCode != null) message["exitCode"] = exitCode.Value;
            if (!string.IsNullOrEmpty(detail)) message["detail"] = detail;
            return message;
        }

        /// <summary>Resumo do fim de turno ("3 ferramentas · 4,2 s · 12400 tokens de entrada, 980 de saída"); vazio quando nada veio.</summary>
        internal static string TurnSummary(JObject d)
        {
            var parts = new List<string>();
            // With total_tools 0, duration_ms 2500 and tokens input 0 and output 50, this gives
            // "2,5 s · 0 tokens de entrada, 50 de saída". With nothing reported it gives "".
            var tools = Json.Long(d, "total_tools") ?? 0;
            if (tools > 0) parts.Add(tools == 1 ? "1 ferramenta" : $"{tools} ferramentas");
            // Duração ausente (0 ms) pula o trecho, nunca vira 0,0 s.
            var ms = Json.Long(d, "duration_ms") ?? 0;
            // Formatted with the invariant culture and then given a comma decimal, so 2500 ms
            // becomes "2,5 s" on any machine.
            if (ms > 0) parts.Add((ms / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " s");
            var tokens = Json.Obj(d, "tokens");
            var input = Json.Long(tokens, "input_tokens") ?? 0;
            var output = Json.Long(tokens, "output_tokens") ?? 0;
            if (input > 0 || output > 0) parts.Add($"{input} tokens de entrada, {output} de saída");
            return string.Join(" · ", parts);
        }

        private async Task FlushReloadsAsync()
        {
            string[] paths;
            // The list is copied and cleared under the lock. Paths added while this loop awaits
            // wait for the next flush.
            lock (_pendingReloads) { paths = _pendingReloads.ToArray(); _pendingReloads.Clear(); }
            foreach (var path in paths)
            {
                ReloadOutcome outcome;
                // A reload that throws is logged and counted as Failed, so one bad file does not
                // stop the others.
                try { outcome = await _editor.AfterExternalWriteAsync(path).ConfigureAwait(false); }
                catch (Exception ex) { _log.Warn("[ponte] recarga depois da escrita falhou: " + ex.Message); outcome = ReloadOutcome.Failed; }
                // O buffer tinha alterações humanas: o arquivo novo está no disco, mas o editor
                // não foi tocado — avisa no próprio bate-papo.
                if (outcome == ReloadOutcome.SkippedDirty)
                    await NoticeAsync("warn", System.IO.Path.GetFileName(path) + " foi alterado pelo Brironix, mas o editor tem alterações não salvas: não recarreguei para não perder o seu trabalho.").ConfigureAwait(false);
            }
        }

        // ------------------------------------------------------------------
        // Estado do serviço → tela
        // ------------------------------------------------------------------

        private void OnServeState(object sender, ServeStateChange change)
        {
            // The epoch is captured when the change is raised, not when the queue gets to it. This
            // is what lets the handler spot changes from an older session.
            if (_disposed) return;
            var epoch = Volatile.Read(ref _sessionEpoch);
            _queue.Enqueue(() => HandleServeStateAsync(change, epoch));
        }

        private async Task HandleServeStateAsync(ServeStateChange change, int epoch)
        {
            // Estados publicados antes de uma sessão mais nova são ignorados (exceto Running).
            if (epoch != Volatile.Read(ref _sessionEpoch) && change.State != ServeState.Running) return;
            // Any state not listed here, and changes from an older epoch other than Running, post
            // nothing.
            switch (change.State)
            {
                case ServeState.Reconnecting:
                    // Open controls are closed and the next Running reopens the same conversation.
                    await DropSessionAsync("o processo do Brironix caiu").ConfigureAwait(false);
                    _resumeOnRunning = true;
                    await SetStatusAsync("reconnecting", "O Brironix parou; tentando de novo…", change.Detail).ConfigureAwait(false);
                    break;

                case ServeState.Failed:
                    // The session is dropped only when the service says sessions were lost. A
                    // no_binary status is kept.
                    if (change.SessionsLost) await DropSessionAsync("o processo do Brironix caiu").ConfigureAwait(false);
                    // O "binário não encontrado" já levou o estado especializado; o genérico
                    // "não responde" não o sobrepõe.
                    if (State != "no_binary")
                        await SetStatusAsync("error", "O Brironix não está respondendo.", change.Detail).ConfigureAwait(false);
                    break;

                case ServeState.Running:
                    if (_resumeOnRunning)
                    {
                        _resumeOnRunning = false;
                        // Reopens the conversation remembered before the crash.
                        // EstablishSessionAsync does the session work.
                        await EstablishSessionAsync(_conversationId).ConfigureAwait(false);
                    }
                    break;

                case ServeState.Stopped:
                    // A stop without lost sessions leaves the session and the status as they are.
                    if (change.SessionsLost) await DropSessionAsync("o processo do Brironix foi parado").ConfigureAwait(false);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Inicializacao e sessao
        // ------------------------------------------------------------------

        private async Task StartIfNeededAsync()
        {
            // Only the first caller gets past this. A failed start keeps the flag set, so later
            // ui.ready messages do not retry and only a restart starts the service again.
            if (Interlocked.Exchange(ref _engineStarted, 1) != 0) return;
            await SetStatusAsync("starting", "Iniciando o Brironix…").ConfigureAwait(false);
            try
            {
                await _client.StartAsync().ConfigureAwait(false);
            }
            catch (BinaryUnavailableException ex)
            {
                // The no_binary status offers the settings and restart actions.
                await SetStatusAsync("no_binary", "O Brironix (CLI) não foi encontrado ou é antigo demais.", ex.Message).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                await SetStatusAsync("error", "O Brironix não subiu.", ex.Message).ConfigureAwait(false);
                return;
            }
            // The first start always opens a new conversation.
            await EstablishSessionAsync(null).ConfigureAwait(false);
        }

        private async Task RestartCoreAsync(bool resume)
        {
            // Marks the service as started, so a later ui.ready does not start it a second time.
            Interlocked.Exchange(ref _engineStarted, 1);
            // The conversation id is taken before the session is dropped, so a resume can still
            // use it.
            var resumeId = resume ? _conversationId : null;
            await DropSessionAsync("reinício").ConfigureAwait(false);
            await SetStatusAsync("starting", "Reiniciando o Brironix…").ConfigureAwait(false);
            // Cleared so that a Running change raised by this restart does not open a second
            // session.
            _resumeOnRunning = false;
            try
            {
                await _client.RestartAsync("pedido do host").ConfigureAwait(false);
            }
            catch (BinaryUnavailableException ex)
            {
                await SetStatusAsync("no_binary", "O Brironix (CLI) não foi encontrado ou é antigo demais.", ex.Message).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                await SetStatusAsync("error", "O Brironix não subiu.", ex.Message).ConfigureAwait(false);
                return;
            }
            // Only a fresh conversation clears the transcript; a resumed one keeps it.
            if (resumeId == null) await PostAsync(new JObject { ["type"] = "transcript.reset" }).ConfigureAwait(false);
            await EstablishSessionAsync(resumeId).ConfigureAwait(false);
        }

        /// <summary>
        /// Lista de modelos para o seletor a partir do modelo ativo do engine; a seleção
        /// fica desligada.
        /// </summary>
        private static JObject Models(string model) => new JObject
        {
            ["type"] = "models",
            ["models"] = string.IsNullOrEmpty(model) ? new JArray() : new JArray(new JObject { ["id"] = model, ["label"] = model }),
            ["active"] = model,
            ["allowSelect"] = false,
        };

        /// <summary>
        /// Returns early when there is neither a session nor a pending control, so repeated drops
        /// post nothing.
        /// </summary>
        private async Task DropSessionAsync(string reason)
        {
            if (SessionId == null && PendingControlCount == 0) return;
            SessionId = null;
            // Uma sessão nova tem conversa nova e remote control novo: o último estado conhecido
            // (e o "revogado" que ele poderia reaparecer na próxima tela) não vale mais.
            _lastSession = null;
            // Clearing the remembered remote-control state means a later ui.ready sends the
            // default unavailable state, not an old link or a "revoked" message.
            _lastRc = null;
            foreach (var control in SnapshotPending())
            {
                RemovePending(control.Request.RequestId);
                // Each open approval card is closed as "disconnected", and files already approved
                // are reloaded below.
                await PostClosedAsync(control.Request.RequestId, "disconnected").ConfigureAwait(false);
            }
            await FlushReloadsAsync().ConfigureAwait(false);
            _log.Info("[ponte] sessão encerrada: " + reason);
        }

        // ------------------------------------------------------------------
        // Contexto sob demanda (comando "Perguntar ao Brironix sobre a seleção")
        // ------------------------------------------------------------------

        private async Task AskAboutSelectionCoreAsync()
        {
            var snapshot = await _editor.CaptureContextAsync().ConfigureAwait(false);
            // Needs both a selection and an active file; otherwise the user gets an info notice
            // with how to use the command.
            if (!snapshot.HasSelection || string.IsNullOrEmpty(snapshot.ActiveFile))
            {
                await NoticeAsync("info", "Selecione um trecho de código no editor e use «Perguntar ao Brironix sobre a seleção».").ConfigureAwait(false);
                return;
            }
            // Files that SensitiveFiles flags never become pending context; only a warning notice
            // is shown.
            if (SensitiveFiles.IsSensitive(snapshot.ActiveFile))
            {
                await NoticeAsync("warn", "Este arquivo tem cara de segredo; a seleção não vai para o Brironix.").ConfigureAwait(false);
                return;
            }

            // The full file text is dropped from the stored snapshot, so the selection snapshot
            // travels without it.
            snapshot.ActiveFileText = null;
            _pendingContext = snapshot;
            await PostAsync(ContextPending(LabelOf(snapshot))).ConfigureAwait(false);
            // Fills the composer with the configured selection prompt and focuses it. The user
            // still sends it, and that send consumes the stored snapshot.
            await PostAsync(new JObject { ["type"] = "composer.prefill", ["text"] = _options.SelectionPrompt, ["focus"] = true }).ConfigureAwait(false);
        }

        private static string LabelOf(EditorContextSnapshot snapshot)
        {
            var file = System.IO.Path.GetFileName(snapshot.ActiveFile ?? string.Empty);
            var start = Math.Max(1, snapshot.SelectionStartLine);
            var end = Math.Max(start, snapshot.SelectionEndLine);
            return start == end ? $"{file}:{start}" : $"{file}:{start}–{end}";
        }

        private static JObject ContextPending(string label) => new JObject { ["type"] = "context.pending", ["label"] = label };

        // ------------------------------------------------------------------
        // Apoios
        // ------------------------------------------------------------------

        private string RequireSession()
        {
            // With no session, the error uses the current status message, so the user sees why,
            // for example the missing-binary text.
            if (SessionId != null) return SessionId;
            var message = Json.Str(_lastStatus, "message");
            throw new BridgeException("no_session", string.IsNullOrEmpty(message) ? "O Brironix ainda não abriu a sessão." : message);
        }

        private PendingControl FindPending(string requestId)
        {
            if (string.IsNullOrEmpty(requestId)) return null;
            // Null or empty ids match nothing, without taking the lock.
            lock (_pending) return _pending.TryGetValue(requestId, out var found) ? found : null;
        }

        private void RemovePending(string requestId)
        {
            lock (_pending) _pending.Remove(requestId);
        }

        private List<PendingControl> SnapshotPending()
        {
            // Returns a copy so callers can await while they walk it without holding the lock.
            lock (_pending) return _pending.Values.ToList();
        }

        private string ResolvePath(string path)
        {
            // Blank targets have no path. Rooted paths are normalized; relative ones are combined
            // with the workspace, or give null when there is none.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (System.IO.Path.IsPathRooted(path)) return System.IO.Path.GetFullPath(path);
                return _workspace != null ? System.IO.Path.GetFullPath(System.IO.Path.Combine(_workspace, path)) : null;
            }
            catch (Exception) { return null; }
        }

        private Task NoticeAsync(string level, string text) => PostAsync(new JObject { ["type"] = "notice", ["level"] = level, ["text"] = text });

        private Task PostErrorAsync(string message, string code, bool endTurn)
        {
            var error = new JObject { ["type"] = "error", ["message"] = message, ["endTurn"] = endTurn };
            // code is left out of the error when empty.
            if (!string.IsNullOrEmpty(code)) error["code"] = code;
            return PostAsync(error);
        }

        /// <summary>
        /// Builds a status message. no_binary offers settings and restart; update_required,
        /// login_required and error offer restart; other states get an empty actions list.
        /// </summary>
        private static JObject Status(string state, string message, string detail, string version)
        {
            var status = new JObject { ["type"] = "status", ["state"] = state, ["message"] = message };
            if (!string.IsNullOrEmpty(detail)) status["detail"] = detail;
            if (!string.IsNullOrEmpty(version)) status["version"] = version;
            var actions = new JArray();
            switch (state)
            {
                case "no_binary":
                    actions.Add("settings");
                    actions.Add("restart");
                    break;
                case "update_required":
                case "login_required":
                case "error":
                    actions.Add("restart");
                    break;
            }
            status["actions"] = actions;
            return status;
        }

        private Task SetStatusAsync(string state, string message, string detail = null)
        {
            // Every status is also remembered for replay on ui.ready. The version comes from the
            // client's last health report when it has one.
            _lastStatus = Status(state, message, detail, _client.LastHealth?.Version);
            _log.Info("[ponte] estado " + state);
            return PostAsync(_lastStatus);
        }

        private async Task PostThemeAsync()
        {
            JObject theme;
            // A failing or null theme is only logged or skipped, so the panel keeps its current
            // theme.
            try { theme = await _shell.GetThemeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn("[ponte] tema indisponível: " + ex.Message); return; }
            if (theme == null) return;

            // Any kind other than "light" is sent as "dark". The vars object is passed on
            // unchanged when present.
            var message = new JObject { ["type"] = "theme", ["kind"] = Json.Str(theme, "kind") == "light" ? "light" : "dark" };
            var vars = Json.Obj(theme, "vars");
            if (vars != null) message["vars"] = vars;
            await PostAsync(message).ConfigureAwait(false);
        }

        private Task PostAsync(JObject message)
        {
            // Serialized before the lock, so a queued line is a snapshot that later changes to the
            // JObject do not affect.
            var line = Json.Line(message);
            lock (_outboxGate)
            {
                if (!_uiReady)
                {
                    if (_outbox.Count < _options.MaxOutbox) _outbox.Add(line);
                    return Task.FromResult(true);
                }
            }
            // Posting happens outside the lock once the panel is ready.
            return _ui.PostAsync(line);
        }

        private bool _disposed;

        /// <summary>Cancela as assinaturas dos eventos do cliente.</summary>
        public void Dispose()
        {
            // Dispose only unsubscribes and can be called again safely; work already in the queue
            // still runs.
            if (_disposed) return;
            _disposed = true;
            _client.EventReceived -= OnServeEvent;
            _client.StateChanged -= OnServeState;
        }

        /// <summary>
        /// Local record of one open control. Path and Verdict are set only for write requests, and
        /// Path stays null when the target cannot be resolved.
        /// </summary>
        private sealed class PendingControl
        {
            public ControlRequest Request = new ControlRequest();
            public string Path;
            public EditConflictVerdict Verdict;
        }
    }
}
