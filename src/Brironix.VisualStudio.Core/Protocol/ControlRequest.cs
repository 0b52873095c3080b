/*
 * A control_request event: the engine waits for this IDE to allow or deny a tool use, a file
 * write (with its diff preview) or to answer a consent question.
 *
 * data: request_id, subtype ("can_use_tool" | "ask_user"), tool_name, summary, risk,
 * target_path, is_write, preview {...}, question, options [...], consent {capability_label,
 * options [{id, label}]}.
 */
using System.Collections.Generic;
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ControlRequest
    {
        public string RequestId { get; set; } = string.Empty;
        /// <summary>Sessão do pedido; vazio quando o evento não trouxe.</summary>
        public string SessionId { get; set; } = string.Empty;
        public bool IsConsent { get; set; }
        public bool IsWrite { get; set; }
        public string? TargetPath { get; set; }
        public DiffPreview? Preview { get; set; }
        public string? ToolName { get; set; }
        public string? Summary { get; set; }
        public string? Risk { get; set; }
        public JObject Raw { get; set; } = new JObject();
        public JObject? Consent { get; set; }
        public List<ConsentOption> ConsentOptions { get; set; } = new List<ConsentOption>();

        public static ControlRequest Parse(ServeEvent evt)
        {
            var d = evt.Data;
            var consent = Json.Obj(d, "consent");
            var request = new ControlRequest
            {
                RequestId = Json.StrOr(d, "request_id", string.Empty),
                SessionId = evt.SessionId ?? Json.StrOr(d, "session_id", string.Empty),
                IsConsent = Json.Str(d, "subtype") == "ask_user" || consent != null,
                TargetPath = Json.Str(d, "target_path"),
                Preview = DiffPreview.Parse(Json.Obj(d, "preview")),
                ToolName = Json.Str(d, "tool_name"),
                Summary = Json.Str(d, "summary"),
                Risk = Json.Str(d, "risk"),
                Raw = d,
                Consent = consent,
            };
            // Escrita: marcada pelo engine, ou qualquer pedido de ferramenta que traga diff.
            request.IsWrite = !request.IsConsent && (Json.Bool(d, "is_write") || request.Preview != null);
            var options = Json.Arr(consent, "options");
            if (options != null)
                foreach (var item in options)
                    if (item is JObject o && Json.Str(o, "id") is string id && id.Length > 0)
                        request.ConsentOptions.Add(new ConsentOption { Id = id, Label = Json.StrOr(o, "label", string.Empty) });
            return request;
        }
    }
}
