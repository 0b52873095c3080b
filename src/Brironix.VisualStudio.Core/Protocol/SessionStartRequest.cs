/*
 * Parameters of session.start: the workspace, the language of the user's messages and, when the
 * conversation is resumed, its id.
 */
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class SessionStartRequest
    {
        public string? Workspace { get; set; }
        public string Lang { get; set; } = "pt";
        /// <summary>Conversa a retomar; null abre uma nova.</summary>
        public string? ResumeConversationId { get; set; }

        public JObject ToParams()
        {
            var p = new JObject { ["lang"] = Lang };
            if (!string.IsNullOrEmpty(Workspace)) p["workspace"] = Workspace;
            if (!string.IsNullOrEmpty(ResumeConversationId)) p["resume_conversation_id"] = ResumeConversationId;
            return p;
        }
    }
}
