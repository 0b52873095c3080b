/*
 * Covers how BridgeRouter opens a session when the panel sends ui.ready, and what it does on
 * restart, reconnect, a login error and an engine that lacks a capability. Engine is the shared
 * scripted engine: health advertises four capabilities, session.start creates a numbered
 * conversation or resumes the requested one, and every other method succeeds with an empty result.
 * StartedAsync wires a FakeEngine, a client from ServeClientTests.NewClient and one FakeHost into
 * a router, and returns once the start queued by ui.ready has drained, so the other router test
 * classes reuse it.
 */
using System.Linq;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class RouterSessionTests
    {
        /// <summary>
        /// The counter is shared by every test in the run and incremented atomically, so
        /// conversation ids stay distinct even when tests run at the same time.
        /// </summary>
        private static int _conversations;

        /// <summary>Engine that opens sessions and numbers the conversations it creates.</summary>
        internal static JObject Engine(string method, JObject p)
        {
            switch (method)
            {
                case "health":
                    return FakeEngine.Ok(new JObject { ["version"] = "9.9", ["capabilities"] = new JArray("session", "control", "editor_conflict", "live_control") });
                case "session.start":
                    // A resume id is echoed back unchanged; otherwise the next counter value gives
                    // c1, c2 and so on. The session id is s- followed by the conversation id, for
                    // example s-c1.
                    var conversation = (string)p["resume_conversation_id"] ?? "c" + System.Threading.Interlocked.Increment(ref _conversations);
                    return FakeEngine.Ok(new JObject { ["session_id"] = "s-" + conversation, ["conversation_id"] = conversation, ["model"] = "m1" });
                default:
                    return FakeEngine.Ok(new JObject());
            }
        }

        internal static async Task<(BridgeRouter, FakeEngine, FakeHost)> StartedAsync(FakeEngine engine = null, bool autoReconnect = false)
        {
            // Without an engine argument, the scripted Engine answers every request.
            engine = engine ?? new FakeEngine { Handle = Engine };
            var host = new FakeHost();
            var router = new BridgeRouter(ServeClientTests.NewClient(engine, autoReconnect), host, host, host);
            // ui.ready is what triggers the first start, and Drain waits until that start has
            // finished.
            await router.HandleUiMessageAsync("{\"type\":\"ui.ready\"}");
            await router.Drain();
            return (router, engine, host);
        }

        /// <summary>
        /// Reduces the posted messages to the session flow. A status message becomes status:state,
        /// and rc.state becomes rc:available/enabled with its bools printed as True or False. Of
        /// the other messages, only session and models are kept.
        /// </summary>
        private static string[] Flow(FakeHost host) =>
            host.Posted.Select(m => (string)m["type"] == "status" ? "status:" + m["state"]
                    : (string)m["type"] == "rc.state" ? $"rc:{m["available"]}/{m["enabled"]}" : (string)m["type"])
                .Where(t => t.StartsWith("status:") || t.StartsWith("rc:") || t == "session" || t == "models").ToArray();

        [Fact]
        public async Task FirstStartOpensASession()
        {
            var (router, engine, host) = await StartedAsync();
            // ui.ready replays the remembered "starting" status and the default remote-control
            // state before the start posts its own.
            Assert.Equal(new[] { "rc:False/False", "status:starting", "session", "models", "rc:True/False", "status:ready" }, Flow(host).Skip(1));
            Assert.Equal("ready", router.State);
            var start = engine.Requests.First(r => (string)r["method"] == "session.start");
            Assert.Equal("/ws", (string)start["params"]["workspace"]);
            Assert.Null(start["params"]["resume_conversation_id"]);
            Assert.Equal("m1", (string)host.OfType("models").Last()["active"]);
            Assert.StartsWith("s-c", router.SessionId);
        }

        [Fact]
        public async Task RestartFromThePanelResumesTheConversation()
        {
            var (router, engine, host) = await StartedAsync();
            var conversation = (string)host.OfType("session").Last()["conversationId"];
            // engine.restart from the panel keeps the conversation, so the second start must carry
            // the first conversation id as its resume id.
            await router.HandleUiMessageAsync("{\"type\":\"engine.restart\"}");
            await router.Drain();
            var starts = engine.Requests.Where(r => (string)r["method"] == "session.start").ToList();
            Assert.Equal(2, starts.Count);
            Assert.Equal(conversation, (string)starts[1]["params"]["resume_conversation_id"]);
            Assert.Equal("ready", router.State);
        }

        [Fact]
        public async Task ReconnectReopensTheSameConversation()
        {
            var (router, engine, host) = await StartedAsync(autoReconnect: true);
            var conversation = (string)host.OfType("session").Last()["conversationId"];
            // The crash ends the connection's output; with autoReconnect the client relaunches and
            // the router is expected to reopen the session. The loop polls up to 100 times at 20
            // ms, about two seconds, for the second session.start.
            engine.Current.Crash();
            for (var i = 0; i < 100 && engine.Requests.Count(r => (string)r["method"] == "session.start") < 2; i++) await Task.Delay(20);
            await router.Drain();
            var starts = engine.Requests.Where(r => (string)r["method"] == "session.start").ToList();
            Assert.Equal(conversation, (string)starts[1]["params"]["resume_conversation_id"]);
            Assert.Equal("ready", router.State);
        }

        [Fact]
        public async Task NotLoggedInGivesLoginRequired()
        {
            // A not_logged_in error from session.start must leave the router in login_required
            // with no session id.
            var engine = new FakeEngine { Handle = (m, p) => m == "session.start" ? FakeEngine.Error("not_logged_in") : Engine(m, p) };
            var (router, _, _) = await StartedAsync(engine);
            Assert.Equal("login_required", router.State);
            Assert.Null(router.SessionId);
        }

        [Fact]
        public async Task EngineWithoutControlNeedsAnUpdate()
        {
            // Health lists only session and not control, so the router must stop at
            // update_required and never post a session.
            var engine = new FakeEngine { Handle = (m, p) => m == "health" ? FakeEngine.Ok(new JObject { ["capabilities"] = new JArray("session") }) : Engine(m, p) };
            var (router, _, host) = await StartedAsync(engine);
            Assert.Equal("update_required", router.State);
            Assert.Empty(host.OfType("session"));
        }
    }
}
