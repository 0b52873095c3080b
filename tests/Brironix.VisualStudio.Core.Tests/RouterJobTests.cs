/*
 * Walks the remaining BridgeRouter jobs one per test: cancelling a turn, attaching a selection to
 * the next prompt, switching models, enabling remote control, panel actions that reach the shell,
 * and restarting. Each test starts a ready session through RouterSessionTests.StartedAsync and
 * sends panel messages through Ui, which waits until the router's queue is empty. It then inspects
 * either the latest request the fake engine received for a method or the messages recorded by
 * FakeHost.
 */
using System.Linq;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Context;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    /// <summary>One test for each router job that the session and approval tests do not walk.</summary>
    public class RouterJobTests
    {
        private static async Task Ui(BridgeRouter router, JObject message)
        {
            // Draining after each message makes the effects of a panel message visible before the
            // assertions run; effects that depend on engine events still need Settle.
            await router.HandleUiMessageAsync(message.ToString());
            await router.Drain();
        }

        private static JObject Sent(FakeEngine engine, string method)
        {
            // Returns the params of the latest request for the method, under the same lock
            // FakeConnection uses when recording; if no such request was sent, Last throws and the
            // test fails.
            lock (engine.Requests) return (JObject)engine.Requests.Last(r => (string)r["method"] == method)["params"];
        }

        [Fact]
        public async Task CancelSendsSessionCancelAndClosesTheCancelledApproval()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            // This request has neither is_write nor a preview; it stays open until the
            // control_cancelled event, which must close its card with reason cancelled and leave
            // no pending control.
            engine.Emit("control_request", router.SessionId, new JObject { ["request_id"] = "r1", ["subtype"] = "can_use_tool", ["tool_name"] = "bash" });
            await RouterApprovalTests.Settle(router);
            // The card is not expected to close yet: the test closes it only through the engine's
            // control_cancelled event that follows.
            await Ui(router, new JObject { ["type"] = "turn.cancel" });
            Assert.Equal(router.SessionId, (string)Sent(engine, "session.cancel")["session_id"]);

            engine.Emit("control_cancelled", router.SessionId, new JObject { ["request_id"] = "r1", ["reason"] = "cancelled" });
            await RouterApprovalTests.Settle(router);
            var closed = host.OfType("approval.closed").Single();
            Assert.Equal("r1", (string)closed["requestId"]);
            Assert.Equal("cancelled", (string)closed["reason"]);
            Assert.Equal(0, router.PendingControlCount);
        }

        [Fact]
        public async Task AskAboutSelectionGoesWithTheNextPromptOnlyUntilCleared()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            host.Context = new EditorContextSnapshot { ActiveFile = "/ws/a.cs", SelectionText = "int x;", SelectionStartLine = 2, SelectionEndLine = 4 };
            await router.AskAboutSelectionAsync();
            Assert.Equal("a.cs:2–4", (string)host.OfType("context.pending").Last()["label"]);
            // Asking about the selection also prefills the composer with the default
            // SelectionPrompt from BridgeRouterOptions.
            Assert.Equal(new BridgeRouterOptions().SelectionPrompt, (string)host.OfType("composer.prefill").Single()["text"]);

            // The context moves to another file with no selection before the send, so any
            // selection that arrives must be the one captured when the question was asked.
            host.Context = new EditorContextSnapshot { ActiveFile = "/ws/b.cs" };
            await Ui(router, new JObject { ["type"] = "prompt.send", ["text"] = "explica" });
            Assert.Equal("int x;", (string)Sent(engine, "session.send")["context"]["selection"]);
            // After one send the pending context is gone, and the panel label is cleared to the
            // empty string.
            Assert.Equal("", (string)host.OfType("context.pending").Last()["label"]);

            host.Context = new EditorContextSnapshot { ActiveFile = "/ws/a.cs", SelectionText = "int y;", SelectionStartLine = 5, SelectionEndLine = 5 };
            await router.AskAboutSelectionAsync();
            // context.clear drops a captured selection before any prompt uses it, so the next send
            // carries no selection.
            await Ui(router, new JObject { ["type"] = "context.clear" });
            Assert.Equal("", (string)host.OfType("context.pending").Last()["label"]);
            host.Context = new EditorContextSnapshot { ActiveFile = "/ws/b.cs" };
            await Ui(router, new JObject { ["type"] = "prompt.send", ["text"] = "e agora?" });
            Assert.Null(Sent(engine, "session.send")["context"]["selection"]);
        }

        [Fact]
        public async Task ModelSetSendsSetModelAndPostsTheNewActiveModel()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            await Ui(router, new JObject { ["type"] = "model.set", ["model"] = "m2" });
            // model.set is expected to reach the engine as session.setModel for the current
            // session, and the next models message reports m2 as active.
            var sent = Sent(engine, "session.setModel");
            Assert.Equal(router.SessionId, (string)sent["session_id"]);
            Assert.Equal("m2", (string)sent["model"]);
            Assert.Equal("m2", (string)host.OfType("models").Last()["active"]);
        }

        [Fact]
        public async Task RemoteControlEnablesAndShowsRemoteTurns()
        {
            // This engine answers live_control.enable with an enabled, waiting state and a link,
            // and passes every other method to the shared scripted engine.
            var engine = new FakeEngine
            {
                Handle = (m, p) => m == "live_control.enable"
                    ? FakeEngine.Ok(new JObject { ["enabled"] = true, ["state"] = "waiting", ["link"] = "https://live/s" })
                    : RouterSessionTests.Engine(m, p),
            };
            var (router, _, host) = await RouterSessionTests.StartedAsync(engine);
            await Ui(router, new JObject { ["type"] = "rc.set", ["enable"] = true });
            Assert.Equal(router.SessionId, (string)Sent(engine, "live_control.enable")["session_id"]);
            var rc = host.OfType("rc.state").Last();
            Assert.True((bool)rc["enabled"]);
            Assert.Equal("https://live/s", (string)rc["link"]);

            // A user message with origin remote must appear in the transcript and also start a
            // turn marked remote, even though no prompt came from the panel.
            engine.Emit("user.message", router.SessionId, new JObject { ["origin"] = "remote", ["text"] = "do celular" });
            await RouterApprovalTests.Settle(router);
            Assert.Equal("do celular", (string)host.OfType("user.message").Single()["text"]);
            Assert.Equal("remote", (string)host.OfType("turn.started").Single()["origin"]);
        }

        [Fact]
        public async Task PanelActionsReachTheShellAndOtherSchemesAreRefused()
        {
            var (router, _, host) = await RouterSessionTests.StartedAsync();
            await Ui(router, new JObject { ["type"] = "link.open", ["url"] = "https://example.org/x" });
            // The file URL never reaches the shell; only the https link, the copy and the settings
            // request do, in that order, and the refusal is posted as a single error with code
            // link_refused.
            await Ui(router, new JObject { ["type"] = "link.open", ["url"] = "file:///etc/passwd" });
            await Ui(router, new JObject { ["type"] = "clipboard.copy", ["text"] = "copiado" });
            await Ui(router, new JObject { ["type"] = "settings.open" });
            Assert.Equal(new[] { "link:https://example.org/x", "copy:copiado", "settings" }, host.Shell);
            Assert.Equal("link_refused", (string)host.OfType("error").Single()["code"]);
        }

        [Fact]
        public async Task RestartStartsANewConversationAndResetsTheTranscript()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            // RestartAsync, unlike the panel's engine.restart, starts a fresh conversation: the
            // second session.start has no resume id, and the transcript is reset once.
            await router.RestartAsync();
            await router.Drain();
            Assert.Single(host.OfType("transcript.reset"));
            var starts = engine.Requests.Where(r => (string)r["method"] == "session.start").ToList();
            Assert.Equal(2, starts.Count);
            Assert.Null(starts[1]["params"]["resume_conversation_id"]);
            Assert.Equal("ready", router.State);
        }
    }
}
