/*
 * The answer this IDE sends with control.response: allow, deny, deny because the file changed in
 * the editor, or the answer to a consent question.
 */
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ControlResponse
    {
        public string SessionId { get; private set; } = string.Empty;
        public string RequestId { get; private set; } = string.Empty;
        /// <summary><c>allow</c>, <c>deny</c> ou <c>answer</c>.</summary>
        public string Decision { get; private set; } = "deny";
        /// <summary>Motivo da recusa (<c>editor_conflict</c>); vazio nas demais.</summary>
        public string Code { get; private set; } = string.Empty;
        public string? Answer { get; private set; }
        public string? Message { get; private set; }
        /// <summary>O engine entende o motivo <c>editor_conflict</c>; senão só a mensagem vai.</summary>
        private bool _sendReason;

        public static ControlResponse Allow(string sessionId, string requestId) =>
            new ControlResponse { SessionId = sessionId, RequestId = requestId, Decision = "allow" };

        public static ControlResponse Deny(string sessionId, string requestId) =>
            new ControlResponse { SessionId = sessionId, RequestId = requestId, Decision = "deny" };

        /// <summary>Recusa porque o arquivo no editor ou no disco não é mais a base do diff.</summary>
        public static ControlResponse EditorConflict(string sessionId, string requestId, bool engineExplains) =>
            new ControlResponse
            {
                SessionId = sessionId,
                RequestId = requestId,
                Decision = "deny",
                Code = "editor_conflict",
                Message = "O arquivo mudou no editor desde o diff; leia de novo antes de editar.",
                _sendReason = engineExplains,
            };

        public static ControlResponse ConsentAnswer(string sessionId, string requestId, string answer) =>
            new ControlResponse { SessionId = sessionId, RequestId = requestId, Decision = "answer", Answer = answer ?? string.Empty };

        public JObject ToParams()
        {
            var p = new JObject { ["session_id"] = SessionId, ["request_id"] = RequestId, ["decision"] = Decision };
            if (Answer != null) p["answer"] = Answer;
            if (_sendReason) p["reason"] = Code;
            if (Message != null) p["message"] = Message;
            return p;
        }
    }
}
