/*
 * Parameters of session.send: the session, the user's message and the editor context beside it.
 */
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class SessionSendRequest
    {
        public string SessionId { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public MessageContext? Context { get; set; }

        public JObject ToParams()
        {
            var p = new JObject { ["session_id"] = SessionId, ["message"] = Message };
            if (Context != null) p["context"] = Context.ToJson();
            return p;
        }
    }
}
