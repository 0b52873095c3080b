/*
 * The result of session.start: the session id used by every later call, the conversation it
 * belongs to (for a later resume) and the model in use.
 */
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class SessionStartResult
    {
        public string SessionId { get; private set; } = string.Empty;
        public string ConversationId { get; private set; } = string.Empty;
        public string Model { get; private set; } = string.Empty;

        public static SessionStartResult Parse(JObject result)
        {
            return new SessionStartResult
            {
                SessionId = Json.StrOr(result, "session_id", string.Empty),
                ConversationId = Json.StrOr(result, "conversation_id", string.Empty),
                Model = Json.StrOr(result, "model", string.Empty),
            };
        }
    }
}
