/*
 * Checks the control-message layer: a control_request event is parsed into a ControlRequest, the
 * ControlResponse factories build the params object sent back, and ServeProtocolException is built
 * when the error object is missing. Each test builds its input in memory from JSON literals
 * written with single quotes, which JObject.Parse accepts, so no engine or connection is involved.
 */
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class ControlProtocolTests
    {
        [Fact]
        public void WriteRequestCarriesPathAndPreview()
        {
            // The payload has no session_id, so the expected session id s1 can only come from the
            // event's second argument.
            var evt = new ServeEvent("control_request", "s1", JObject.Parse(
                "{'request_id':'r1','subtype':'can_use_tool','tool_name':'write_file','target_path':'a.txt'," +
                "'preview':{'base_sha256':'','is_new_file':true,'original_text':'','new_text':'oi'}}"));
            var req = ControlRequest.Parse(evt);
            Assert.Equal("r1", req.RequestId);
            Assert.Equal("s1", req.SessionId);
            Assert.True(req.IsWrite);
            Assert.False(req.IsConsent);
            Assert.Equal("a.txt", req.TargetPath);
            Assert.True(req.Preview.IsNewFile);
            // An empty base hash on a new file is expected to stay the empty string rather than
            // become null.
            Assert.Equal("", req.Preview.BaseSha256);
            Assert.Equal("oi", req.Preview.NewText);
        }

        [Fact]
        public void ConsentRequestIsNeverAWriteAndKeepsItsOptions()
        {
            // The event's session id is null and the payload carries s9, so the request must take
            // its session from the payload; the payload also says is_write true, which the
            // ask_user subtype must override.
            var evt = new ServeEvent("control_request", null, JObject.Parse(
                "{'request_id':'r2','subtype':'ask_user','is_write':true,'session_id':'s9'," +
                "'consent':{'capability_label':'Rede','options':[{'id':'allow_once','label':'Uma vez'},{'label':'sem id'}]}}"));
            var req = ControlRequest.Parse(evt);
            Assert.True(req.IsConsent);
            Assert.False(req.IsWrite);
            Assert.Equal("s9", req.SessionId);
            // Of the two options only the one with an id is expected to remain; the option that
            // has only a label is dropped.
            var option = Assert.Single(req.ConsentOptions);
            Assert.Equal("allow_once", option.Id);
        }

        [Fact]
        public void ResponsesBuildTheirParams()
        {
            var allow = ControlResponse.Allow("s", "r").ToParams();
            Assert.Equal("allow", (string)allow["decision"]);
            Assert.Equal("r", (string)allow["request_id"]);

            // The boolean decides whether a reason is written: with true the denial carries
            // editor_conflict, with false the params carry no reason field at all.
            var explained = ControlResponse.EditorConflict("s", "r", true).ToParams();
            Assert.Equal("deny", (string)explained["decision"]);
            Assert.Equal("editor_conflict", (string)explained["reason"]);
            // Engine antigo: recusa simples, sem o motivo que ele não entende.
            Assert.Null(ControlResponse.EditorConflict("s", "r", false).ToParams()["reason"]);

            var answer = ControlResponse.ConsentAnswer("s", "r", "allow_once").ToParams();
            Assert.Equal("allow_once", (string)answer["answer"]);
        }

        [Fact]
        public void ErrorWithoutObjectStillHasACode()
        {
            // A null error object must still give the fallback code unknown and a message that
            // names the method.
            var ex = ServeProtocolException.FromResponse("session.send", null);
            Assert.Equal("unknown", ex.Code);
            Assert.Contains("session.send", ex.Message);
        }
    }
}
