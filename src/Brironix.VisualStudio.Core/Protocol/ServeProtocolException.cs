/*
 * A response with ok=false. The error object's code, message and optional reason are kept so
 * that callers can branch on the code (session_busy, unknown_request_id...).
 */
using System;
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ServeProtocolException : Exception
    {
        public string Method { get; }
        public string Code { get; }
        /// <summary>Motivo detalhado que alguns erros trazem; null quando não veio.</summary>
        public string? Reason { get; }

        public ServeProtocolException(string method, string code, string message, string? reason = null) : base(message)
        {
            Method = method;
            Code = code;
            Reason = reason;
        }

        /// <summary>Monta a exceção a partir do objeto <c>error</c> de uma resposta (pode faltar).</summary>
        public static ServeProtocolException FromResponse(string method, JObject? error)
        {
            var code = Json.StrOr(error, "code", "unknown");
            var message = Json.Str(error, "message") ?? string.Format("{0} falhou ({1})", method, code);
            return new ServeProtocolException(method, code, message, Json.Str(error, "reason"));
        }
    }
}
