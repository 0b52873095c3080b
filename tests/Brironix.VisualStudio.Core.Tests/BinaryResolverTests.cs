/*
 * Checks where BinaryResolver.RequirePath looks for the executable, using a throwaway folder tree
 * under the temp path. The constructor points LOCALAPPDATA at root/local and PATH at an empty
 * folder followed by root/bin. Touch places an empty file with the platform's executable name in a
 * folder under that root. Dispose puts both variables back and deletes the tree. The tests change
 * environment variables shared by the whole process, so the "environment" collection makes xUnit
 * run them one after another with the other tests in that collection rather than in parallel.
 */
using System;
using System.IO;
using Brironix.VisualStudio.Core.Binary;
using Brironix.VisualStudio.Core.Protocol;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    [Collection("environment")]
    public class BinaryResolverTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "brx-bin-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");
        private readonly string _oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        private readonly string _name = new SystemBinaryEnvironment("").ExecutableName;

        private string Touch(string folder)
        {
            var dir = Path.Combine(_root, folder);
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, _name);
            File.WriteAllText(file, "");
            return file;
        }

        public BinaryResolverTests()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(_root, "local"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(_root, "empty") + Path.PathSeparator + Path.Combine(_root, "bin"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _oldPath);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _oldLocal);
            // If a test never created the root, Directory.Delete throws
            // DirectoryNotFoundException, which derives from IOException and is swallowed here.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void UserInstallComesBeforePath()
        {
            var onPath = Touch("bin");
            Assert.Equal(onPath, BinaryResolver.RequirePath(new SystemBinaryEnvironment("")));
            var installed = Touch(Path.Combine("local", "Programs", "Brironix"));
            // Once the file exists under local/Programs/Brironix, it wins even though the copy in
            // bin is still on PATH.
            Assert.Equal(installed, BinaryResolver.RequirePath(new SystemBinaryEnvironment("")));
        }

        [Fact]
        public void ConfiguredPathIsTheOnlyOneTried()
        {
            Touch("bin");
            var configured = Touch("custom");
            Assert.Equal(configured, BinaryResolver.RequirePath(new SystemBinaryEnvironment(configured)));
            // A configured path that points to a missing file throws instead of falling back to
            // the file that exists in bin.
            Assert.Throws<BinaryUnavailableException>(() =>
                BinaryResolver.RequirePath(new SystemBinaryEnvironment(Path.Combine(_root, "nope", _name))));
        }

        [Fact]
        public void NothingFoundThrows()
        {
            // No file is created anywhere in this test, so a configured value of only spaces still
            // finds nothing.
            Assert.Throws<BinaryUnavailableException>(() => BinaryResolver.RequirePath(new SystemBinaryEnvironment("  ")));
        }
    }
}
