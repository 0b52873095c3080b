/*
 * Runs a local engine as a child process and exchanges one JSON object per line with it.
 * StartAsync resolves and launches the binary, wraps the connection in a numbered Generation and
 * starts ReadLoopAsync, which passes each stdout line to HandleLine. RequestAsync registers a
 * Pending entry under a fresh id in the shared _pending map, writes under the generation's write
 * lock and awaits a completion. That completion is settled by a reply, a timeout, cancellation or
 * RejectPending. When a generation's output ends, OnGenerationEnded rejects its requests and
 * ScheduleReconnect relaunches after a growing delay until the attempt budget is spent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    /// <summary>
    /// Cliente do <c>brironix serve --stdio</c>: conexão por processo + serialização das escritas
    /// + IDs de pedido + correlação de respostas + assinantes por sessão + supervisão e reconexão.
    /// </summary>
    public sealed class BrironixServeClient : IDisposable
    {
        // --- estado de execução por geração de processo ---------------------------------
        //
        // CONTRATO DE HARDENING: um relançamento cria uma NOVA conexão. As escritas em curso no
        // processo antigo falham, as respostas que o antigo mandasse depois são jogadas fora (o id
        // saiu da correlação), a saída do antigo é ignorada e o gargalo de escrita é do novo — um
        // pedido nunca escreve num processo que já morreu, e o nada silencioso nunca acontece.
        private readonly ConcurrentDictionary<string, Pending> _pending = new ConcurrentDictionary<string, Pending>();
        /// <summary>
        /// Guards _current, the counters, _starting, _disposed, _reconnectCts and _state;
        /// StateChanged and event handlers are raised after it is released.
        /// </summary>
        private readonly object _gate = new object();
        private readonly ServeClientOptions _options;
        private readonly IBrironixLog _log;

        /// <summary>
        /// Null means no live process; each launch installs a new Generation object, and read and
        /// stderr handlers compare by reference to drop output from any replaced one.
        /// </summary>
        private Generation? _current;
        /// <summary>
        /// Incremented under _gate on each launch; the number only labels log lines.
        /// </summary>
        private int _generationCounter;
        /// <summary>
        /// Incremented with Interlocked and never reset, so ids stay unique across threads and
        /// across restarts of the process.
        /// </summary>
        private long _requestCounter;
        /// <summary>
        /// Consecutive reconnect attempts; reset to zero by RestartAsync and by any matched
        /// response in MarkHealthy, and compared with MaxReconnectAttempts in ScheduleReconnect.
        /// </summary>
        private int _reconnectAttempts;
        /// <summary>
        /// Belongs to the single pending delayed reconnect; Stop, Restart, Dispose and a new
        /// scheduling cancel it through CancelReconnectLocked.
        /// </summary>
        private CancellationTokenSource? _reconnectCts;
        /// <summary>
        /// Set while resolution and launch run outside the lock, so a concurrent StartAsync returns
        /// instead of launching a second process.
        /// </summary>
        private bool _starting;
        private bool _disposed;

        /// <summary>
        /// Arrays are replaced, never changed in place, so Dispatch can walk the array it read
        /// after releasing the lock while subscribers come and go; this map is locked on itself,
        /// not on _gate.
        /// </summary>
        private readonly Dictionary<string, Action<ServeEvent>[]> _sessionHandlers =
            new Dictionary<string, Action<ServeEvent>[]>();
        private ServeState _state = ServeState.Stopped;

        public BrironixServeClient(ServeClientOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Falls back to NullLog so _log is never null in the rest of the class.
            _log = options.Log ?? NullLog.Instance;
        }

        /// <summary>Todos os eventos recebidos. Atenção: este evento roda na thread de leitura do engine,
        /// uma por processo — silenciar ou segurar vira back-pressure.</summary>
        public event EventHandler<ServeEvent>? EventReceived;

        /// <summary>Estado do engine mudou.</summary>
        public event EventHandler<ServeStateChange>? StateChanged;

        public ServeState State { get { lock (_gate) return _state; } }
        public bool IsRunning { get { lock (_gate) return _current != null; } }
        public int PendingCount { get { return _pending.Count; } }
        public int ReconnectAttempts { get { lock (_gate) return _reconnectAttempts; } }
        /// <summary>
        /// Written only by HealthAsync after a successful health request, without taking _gate.
        /// </summary>
        public HealthResult? LastHealth { get; private set; }
        public int? ProcessId { get { lock (_gate) return _current?.Connection.ProcessId; } }
        public string? BinaryPath { get; private set; }

        /// <summary>Prazo de um método: o sobrescrito ou o padrão do ADR. Estoura vira
        /// <see cref="ServeTimeoutException"/> (código <c>TIMEOUT</c>) e o pedido sai da correlação.</summary>
        public TimeSpan TimeoutFor(string method)
        {
            TimeSpan t;
            // A per-method override wins: if MethodTimeouts maps "health" to 5 s,
            // TimeoutFor("health") is 5 s and every unmapped method gets DefaultRequestTimeout.
            return _options.MethodTimeouts.TryGetValue(method, out t) ? t : _options.DefaultRequestTimeout;
        }

        /// <summary>Sobe o <c>brironix serve --stdio</c> se ainda não estiver rodando. Se o binário não for
        /// encontrado, lança <see cref="BinaryUnavailableException"/> e marca o engine como indisponível.
        /// Retorna de imediato se o processo já está de pé ou outra thread já está iniciando.</summary>
        public Task StartAsync()
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(BrironixServeClient));
                // Returns an already completed task without waiting for the other thread's launch,
                // so the process may not be up yet when this returns.
                if (_current != null || _starting) return Task.FromResult(true);
                _starting = true;
            }
            try
            {
                SetState(ServeState.Starting, "subindo o Brironix");
                string binary;
                try { binary = _options.ResolveBinary(); }
                catch (BinaryUnavailableException e) { SetState(ServeState.Failed, e.Message); throw; }

                var spec = new ServeLaunchSpec
                {
                    FileName = binary,
                    Arguments = _options.Arguments,
                    WorkingDirectory = _options.WorkingDirectory,
                    Environment = _options.Environment,
                };
                IServeConnection connection;
                // Launch failures set Failed and rethrow; when this runs from the reconnect task,
                // its catch schedules the next attempt.
                try { connection = _options.Launcher.Launch(spec); }
                catch (Exception e)
                {
                    _log.Warn("[serve] o processo não subiu: " + e.Message);
                    SetState(ServeState.Failed, "o processo do Brironix não subiu: " + e.Message);
                    throw;
                }

                Generation gen;
                // Dispose can run while the launch happens outside the lock; checking _disposed
                // again under _gate tears the new process down instead of installing it.
                lock (_gate)
                {
                    gen = new Generation(++_generationCounter, connection);
                    if (_disposed)
                    {
                        connection.CloseInput();
                        connection.Kill();
                        connection.Dispose();
                        throw new ObjectDisposedException(nameof(BrironixServeClient));
                    }
                    _current = gen;
                }
                BinaryPath = binary;
                _log.Info(string.Format("[serve] processo {0} de pé: pid={1} binário={2} cwd={3}",
                    gen.Number, connection.ProcessId?.ToString() ?? "?", binary, _options.WorkingDirectory ?? "(herdado)"));

                // Stderr é trilha do motor: uma linha por mensagem, sem timestamp.
                connection.StderrLine += line =>
                {
                    if (IsCurrent(gen) && !string.IsNullOrWhiteSpace(line)) _log.Info("[engine] " + line);
                };

                SetState(ServeState.Running, "Brironix em execução");
                // The read loop starts only after the generation is current and the state is
                // Running; its task is discarded, and its end is reported through
                // OnGenerationEnded.
                _ = Task.Run(() => ReadLoopAsync(gen));
                return Task.FromResult(true);
            }
            finally
            {
                // Runs on success and on every throw above, so a failed launch does not leave
                // later starts blocked.
                lock (_gate) _starting = false;
            }
        }

        /// <summary>Relança mesmo que o processo esteja saudável. Erros dos pedidos pendentes em
        /// <see cref="ServeDisconnectedException"/> — o chamador reenvia. Sessões abertas no engine morrem
        /// com o processo: quem fala com a interface avisa o operador.</summary>
        public async Task RestartAsync(string reason)
        {
            Generation? old;
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(BrironixServeClient));
                // Cancels any delayed reconnect so its StartAsync does not race the one below.
                CancelReconnectLocked();
                old = _current;
                // Clearing _current before shutdown sends the old read loop's OnGenerationEnded
                // down its ignore branch, so no reconnect is scheduled for it.
                _current = null;
                _reconnectAttempts = 0;
            }
            _log.Info("[serve] reiniciando (" + reason + ")");
            if (old != null)
            {
                // Callers are failed now rather than after the shutdown grace period.
                RejectPending(old, new ServeDisconnectedException("o Brironix está reiniciando"));
                SetState(ServeState.Stopped, "reiniciando: " + reason, sessionsLost: true);
                await ShutdownAsync(old).ConfigureAwait(false);
            }
            // If this launch throws, the exception reaches the caller and no reconnect is
            // scheduled.
            await StartAsync().ConfigureAwait(false);
        }

        /// <summary>Encerramento limpo: fecha o stdin e espera o processo sair; estoura o prazo, mata.</summary>
        public async Task StopAsync()
        {
            Generation? old;
            bool reconnecting;
            lock (_gate)
            {
                reconnecting = _state == ServeState.Reconnecting;
                CancelReconnectLocked();
                old = _current;
                _current = null;
            }
            // After Dispose or a previous stop _current is already null, so this returns without
            // raising a state change; a delayed reconnect it cancelled still ends in Stopped.
            if (old == null)
            {
                if (reconnecting) SetState(ServeState.Stopped, "parado");
                return;
            }
            RejectPending(old, new ServeDisconnectedException("o Brironix foi parado"));
            SetState(ServeState.Stopped, "parado", sessionsLost: true);
            await ShutdownAsync(old).ConfigureAwait(false);
        }

        /// <summary>Descarta para sempre (Solução fechada). Síncrono e nunca lança — desligamento sujo.</summary>
        public void Dispose()
        {
            Generation? old;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                CancelReconnectLocked();
                old = _current;
                _current = null;
            }
            if (old != null)
            {
                RejectPending(old, new ServeDisconnectedException("o cliente do Brironix foi descartado"));
                // Not awaited because Dispose is synchronous; ShutdownAsync catches its own
                // failures and always disposes the connection.
                _ = ShutdownAsync(old);
            }
            // The third argument is sessionsLost, true only when a live process was discarded.
            SetState(ServeState.Stopped, "descartado", old != null);
        }

        private async Task ShutdownAsync(Generation gen)
        {
            try
            {
                // Closing stdin asks the engine to exit; WaitForExitAsync yields null when
                // ShutdownGrace passes first, which leads to Kill.
                gen.Connection.CloseInput();
                var code = await gen.Connection.WaitForExitAsync(_options.ShutdownGrace).ConfigureAwait(false);
                if (code == null)
                {
                    _log.Warn(string.Format("[serve] processo {0} não saiu em {1:0.#} s depois do fim do stdin — matando",
                        gen.Number, _options.ShutdownGrace.TotalSeconds));
                    gen.Connection.Kill();
                }
            }
            catch (Exception e)
            {
                // Any failure while closing or waiting also ends in Kill, and the finally disposes
                // the connection on every path.
                _log.Warn(string.Format("[serve] desligamento do processo {0}: {1}", gen.Number, e.Message));
                gen.Connection.Kill();
            }
            finally
            {
                gen.Connection.Dispose();
            }
        }

        private bool IsCurrent(Generation gen) { lock (_gate) return ReferenceEquals(_current, gen); }

        /// <summary>Lê linhas do stdout até o processo fechar e trata cada uma. Nenhuma exceção escapa —
        /// antes de este laço sair de vez, marca o fim da geração e começa a supervisão.</summary>
        private async Task ReadLoopAsync(Generation gen)
        {
            try
            {
                for (;;)
                {
                    string? line;
                    // Only these three exception types count as a closed stream; any other one
                    // leaves through the outer catch, and both routes reach OnGenerationEnded.
                    try { line = await gen.Connection.ReadLineAsync().ConfigureAwait(false); }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        _log.Warn(string.Format("[serve] leitura do processo {0} interrompida: {1}", gen.Number, e.Message));
                        break;
                    }
                    if (line == null) break;          // processo fechou o stdout — saiu
                    // Lines from a replaced generation are still read, which keeps its pipe
                    // drained, but are dropped.
                    if (IsCurrent(gen)) HandleLine(gen, line);
                }
            }
            catch (Exception e)
            {
                _log.Warn("[serve] laço de leitura caiu: " + e.Message);
            }

            int? exitCode = null;
            // Waits up to ShutdownGrace for the exit code; a failure or timeout leaves it null,
            // logged as unknown.
            try { exitCode = await gen.Connection.WaitForExitAsync(_options.ShutdownGrace).ConfigureAwait(false); }
            catch { }
            OnGenerationEnded(gen, exitCode);
        }

        private void OnGenerationEnded(Generation gen, int? exitCode)
        {
            lock (_gate)
            {
                // A generation that is no longer current was already handled by Stop, Restart or
                // Dispose, so it must not trigger a reconnect.
                if (!ReferenceEquals(_current, gen))
                {
                    _log.Info(string.Format("[serve] processo {0} antigo saiu (código {1}) — ignorado",
                        gen.Number, exitCode?.ToString() ?? "?"));
                    return;
                }
                _current = null;
            }
            var detail = "o processo do Brironix saiu (código " + (exitCode?.ToString() ?? "desconhecido") + ")";
            _log.Warn("[serve] " + detail);
            // Requests bound to this generation fail with the exit detail before the reconnect is
            // scheduled.
            RejectPending(gen, new ServeDisconnectedException(detail));
            gen.Connection.Dispose();
            ScheduleReconnect(detail);
        }

        // --- supervisão e reconexão ------------------------------------------------------

        private void ScheduleReconnect(string detail)
        {
            CancellationToken token = CancellationToken.None;
            TimeSpan delay = TimeSpan.Zero;
            int attempt = 0;
            ServeState target;
            lock (_gate)
            {
                if (_disposed) return;
                // With AutoReconnect off the engine just goes to Stopped, still reporting sessions
                // as lost.
                if (!_options.AutoReconnect) target = ServeState.Stopped;
                else if (_reconnectAttempts >= _options.MaxReconnectAttempts)
                {
                    target = ServeState.Failed;
                    detail += string.Format("; desisti depois de {0} tentativas", _options.MaxReconnectAttempts);
                }
                else
                {
                    _reconnectAttempts++;
                    attempt = _reconnectAttempts;
                    // The delay grows linearly: with a 2 s base, attempt 1 waits 2 s and attempt 3
                    // waits 6 s.
                    delay = TimeSpan.FromMilliseconds(_options.ReconnectBaseDelay.TotalMilliseconds * attempt);
                    // Cancels any previous delayed attempt so at most one reconnect task can still
                    // launch.
                    CancelReconnectLocked();
                    _reconnectCts = new CancellationTokenSource();
                    token = _reconnectCts.Token;
                    target = ServeState.Reconnecting;
                }
                // The state is stored under the same lock as the decision; handlers are raised
                // after release so they can call back into the client.
                _state = target;
            }
            if (target != ServeState.Reconnecting)
            {
                RaiseState(target, detail, sessionsLost: true);
                return;
            }
            RaiseState(ServeState.Reconnecting,
                string.Format("{0}; nova tentativa em {1:0.#} s ({2}/{3})", detail, delay.TotalSeconds, attempt, _options.MaxReconnectAttempts),
                sessionsLost: true);
            _ = Task.Run(async () =>
            {
                // Cancelling the token during the delay throws TaskCanceledException, which ends
                // this attempt quietly.
                try { await Task.Delay(delay, token).ConfigureAwait(false); }
                catch (TaskCanceledException) { return; }
                // Covers a cancellation that lands after the delay has already completed.
                if (token.IsCancellationRequested) return;
                // StartAsync returns at once if a process already exists or a start is in
                // progress.
                try { await StartAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { /* encerramento explícito */ }
                catch (Exception e)
                {
                    _log.Warn("[serve] reconexão falhou: " + e.Message);
                    // _reconnectAttempts was already raised for this attempt, so the next call
                    // either waits longer or gives up; only a matched response in MarkHealthy
                    // resets it.
                    ScheduleReconnect("a reconexão falhou: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Must be called with _gate held; callers are Restart, Stop, Dispose and
        /// ScheduleReconnect.
        /// </summary>
        private void CancelReconnectLocked()
        {
            if (_reconnectCts == null) return;
            try { _reconnectCts.Cancel(); } catch (ObjectDisposedException) { }
            _reconnectCts.Dispose();
            _reconnectCts = null;
        }

        private void SetState(ServeState state, string? detail = null, bool sessionsLost = false)
        {
            lock (_gate) _state = state;
            RaiseState(state, detail, sessionsLost);
        }

        private void RaiseState(ServeState state, string? detail, bool sessionsLost)
        {
            // A throwing subscriber is logged and swallowed so the state transition in progress
            // still finishes.
            try { StateChanged?.Invoke(this, new ServeStateChange(state, detail, sessionsLost)); }
            catch (Exception e) { _log.Warn("[serve] assinante de estado lançou: " + e.Message); }
        }

        // --- requisição/resposta ----------------------------------------------------------

        /// <summary>Envia um pedido e aguarda a resposta correlacionada pelo id. Resposta com <c>ok</c>
        /// verdadeiro devolve o <c>result</c>; <c>ok</c> falso vira <see cref="ServeProtocolException"/>.
        /// Cancelar ou estourar o prazo limpa a correlação — linha de pedido nunca presa.</summary>
        public async Task<JObject> RequestAsync(string method, JObject? parameters = null,
            TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            Generation gen;
            // The generation is captured once; the request stays bound to it even if a restart
            // installs another one before it finishes.
            lock (_gate) gen = _current!;
            if (gen == null) throw new ServeDisconnectedException("o Brironix não está em execução");
            cancellationToken.ThrowIfCancellationRequested();

            // Ids take the form "req-N"; for example the third request made by this client is
            // "req-3".
            var id = "req-" + Interlocked.Increment(ref _requestCounter);
            var request = new JObject { ["id"] = id, ["type"] = "request", ["method"] = method };
            if (parameters != null) request["params"] = parameters;
            var line = Json.Line(request);

            // Registered before writing so a reply that arrives right after the write can already
            // find its entry.
            var pending = new Pending(gen, method);
            _pending[id] = pending;
            // For session.send only the message length is logged, never its text.
            var frameInfo = method == "session.send"
                ? string.Format(" len={0}", (Json.Str(parameters, "message") ?? string.Empty).Length)
                : string.Empty;
            _log.Info("[serve] → " + method + " id=" + id + frameInfo);

            // An explicit timeout argument overrides TimeoutFor for this call only.
            var deadline = timeout ?? TimeoutFor(method);
            using (var timeoutCts = new CancellationTokenSource())
            using (cancellationToken.Register(() =>
            {
                Pending removed;
                // Cancellation takes the entry out and cancels the task; if a reply or timeout
                // removed it first, this does nothing.
                if (_pending.TryRemove(id, out removed)) 
                    removed.Completion.TrySetCanceled(cancellationToken);
            }))
            using (timeoutCts.Token.Register(() =>
            {
                Pending removed;
                // The timer's callback wins only if the entry is still present, then fails the
                // task with ServeTimeoutException.
                if (_pending.TryRemove(id, out removed))
                {
                    _log.Warn(string.Format("[serve] ← {0} id={1} PRAZO de {2:0.#} s estourado", method, id, deadline.TotalSeconds));
                    removed.Completion.TrySetException(new ServeTimeoutException(method, deadline));
                }
            }))
            {
                // A zero, negative or infinite deadline starts no timer, so the call waits for a
                // reply, cancellation or rejection.
                if (deadline > TimeSpan.Zero && deadline != Timeout.InfiniteTimeSpan)
                    timeoutCts.CancelAfter(deadline);

                // Serializes writes to stdin; if cancellation comes while waiting here, the
                // registration above has already removed and cancelled the entry.
                await gen.WriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { await gen.Connection.WriteLineAsync(line, cancellationToken).ConfigureAwait(false); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // Removed so a failed write does not leave an entry that nothing will ever
                    // answer.
                    _pending.TryRemove(id, out _);
                    throw new ServeDisconnectedException("não deu para escrever no Brironix (" + method + "): " + e.Message);
                }
                finally { gen.WriteLock.Release(); }

                // Awaited inside the using blocks so the timer and registrations stay live until
                // the task settles, then are disposed.
                return await pending.Completion.Task.ConfigureAwait(false);
            }
        }

        /// <summary>Trata uma linha recebida na geração em vigor. Linha inteira mas inválida é descartada
        /// com aviso — não há framing a preservar.</summary>
        private void HandleLine(Generation gen, string line)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) return;
            // A null result means the line was not a JSON object; only its length is logged.
            var message = Json.ParseObject(trimmed);
            if (message == null) { _log.Warn(string.Format("[serve] linha ilegível ({0} bytes)", trimmed.Length)); return; }
            var type = Json.Str(message, "type");

            if (type == "response")
            {
                var id = Json.Str(message, "id") ?? string.Empty;
                Pending pending;
                // An empty or unknown id belongs to a request already settled by timeout,
                // cancellation or rejection; such late replies are dropped, and only failures
                // carrying an error object are logged.
                if (id.Length == 0 || !_pending.TryRemove(id, out pending))
                {
                    if (!Json.Bool(message, "ok"))
                    {
                        var unmatchedError = Json.Obj(message, "error");
                        if (unmatchedError != null)
                            _log.Warn("[serve] erro sem pedido correspondente: " + Json.StrOr(unmatchedError, "code", "?"));
                    }
                    return;
                }
                // Any matched response, success or error, proves the engine is alive and refills
                // the reconnect budget.
                MarkHealthy();
                if (Json.Bool(message, "ok"))
                {
                    // A missing result becomes an empty JObject, so a successful call never yields
                    // null.
                    pending.Completion.TrySetResult(Json.Obj(message, "result") ?? new JObject());
                    return;
                }
                var error = ServeProtocolException.FromResponse(pending.Method, Json.Obj(message, "error"));
                _log.Info("[serve] ← " + pending.Method + " id=" + id + " erro " + error.Code);
                pending.Completion.TrySetException(error);
                return;
            }

            if (type == "event")
            {
                // A missing event name becomes empty; lines whose type is neither response nor
                // event fall through and are ignored.
                var evt = new ServeEvent(Json.StrOr(message, "event", string.Empty), Json.Str(message, "session_id"), Json.Obj(message, "data"));
                Dispatch(evt);
            }
        }

        private void MarkHealthy()
        {
            lock (_gate)
            {
                if (_reconnectAttempts > 0)
                    _log.Info(string.Format("[serve] o engine respondeu — orçamento de reconexão recarregado (era {0}/{1})",
                        _reconnectAttempts, _options.MaxReconnectAttempts));
                _reconnectAttempts = 0;
            }
        }

        /// <summary>Entrega um evento: a assinatura global primeiro (tudo), depois os assinantes da sessão.
        /// Exceção de assinante é registrada e engolida.</summary>
        private void Dispatch(ServeEvent evt)
        {
            // The global handler sees every event first, including those without a session id.
            try { EventReceived?.Invoke(this, evt); }
            catch (Exception e) { _log.Warn("[serve] assinante de evento lançou em " + evt.Name + ": " + e.Message); }
            if (evt.SessionId == null) return;
            Action<ServeEvent>[]? handlers;
            // The array read under the lock is used after release; replacing arrays in
            // SubscribeSession keeps it stable.
            lock (_sessionHandlers) _sessionHandlers.TryGetValue(evt.SessionId, out handlers);
            if (handlers == null) return;
            foreach (var handler in handlers)
            {
                try { handler(evt); }
                catch (Exception e) { _log.Warn("[serve] assinante da sessão lançou em " + evt.Name + ": " + e.Message); }
            }
        }

        private void RejectPending(Generation gen, Exception error)
        {
            // Works on a copy and touches only entries bound to the given generation; TryRemove
            // keeps a racing timeout or reply from settling the same entry twice.
            foreach (var entry in _pending.ToArray())
                if (ReferenceEquals(entry.Value.Generation, gen) && _pending.TryRemove(entry.Key, out var pending))
                    pending.Completion.TrySetException(error);
        }

        // --- sessões e métodos do protocolo ----------------------------------------------

        /// <summary>Assina os eventos de uma sessão. O retorno desassina.</summary>
        public IDisposable SubscribeSession(string sessionId, Action<ServeEvent> handler)
        {
            if (string.IsNullOrEmpty(sessionId)) throw new ArgumentException("sessão vazia", nameof(sessionId));
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            lock (_sessionHandlers)
            {
                Action<ServeEvent>[]? existing;
                _sessionHandlers.TryGetValue(sessionId, out existing);
                // Copy on write: a session with one handler gets a new two-element array rather
                // than an added slot.
                _sessionHandlers[sessionId] = (existing ?? new Action<ServeEvent>[0]).Concat(new[] { handler }).ToArray();
            }
            return new Unsubscriber(() =>
            {
                lock (_sessionHandlers)
                {
                    Action<ServeEvent>[] current;
                    if (!_sessionHandlers.TryGetValue(sessionId, out current)) return;
                    // Removal is by reference, so a delegate subscribed twice to one session is
                    // removed entirely by a single unsubscribe.
                    var remaining = current.Where(h => !ReferenceEquals(h, handler)).ToArray();
                    if (remaining.Length == 0)
                    {
                        // The key is dropped when its last handler goes, so Dispatch finds no
                        // entry for that session.
                        _sessionHandlers.Remove(sessionId);
                        return;
                    }
                    _sessionHandlers[sessionId] = remaining;
                }
            });
        }

        public async Task<HealthResult> HealthAsync(CancellationToken cancellationToken = default)
        {
            // LastHealth changes only when the request succeeds; an exception leaves the previous
            // value.
            var health = HealthResult.Parse(await RequestAsync("health", null, null, cancellationToken).ConfigureAwait(false));
            LastHealth = health;
            return health;
        }

        public async Task<SessionStartResult> StartSessionAsync(SessionStartRequest request, CancellationToken cancellationToken = default)
        {
            return SessionStartResult.Parse(await RequestAsync("session.start", request.ToParams(), null, cancellationToken).ConfigureAwait(false));
        }

        public Task<JObject> SendAsync(SessionSendRequest request, CancellationToken cancellationToken = default)
        {
            return RequestAsync("session.send", request.ToParams(), null, cancellationToken);
        }

        public Task<JObject> CancelSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        {
            return RequestAsync("session.cancel", new JObject { ["session_id"] = sessionId }, null, cancellationToken);
        }

        public Task<JObject> CloseSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        {
            return RequestAsync("session.close", new JObject { ["session_id"] = sessionId }, null, cancellationToken);
        }

        public Task<JObject> RespondControlAsync(ControlResponse response, CancellationToken cancellationToken = default)
        {
            return RequestAsync("control.response", response.ToParams(), null, cancellationToken);
        }

        private sealed class Pending
        {
            public readonly Generation Generation;
            public readonly string Method;
            /// <summary>
            /// RunContinuationsAsynchronously keeps callers' continuations off the read loop thread
            /// and out of the timeout and cancellation callbacks that complete this task.
            /// </summary>
            public readonly TaskCompletionSource<JObject> Completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Pending(Generation generation, string method) { Generation = generation; Method = method; }
        }

        /// <summary>Conexão de um relançamento: nada aqui é compartilhado com a geração anterior.</summary>
        private sealed class Generation
        {
            /// <summary>
            /// Used only to label log lines about this process.
            /// </summary>
            public readonly int Number;
            public readonly IServeConnection Connection;
            /// <summary>Serializa as escritas no stdin.</summary>
            public readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1, 1);
            public Generation(int number, IServeConnection connection) { Number = number; Connection = connection; }
        }

        /// <summary>Resultado de assinar uma sessão: <c>Dispose</c> desassina (idempotente).</summary>
        private sealed class Unsubscriber : IDisposable
        {
            private Action? _action;
            public Unsubscriber(Action action) { _action = action; }
            /// <summary>
            /// Exchange hands the action to only one caller, so repeated or concurrent Dispose
            /// calls unsubscribe once.
            /// </summary>
            public void Dispose() { Interlocked.Exchange(ref _action, null)?.Invoke(); }
        }
    }

    /// <summary>Um evento do engine, ligado a uma sessão quando traz <c>session_id</c>.</summary>
    public sealed class ServeEvent
    {
        public string Name { get; }
        public string? SessionId { get; }
        public JObject Data { get; }
        public ServeEvent(string name, string? sessionId, JObject? data)
        {
            Name = name ?? string.Empty;
            // An empty session_id becomes null so Dispatch skips the per-session handlers for it.
            SessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId;
            // Data is never null, so handlers can read fields without checking.
            Data = data ?? new JObject();
        }
        public override string ToString() { return Name + " (sessão " + (SessionId ?? "-") + ")"; }
    }
}
