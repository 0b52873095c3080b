/*
 * Runs the router with the real client, process launcher and binary resolver against an engine
 * executable built under stubs/brironix/bin, inside a fresh temporary workspace. The single test
 * walks a prompt sent with editor context, a file write that is allowed, a second write that is
 * denied, and a crash that must reach the panel as reconnecting. Prompt records how many messages
 * the panel held before a send, and WaitFor searches only the messages after that mark, so each
 * step reads only its own replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Binary;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Context;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    /// <summary>The router and the real client, launcher and resolver against the stubs/ engine.</summary>
    public class StubEngineTests
    {
        private static string StubBinary()
        {
            // The platform's executable file name is read from SystemBinaryEnvironment.
            var name = new SystemBinaryEnvironment("").ExecutableName;
            // Walks up from the test output folder to the first ancestor that has
            // stubs/brironix/bin, then picks the most recently written matching file in any
            // subfolder, so a fresh build wins over older ones. With no such folder anywhere, a
            // FileNotFoundException is thrown.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var bin = Path.Combine(dir.FullName, "stubs", "brironix", "bin");
                if (Directory.Exists(bin))
                    return Directory.GetFiles(bin, name, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
            }
            throw new FileNotFoundException("stubs/brironix não foi compilado");
        }

        private static async Task<JObject> WaitFor(FakeHost host, string type, int after)
        {
            // Polls up to 250 times at 40 ms, about ten seconds, and searches under the lock on
            // Posted because the router posts from other threads.
            for (var i = 0; i < 250; i++)
            {
                lock (host.Posted)
                {
                    var found = host.Posted.Skip(after).FirstOrDefault(m => (string)m["type"] == type);
                    if (found != null) return found;
                }
                await Task.Delay(40);
            }
            throw new TimeoutException("a tela não recebeu " + type);
        }

        private static async Task<int> Prompt(BridgeRouter router, FakeHost host, string text)
        {
            int mark;
            // The mark is taken before sending, so replies that arrive quickly are not missed.
            lock (host.Posted) mark = host.Posted.Count;
            await router.HandleUiMessageAsync(new JObject { ["type"] = "prompt.send", ["text"] = text }.ToString());
            return mark;
        }

        [Fact]
        public async Task PromptWriteDenyAndCrashAgainstTheStandIn()
        {
            // A unique folder per run keeps files from other runs out of the write checks; it is
            // deleted at the end only if the test gets that far.
            var workspace = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brx-ws-" + Guid.NewGuid().ToString("N"))).FullName;
            var host = new FakeHost { Workspace = workspace };
            var client = new BrironixServeClient(new ServeClientOptions
            {
                ResolveBinary = () => BinaryResolver.RequirePath(new SystemBinaryEnvironment(StubBinary())),
                WorkingDirectory = workspace,
                ReconnectBaseDelay = TimeSpan.FromMilliseconds(50),
            });
            using (var router = new BridgeRouter(client, host, host, host))
            {
                await router.HandleUiMessageAsync("{\"type\":\"ui.ready\"}");
                await router.Drain();
                Assert.Equal("ready", router.State);

                // The reply is expected to quote both the active file name and the selected text,
                // which shows that the context reached the engine together with the prompt.
                host.Context = new EditorContextSnapshot
                {
                    WorkspaceFolder = workspace,
                    ActiveFile = Path.Combine(workspace, "Program.cs"),
                    LanguageId = "csharp",
                    SelectionText = "Console.WriteLine(1);",
                    SelectionStartLine = 3,
                    SelectionEndLine = 3,
                };
                var mark = await Prompt(router, host, "o que faz isto?");
                await WaitFor(host, "assistant.done", mark);
                // The streamed assistant.delta pieces after the mark are joined into the whole
                // reply.
                var reply = string.Concat(host.Posted.Skip(mark).Where(m => (string)m["type"] == "assistant.delta").Select(m => (string)m["text"]));
                Assert.Contains("Program.cs", reply);
                Assert.Contains("Console.WriteLine(1);", reply);

                var file = Path.Combine(workspace, "novo.txt");
                mark = await Prompt(router, host, "write novo.txt: oi");
                var card = await WaitFor(host, "approval.request", mark);
                // novo.txt does not exist yet, so the card marks it as a new file; after allow the
                // file must hold oi.
                Assert.True((bool)card["isNewFile"]);
                await router.HandleUiMessageAsync(new JObject { ["type"] = "approval.respond", ["requestId"] = card["requestId"], ["decision"] = "allow" }.ToString());
                await WaitFor(host, "assistant.done", mark);
                Assert.Equal("oi", File.ReadAllText(file));

                mark = await Prompt(router, host, "write novo.txt: tchau");
                card = await WaitFor(host, "approval.request", mark);
                await router.HandleUiMessageAsync(new JObject { ["type"] = "approval.respond", ["requestId"] = card["requestId"], ["decision"] = "deny" }.ToString());
                await WaitFor(host, "assistant.done", mark);
                // After deny the file must still hold the earlier content.
                Assert.Equal("oi", File.ReadAllText(file));

                mark = await Prompt(router, host, "crash");
                // The crash must reach the panel as a reconnecting status; StopAsync then stops
                // the client before the router is disposed.
                var status = await WaitFor(host, "status", mark);
                Assert.Equal("reconnecting", (string)status["state"]);
                await client.StopAsync();
            }
            Directory.Delete(workspace, true);
        }
    }
}
