/*
 * Classifies a path as secret-looking from its file name alone. A few dotenv template names are
 * allowed first; after that, an ordered list of regex rules is checked and the first match gives
 * the kind. Kind returns that label or null, and IsSensitive is its boolean form, which
 * ContextBuilder uses to keep file contents and tab names out of chat context.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Brironix.VisualStudio.Core.Context
{
    /// <summary>
    /// What "secret looking" means here, and why.
    ///
    /// A selection, the active file, open editor tabs — all of these are read from the
    /// IDE and put straight into chat / preview context. A single selection that lands
    /// inside a <c>.env</c> or private key cannot be undone after the bytes have left the
    /// machine, so the client refuses to read or enumerate such files in the first place.
    /// Matching is on the <i>file name</i>, not the full path: the name carries the risk,
    /// and comparing names keeps this identical across Windows and POSIX.
    /// </summary>
    public static class SensitiveFiles
    {
        // Data-file extensions that may follow a secret-looking base name.
        private const string DataExt =
            "json|ya?ml|toml|ini|txt|xml|conf|cfg|properties";

        /// <summary>Secret-template allowlist (.env.example etc.). Allowlist wins.</summary>
        private static readonly Regex DotenvTemplate =
            new Regex(@"^\.env\.(example|sample|template|dist|defaults)$",
                RegexOptions.IgnoreCase);

        /// <summary>Rules checked in order; the first match names the kind.</summary>
        private static readonly (string Kind, Regex Re)[] Rules = new[]
        {
            ("dotenv", new Regex(@"^\.env(\..+)?$", RegexOptions.IgnoreCase)),
            ("private_key", new Regex(@"\.(pem|key|pfx|p12|p8|keystore|jks|snk|pgc)$", RegexOptions.IgnoreCase)),
            ("ssh_key", new Regex(@"^id_(rsa|dsa|ecdsa|ed25519)(\..*)?$", RegexOptions.IgnoreCase)),
            ("kubeconfig", new Regex(@"^(?:\.?kubeconfig|.*\.kubeconfig)(?:\.(?:" + DataExt + @"))?$", RegexOptions.IgnoreCase)),
            ("credentials", new Regex(@"^(\.npmrc|\.netrc|\.pgpass|\.git-credentials)$", RegexOptions.IgnoreCase)),
            ("credentials", new Regex(@"^credentials(?:\.(?:" + DataExt + @"))?$", RegexOptions.IgnoreCase)),
            ("secrets", new Regex(@"^secrets?(?:\.(?:" + DataExt + @"))?$", RegexOptions.IgnoreCase)),
            ("htpasswd", new Regex(@"^\.htpasswd$", RegexOptions.IgnoreCase)),
            ("dotnet_secrets", new Regex(@"^secrets\.json$|\.pubxml\.user$|^appsettings\.(.+\.)?secrets\.json$", RegexOptions.IgnoreCase))
        };

        /// <summary>Short reason label for why this name is sensitive (for a blocked message); null if it isn't.</summary>
        public static string Kind(string fileName)
        {
            // Null, empty or whitespace-only input is not sensitive.
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string name;
            // A path that GetFileName rejects gets the non-null kind "invalid_path", so
            // IsSensitive treats it as sensitive rather than letting it through.
            try { name = Path.GetFileName(fileName.Trim()); }
            catch (ArgumentException) { return "invalid_path"; }

            // The allowlist is checked before any rule, so ".env.example" returns null while
            // ".env.local" returns "dotenv".
            if (DotenvTemplate.IsMatch(name)) return null;

            // Order decides the label. For example, "secrets.json" hits the "secrets" rule before
            // "dotnet_secrets", and "id_rsa.pem" hits "private_key" before "ssh_key".
            foreach (var (kind, re) in Rules)
            {
                if (re.IsMatch(name)) return kind;
            }
            return null;
        }

        public static bool IsSensitive(string path) => Kind(path) != null;
    }
}
