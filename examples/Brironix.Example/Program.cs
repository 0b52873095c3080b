/*
 * Example: starts the core as the extension's BrironixController does, with the real classes, and
 * plays Visual Studio's part on the console. Panel messages the router posts are printed to
 * stdout, one JSON line each; a JSON line typed on stdin goes to the router as the panel would
 * send it; other lines are editor commands:
 *   open <path>              open a file of the workspace and make it the active one
 *   select <first> <last>    select those lines (1-based) of the active file
 *   edit <path> <text>       put new text in the buffer without saving it (a dirty buffer)
 *   ask                      "ask about selection" (the editor's context menu command)
 *   restart                  restart the engine (the tool window's command)
 *   mode <Confirm|EditWithoutAsking>   the confirmation mode, as the options page's Apply sets it
 *   quit
 * Usage: Brironix.Example <workspace> [path of the brironix binary]
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Binary;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Protocol;
using Brironix.VisualStudio.Core.Util;

namespace Brironix.Example
{
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: Brironix.Example <pasta de trabalho> [caminho do brironix]");
                return 2;
            }
            var workspace = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(workspace);
            var binaryPath = args.Length > 1 ? Path.GetFullPath(args[1]) : string.Empty;

            var log = new ConsoleLog();
            var editor = new ConsoleEditorHost(workspace);
            var shell = new ConsoleHostShell();
            var clientOptions = new ServeClientOptions
            {
                ResolveBinary = () => BinaryResolver.RequirePath(new SystemBinaryEnvironment(binaryPath), log.Info),
                WorkingDirectory = workspace,
                Log = log,
            };
            using (var client = new BrironixServeClient(clientOptions))
            using (var router = new BridgeRouter(client, editor, shell, new ConsoleUi(), new BridgeRouterOptions
            {
                Lang = "pt",
                Mode = ConfirmationMode.Confirm,
            }, log))
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    // A pending confirmation takes the next line as its answer.
                    if (shell.TryAnswer(line)) continue;
                    // The router's queue runs the work; its tasks are not awaited here, so a
                    // confirmation asked from inside the queue can still read its answer.
                    if (line.StartsWith("{")) { _ = router.HandleUiMessageAsync(line); continue; }
                    var parts = line.Split(new[] { ' ' }, 3);
                    try
                    {
                        switch (parts[0])
                        {
                            case "open": editor.Open(parts[1]); break;
                            case "select": editor.Select(int.Parse(parts[1]), int.Parse(parts[2])); break;
                            case "edit": editor.Edit(parts[1], parts.Length > 2 ? parts[2].Replace("\\n", "\n") : string.Empty); break;
                            case "ask": _ = router.AskAboutSelectionAsync(); break;
                            case "restart": _ = router.RestartAsync(); break;
                            case "mode":
                                if (!Enum.TryParse(parts[1], out ConfirmationMode mode) || !Enum.IsDefined(typeof(ConfirmationMode), mode))
                                    throw new FormatException("modo desconhecido: " + parts[1] + " (Confirm ou EditWithoutAsking)");
                                router.Mode = mode;
                                break;
                            case "quit": await router.Drain(); return 0;
                            default: Console.Error.WriteLine("comando desconhecido: " + parts[0]); break;
                        }
                    }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is IOException)
                    {
                        Console.Error.WriteLine("[exemplo] " + e.Message);
                    }
                }
                await router.Drain();
                await client.StopAsync();
            }
            return 0;
        }
    }

    /// <summary>Log do core no stderr, separado das mensagens da tela.</summary>
    internal sealed class ConsoleLog : IBrironixLog
    {
        public void Info(string message) => Console.Error.WriteLine("[info] " + message);
        public void Warn(string message) => Console.Error.WriteLine("[aviso] " + message);
    }

    /// <summary>A tela: cada mensagem do roteador vira uma linha JSON no stdout.</summary>
    internal sealed class ConsoleUi : IUiChannel
    {
        public Task PostAsync(string json)
        {
            lock (this) Console.Out.WriteLine(json);
            return Task.CompletedTask;
        }
    }
}
