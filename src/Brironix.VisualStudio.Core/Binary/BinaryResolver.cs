/*
 * Finds the engine binary. A configured path is the only one tried; without one, the per-user
 * install folder comes first, then each PATH folder in order. Nothing found raises
 * BinaryUnavailableException with a message for the user.
 */
using System;
using System.IO;
using Brironix.VisualStudio.Core.Protocol;

namespace Brironix.VisualStudio.Core.Binary
{
    public static class BinaryResolver
    {
        public static string RequirePath(SystemBinaryEnvironment env, Action<string>? log = null)
        {
            if (env.ConfiguredPath.Length > 0)
            {
                // Configurado é o ÚNICO usado: não serve, não procura outro.
                if (env.FileExists(env.ConfiguredPath))
                {
                    log?.Invoke("[binário] caminho configurado: " + env.ConfiguredPath);
                    return env.ConfiguredPath;
                }
                throw new BinaryUnavailableException("O caminho do Brironix configurado nas opções não existe: " + env.ConfiguredPath);
            }

            var install = env.UserInstallFolder;
            if (install != null)
            {
                var candidate = Path.Combine(install, env.ExecutableName);
                if (env.FileExists(candidate))
                {
                    log?.Invoke("[binário] instalação do usuário: " + candidate);
                    return candidate;
                }
            }

            foreach (var folder in env.PathFolders)
            {
                var candidate = Path.Combine(folder, env.ExecutableName);
                if (env.FileExists(candidate))
                {
                    log?.Invoke("[binário] no PATH: " + candidate);
                    return candidate;
                }
            }

            throw new BinaryUnavailableException("Não achei o " + env.ExecutableName +
                " na instalação do usuário nem no PATH. Instale o Brironix ou indique o caminho nas opções.");
        }
    }
}
