/*
 * Checks ContextBuilder.Build. When the active file looks like a secret, neither its selection nor
 * its contents are sent, and a "sensitive" pill is added. The open-tabs list leaves out the active
 * file, secret-looking files and files outside the workspace. It also keeps one relative path for
 * two names that differ only in case, and PromptSuffix ends with that list.
 */
using System.Linq;
using Brironix.VisualStudio.Core.Context;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class ContextBuilderTests
    {
        [Fact]
        public void SecretLookingActiveFileSendsNoContent()
        {
            var built = ContextBuilder.Build(new EditorContextSnapshot
            {
                WorkspaceFolder = "/ws",
                ActiveFile = "/ws/.env",
                ActiveFileText = "TOKEN=abc",
                SelectionText = "TOKEN=abc",
                SelectionStartLine = 1,
                SelectionEndLine = 1,
            });
            Assert.Null(built.Message.Selection);
            Assert.Empty(built.Message.Files);
            Assert.Contains(built.Pills, p => p.Kind == "sensitive");
        }

        [Fact]
        public void OpenTabsSkipTheActiveFileSecretsAndOutsidersAndAreListedInTheSuffix()
        {
            var built = ContextBuilder.Build(new EditorContextSnapshot
            {
                WorkspaceFolder = "/ws",
                ActiveFile = "/ws/a.cs",
                OpenDocuments = { "/ws/a.cs", "/ws/src/b.cs", "/ws/id_rsa", "/outro/c.cs", "/WS/SRC/B.CS" },
            });
            Assert.Equal(new[] { "src/b.cs" }, built.OpenTabs.ToArray());
            Assert.EndsWith("[Open editor tabs]\n- src/b.cs", built.PromptSuffix());
        }
    }
}
