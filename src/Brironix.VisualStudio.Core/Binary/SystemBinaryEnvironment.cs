/*
 * The machine as BinaryResolver sees it: the path configured in the options, the per-user
 * install folder (%LOCALAPPDATA%\Programs\Brironix), the PATH folders and the executable's name
 * on this system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brironix.VisualStudio.Core.Binary
{
    public sealed class SystemBinaryEnvironment
    {
        /// <summary>Caminho das opções; vazio quando não foi configurado.</summary>
        public string ConfiguredPath { get; }

        public SystemBinaryEnvironment(string configuredPath)
        {
            ConfiguredPath = (configuredPath ?? string.Empty).Trim().Trim('"');
        }

        /// <summary><c>brironix.exe</c> no Windows, <c>brironix</c> nos outros.</summary>
        public string ExecutableName =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "brironix.exe" : "brironix";

        /// <summary>Pasta da instalação por usuário; null sem LOCALAPPDATA.</summary>
        public string? UserInstallFolder
        {
            get
            {
                var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                return string.IsNullOrEmpty(local) ? null : Path.Combine(local, "Programs", "Brironix");
            }
        }

        public IEnumerable<string> PathFolders =>
            (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(Path.PathSeparator)
                .Select(p => p.Trim().Trim('"'))
                .Where(p => p.Length > 0);

        public bool FileExists(string path) => File.Exists(path);
    }
}
