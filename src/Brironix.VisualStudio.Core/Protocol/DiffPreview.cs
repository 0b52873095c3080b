/*
 * The preview the engine sends with a write request: the text it read as the base, the text it
 * wants to write, and the SHA-256 of the base on disk. BaseSha256 null means the engine sent no
 * hash, an empty string means the file is to be created.
 */
using Brironix.VisualStudio.Core.Util;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class DiffPreview
    {
        public string? BaseSha256 { get; set; }
        public bool IsNewFile { get; set; }
        /// <summary>O engine cortou os textos: não dá para comparar o conteúdo inteiro.</summary>
        public bool Truncated { get; set; }
        public string OriginalText { get; set; } = string.Empty;
        public string NewText { get; set; } = string.Empty;

        /// <summary>Lê o objeto <c>preview</c> de um pedido; null quando ele não veio.</summary>
        public static DiffPreview? Parse(JObject? preview)
        {
            if (preview == null) return null;
            return new DiffPreview
            {
                BaseSha256 = Json.Str(preview, "base_sha256"),
                IsNewFile = Json.Bool(preview, "is_new_file"),
                Truncated = Json.Bool(preview, "truncated"),
                OriginalText = Json.StrOr(preview, "original_text", string.Empty),
                NewText = Json.StrOr(preview, "new_text", string.Empty),
            };
        }
    }
}
