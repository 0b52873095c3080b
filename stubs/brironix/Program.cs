/*
 * STAND-IN for the Brironix engine (`brironix serve --stdio`), which cannot be had here. It is not
 * the engine: it speaks the same JSON-lines protocol as BrironixServeClient and BridgeRouter
 * expect, and answers from what it is sent (the prompt and its editor context), with no model.
 *
 * Requests:  {"id","type":"request","method","params"}
 * Responses: {"id","type":"response","ok",("result"|"error":{code,message})}
 * Events:    {"type":"event","event","session_id","data"}
 *
 * Prompts it understands besides plain text:
 *   write <path>: <text>   (or "escreva") asks to write the file, with a diff preview read from disk;
 *   ask <question>         (or "pergunte") asks a consent question with options;
 *   crash                  (or "caia") makes the process exit, as a crashed engine would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brironix.Stub
{
    internal sealed class Session
    {
        public string Id;
        public string ConversationId;
        public string Workspace;
        public string Model = "stub-model";
        public bool LiveControl;
        public CancellationTokenSource Turn;
        public readonly Dictionary<string, TaskCompletionSource<JObject>> Controls = new Dictionary<string, TaskCompletionSource<JObject>>();
    }

    internal sealed class ProtocolError : Exception
    {
        public readonly string Code;
        public ProtocolError(string code, string message) : base(message) { Code = code; }
    }

    internal static class Program
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private static readonly StreamWriter Out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        private static int _counter;

        private static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "serve")
            {
                Console.Error.WriteLine("stand-in do engine Brironix: use `brironix serve --stdio`");
                return 2;
            }
            Console.Error.WriteLine("stand-in do engine Brironix no ar (pid " + Environment.ProcessId + ")");
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                JObject request;
                try { request = JObject.Parse(line); }
                catch (JsonException) { Console.Error.WriteLine("linha inválida ignorada"); continue; }
                var id = (string)request["id"];
                try
                {
                    var result = Handle((string)request["method"] ?? string.Empty, request["params"] as JObject ?? new JObject());
                    Send(new JObject { ["id"] = id, ["type"] = "response", ["ok"] = true, ["result"] = result });
                }
                catch (ProtocolError e)
                {
                    Send(new JObject { ["id"] = id, ["type"] = "response", ["ok"] = false, ["error"] = new JObject { ["code"] = e.Code, ["message"] = e.Message } });
                }
            }
            Console.Error.WriteLine("stdin fechado; saindo");
            return 0;
        }

        private static void Send(JObject message)
        {
            lock (Out) Out.WriteLine(message.ToString(Formatting.None));
        }

        private static void Emit(Session s, string name, JObject data) =>
            Send(new JObject { ["type"] = "event", ["event"] = name, ["session_id"] = s.Id, ["data"] = data });

        private static string Need(JObject p, string key)
        {
            var value = (string)p[key];
            if (string.IsNullOrEmpty(value)) throw new ProtocolError("invalid_params", "falta " + key);
            return value;
        }

        private static Session Find(JObject p)
        {
            var id = Need(p, "session_id");
            lock (Gate)
                if (Sessions.TryGetValue(id, out var s)) return s;
            throw new ProtocolError("unknown_session", "sessão desconhecida: " + id);
        }

        private static JObject Handle(string method, JObject p)
        {
            switch (method)
            {
                case "health":
                    return new JObject
                    {
                        ["version"] = "0.0.0-stand-in",
                        ["capabilities"] = new JArray("session", "control", "editor_conflict", "live_control"),
                    };
                case "session.start":
                {
                    var s = new Session
                    {
                        Id = "sess-" + Interlocked.Increment(ref _counter),
                        ConversationId = (string)p["resume_conversation_id"] ?? "conv-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                        Workspace = (string)p["workspace"] ?? Directory.GetCurrentDirectory(),
                    };
                    lock (Gate) Sessions[s.Id] = s;
                    return new JObject { ["session_id"] = s.Id, ["conversation_id"] = s.ConversationId, ["model"] = s.Model };
                }
                case "session.send":
                {
                    var s = Find(p);
                    var message = Need(p, "message");
                    var context = p["context"] as JObject ?? new JObject();
                    var cts = new CancellationTokenSource();
                    lock (Gate)
                    {
                        if (s.Turn != null) throw new ProtocolError("session_busy", "um turno já está em curso");
                        s.Turn = cts;
                    }
                    if (Regex.IsMatch(message, @"^\s*(crash|caia)\b", RegexOptions.IgnoreCase))
                    {
                        Console.Error.WriteLine("pedido de queda: saindo com código 3");
                        Environment.Exit(3);
                    }
                    Task.Run(() => RunTurnAsync(s, message, context, cts.Token));
                    return new JObject { ["accepted"] = true };
                }
                case "session.cancel":
                {
                    var s = Find(p);
                    lock (Gate) s.Turn?.Cancel();
                    return new JObject { ["cancelled"] = true };
                }
                case "session.close":
                {
                    var s = Find(p);
                    lock (Gate) { s.Turn?.Cancel(); Sessions.Remove(s.Id); }
                    return new JObject { ["closed"] = true };
                }
                case "session.setModel":
                {
                    var s = Find(p);
                    s.Model = Need(p, "model");
                    return new JObject { ["model"] = s.Model };
                }
                case "control.response":
                {
                    var s = Find(p);
                    var requestId = Need(p, "request_id");
                    TaskCompletionSource<JObject> waiting;
                    lock (Gate)
                    {
                        if (!s.Controls.TryGetValue(requestId, out waiting))
                            throw new ProtocolError("unknown_request_id", "nenhum pedido " + requestId + " aberto");
                        s.Controls.Remove(requestId);
                    }
                    waiting.TrySetResult(p);
                    return new JObject();
                }
                case "live_control.enable":
                case "live_control.disable":
                {
                    var s = Find(p);
                    s.LiveControl = method == "live_control.enable";
                    var state = new JObject
                    {
                        ["enabled"] = s.LiveControl,
                        ["state"] = s.LiveControl ? "waiting" : "off",
                        ["controlled"] = false,
                    };
                    if (s.LiveControl) state["link"] = "brironix://live/" + s.Id;
                    Emit(s, "live_control.state", state);
                    return state;
                }
                default:
                    throw new ProtocolError("unknown_method", "método desconhecido: " + method);
            }
        }

        private static async Task RunTurnAsync(Session s, string message, JObject context, CancellationToken ct)
        {
            var started = DateTime.UtcNow;
            var tools = 0;
            var output = new StringBuilder();
            void Say(string text)
            {
                output.Append(text);
                Emit(s, "assistant.delta", new JObject { ["text"] = text });
            }
            try
            {
                Emit(s, "activity", new JObject { ["activity"] = "thinking", ["title"] = "Lendo o pedido", ["status"] = "running" });
                var firstLine = message.Split('\n')[0].Trim();
                Say("Recebi: \"" + firstLine + "\".");
                var active = (string)context["active_file"];
                if (!string.IsNullOrEmpty(active))
                    Say(" Arquivo ativo: " + Path.GetFileName(active) + " (" + ((string)context["language_id"] ?? "?") + ").");
                var selection = (string)context["selection"];
                if (!string.IsNullOrEmpty(selection))
                {
                    var range = context["selection_range"] as JObject;
                    Say(" Seleção" + (range != null ? " nas linhas " + range["start_line"] + "–" + range["end_line"] : string.Empty) +
                        ": \"" + (selection.Length > 60 ? selection.Substring(0, 60) + "…" : selection) + "\".");
                }
                if (context["files"] is JArray files && files.Count > 0) Say(" Conteúdo de " + files.Count + " arquivo(s) recebido.");
                Emit(s, "activity", new JObject { ["activity"] = "thinking", ["title"] = "Lendo o pedido", ["status"] = "done" });

                // The core glues its open-tabs block under the prompt: write and ask read the user's text alone.
                var tabs = message.IndexOf("\n\n[Open editor tabs]", StringComparison.Ordinal);
                var typed = tabs >= 0 ? message.Substring(0, tabs) : message;
                var write = Regex.Match(typed, @"^\s*(?:write|escreva)\s+(\S+?)\s*:\s?(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                var ask = Regex.Match(typed, @"^\s*(?:ask|pergunte)\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (write.Success)
                {
                    tools++;
                    await WriteAsync(s, write.Groups[1].Value, write.Groups[2].Value.Replace("\\n", "\n"), Say, ct);
                }
                else if (ask.Success)
                {
                    tools++;
                    await AskAsync(s, ask.Groups[1].Value.Trim(), Say, ct);
                }

                var inputTokens = (message.Length + context.ToString(Formatting.None).Length) / 4;
                Emit(s, "cost", new JObject { ["context_tokens"] = inputTokens, ["context_window"] = 200000, ["model"] = s.Model });
                Emit(s, "assistant.done", new JObject { ["stop_reason"] = "end_turn", ["model"] = s.Model });
                Finish(s, started, tools, inputTokens, output.Length / 4);
            }
            catch (OperationCanceledException)
            {
                Emit(s, "assistant.done", new JObject { ["stop_reason"] = "cancelled", ["model"] = s.Model });
                Finish(s, started, tools, 0, output.Length / 4);
            }
            catch (Exception e)
            {
                Emit(s, "error", new JObject { ["message"] = "o turno falhou: " + e.Message });
                Finish(s, started, tools, 0, 0);
            }
        }

        private static void Finish(Session s, DateTime started, int tools, int input, int output)
        {
            lock (Gate) s.Turn = null;
            Emit(s, "run.finished", new JObject
            {
                ["total_tools"] = tools,
                ["duration_ms"] = (long)(DateTime.UtcNow - started).TotalMilliseconds,
                ["tokens"] = new JObject { ["input_tokens"] = input, ["output_tokens"] = output },
            });
        }

        /// <summary>Opens a control request and waits for its control.response (or the turn's cancel).</summary>
        private static async Task<JObject> AskControlAsync(Session s, JObject data, CancellationToken ct)
        {
            var requestId = "ctl-" + Interlocked.Increment(ref _counter);
            data["request_id"] = requestId;
            var waiting = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (Gate) s.Controls[requestId] = waiting;
            Emit(s, "control_request", data);
            using (ct.Register(() =>
            {
                bool removed;
                lock (Gate) removed = s.Controls.Remove(requestId);
                if (removed) Emit(s, "control_cancelled", new JObject { ["request_id"] = requestId, ["reason"] = "turn_cancelled" });
                waiting.TrySetCanceled();
            }))
                return await waiting.Task;
        }

        private static async Task WriteAsync(Session s, string target, string text, Action<string> say, CancellationToken ct)
        {
            var path = Path.GetFullPath(Path.IsPathRooted(target) ? target : Path.Combine(s.Workspace, target));
            var exists = File.Exists(path);
            var bytes = exists ? File.ReadAllBytes(path) : null;
            var preview = new JObject
            {
                ["base_sha256"] = exists ? Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() : string.Empty,
                ["is_new_file"] = !exists,
                ["truncated"] = false,
                ["original_text"] = exists ? new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF') : string.Empty,
                ["new_text"] = text,
            };
            var toolId = "tool-" + Interlocked.Increment(ref _counter);
            var answer = await AskControlAsync(s, new JObject
            {
                ["subtype"] = "can_use_tool",
                ["tool_name"] = "write_file",
                ["is_write"] = true,
                ["target_path"] = path,
                ["summary"] = (exists ? "Alterar " : "Criar ") + target,
                ["risk"] = "medium",
                ["preview"] = preview,
            }, ct);
            var started = DateTime.UtcNow;
            if ((string)answer["decision"] != "allow")
            {
                var reason = (string)answer["reason"] ?? "denied";
                Emit(s, "tool.done", new JObject { ["id"] = toolId, ["tool_name"] = "write_file", ["status"] = "denied", ["reason"] = reason });
                say(" Não escrevi " + target + " (recusado: " + reason + ").");
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Emit(s, "tool.failed", new JObject { ["tool"] = "write_file" });
                say(" Não consegui escrever " + target + ": " + e.Message);
                return;
            }
            Emit(s, "tool.done", new JObject
            {
                ["id"] = toolId,
                ["tool_name"] = "write_file",
                ["status"] = "success",
                ["duration_ms"] = (long)(DateTime.UtcNow - started).TotalMilliseconds,
            });
            say(" Escrevi " + target + " (" + text.Length + " caracteres).");
        }

        private static async Task AskAsync(Session s, string question, Action<string> say, CancellationToken ct)
        {
            var answer = await AskControlAsync(s, new JObject
            {
                ["subtype"] = "ask_user",
                ["tool_name"] = "ask_user",
                ["summary"] = question,
                ["risk"] = "low",
                ["question"] = question,
                ["consent"] = new JObject
                {
                    ["capability_label"] = question,
                    ["options"] = new JArray(
                        new JObject { ["id"] = "allow_once", ["label"] = "Permitir uma vez" },
                        new JObject { ["id"] = "allow_always", ["label"] = "Permitir sempre" },
                        new JObject { ["id"] = "deny", ["label"] = "Negar" }),
                },
            }, ct);
            var choice = (string)answer["answer"];
            say(string.IsNullOrEmpty(choice) ? " Sem resposta à pergunta." : " Resposta: " + choice + ".");
        }
    }
}
