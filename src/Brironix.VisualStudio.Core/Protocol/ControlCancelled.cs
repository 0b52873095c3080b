/*
 * A control_cancelled event: the engine no longer waits for the answer to a control request.
 */
using Brironix.VisualStudio.Core.Util;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ControlCancelled
    {
        public string RequestId { get; private set; } = string.Empty;
        public string? Reason { get; private set; }

        public static ControlCancelled Parse(ServeEvent evt)
        {
            return new ControlCancelled
            {
                RequestId = Json.StrOr(evt.Data, "request_id", string.Empty),
                Reason = Json.Str(evt.Data, "reason"),
            };
        }
    }
}
