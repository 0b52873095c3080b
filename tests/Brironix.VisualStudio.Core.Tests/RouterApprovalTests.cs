/*
 * Drives write approvals through BridgeRouter. The fake engine emits a control_request, the router
 * posts an approval.request card to the panel, and either a panel approval.respond or the
 * confirmation mode produces the control.response sent back to the engine. Sessions come from
 * RouterSessionTests.StartedAsync, and Settle gives the emitted event time to be read before the
 * router's queue is drained.
 */
using System.Linq;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Bridge;
using Brironix.VisualStudio.Core.Editing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class RouterApprovalTests
    {
        /// <summary>
        /// The request writes a new file a.txt with an empty base hash; the card is expected to
        /// show the relative path resolved against the workspace, as /ws/a.txt.
        /// </summary>
        private static JObject WriteRequest(string id) => new JObject
        {
            ["request_id"] = id,
            ["subtype"] = "can_use_tool",
            ["tool_name"] = "write_file",
            ["is_write"] = true,
            ["target_path"] = "a.txt",
            ["preview"] = new JObject { ["base_sha256"] = "", ["is_new_file"] = true, ["original_text"] = "", ["new_text"] = "x" },
        };

        internal static async Task Settle(BridgeRouter router)
        {
            // The delay gives the connection reader time to hand the emitted line to the router;
            // Drain on its own waits only for work that is already queued.
            await Task.Delay(100);
            await router.Drain();
        }

        [Fact]
        public async Task DirtyBufferBlocksAllowUntilDenied()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            // An open buffer with unsaved changes turns the next write request into a dirty-buffer
            // conflict.
            host.Buffer = new EditorBufferSnapshot { IsOpen = true, IsDirty = true, Text = "meu" };
            engine.Emit("control_request", router.SessionId, WriteRequest("r1"));
            await Settle(router);
            Assert.Equal("dirty", (string)host.OfType("approval.request").Single()["conflict"]["kind"]);

            await router.HandleUiMessageAsync("{\"type\":\"approval.respond\",\"requestId\":\"r1\",\"decision\":\"allow\"}");
            await Settle(router);
            // Allow on a blocked request sends nothing to the engine and leaves the request
            // pending.
            Assert.DoesNotContain(engine.Requests, r => (string)r["method"] == "control.response");
            Assert.Equal(1, router.PendingControlCount);

            await router.HandleUiMessageAsync("{\"type\":\"approval.respond\",\"requestId\":\"r1\",\"decision\":\"deny\"}");
            await Settle(router);
            var response = engine.Requests.Single(r => (string)r["method"] == "control.response")["params"];
            Assert.Equal("deny", (string)response["decision"]);
            // The denial is expected to carry the editor_conflict reason, and the panel card
            // closes with reason denied.
            Assert.Equal("editor_conflict", (string)response["reason"]);
            Assert.Equal("denied", (string)host.OfType("approval.closed").Single()["reason"]);
        }

        [Fact]
        public async Task EditWithoutAskingApprovesACleanWriteAlone()
        {
            var (router, engine, host) = await RouterSessionTests.StartedAsync();
            // In EditWithoutAsking mode a clean write is allowed with no panel reply, but the card
            // is still posted and then closed as allowed.
            router.Mode = ConfirmationMode.EditWithoutAsking;
            engine.Emit("control_request", router.SessionId, WriteRequest("r2"));
            await Settle(router);
            var response = engine.Requests.Single(r => (string)r["method"] == "control.response")["params"];
            Assert.Equal("allow", (string)response["decision"]);
            Assert.Equal("/ws/a.txt", (string)host.OfType("approval.request").Single()["path"]);
            Assert.Equal("allowed", (string)host.OfType("approval.closed").Single()["reason"]);
        }
    }
}
