/*
 * The structured editor context sent with a message: workspace, active file and its language,
 * the selection and its lines, and file contents. Empty fields are left out of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class MessageContext
    {
        public string? Workspace { get; set; }
        public string? ActiveFile { get; set; }
        public string? LanguageId { get; set; }
        public string? Selection { get; set; }
        public SelectionRange? SelectionRange { get; set; }
        public List<FileContext> Files { get; set; } = new List<FileContext>();

        public JObject ToJson()
        {
            var o = new JObject();
            if (!string.IsNullOrEmpty(Workspace)) o["workspace"] = Workspace;
            if (!string.IsNullOrEmpty(ActiveFile)) o["active_file"] = ActiveFile;
            if (!string.IsNullOrEmpty(LanguageId)) o["language_id"] = LanguageId;
            if (!string.IsNullOrEmpty(Selection)) o["selection"] = Selection;
            if (SelectionRange != null)
                o["selection_range"] = new JObject { ["start_line"] = SelectionRange.StartLine, ["end_line"] = SelectionRange.EndLine };
            if (Files.Count > 0)
            {
                var files = new JArray();
                foreach (var f in Files)
                    files.Add(new JObject { ["path"] = f.Path, ["content"] = f.Content, ["truncated"] = f.Truncated });
                o["files"] = files;
            }
            return o;
        }
    }
}
