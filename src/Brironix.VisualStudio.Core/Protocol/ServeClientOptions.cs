/*
 * Everything BrironixServeClient reads: how to find and launch the engine, where to log, how long
 * each request may take and how the client reconnects after the process dies.
 */
using System;
using System.Collections.Generic;
using Brironix.VisualStudio.Core.Util;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ServeClientOptions
    {
        /// <summary>
        /// Devolve o caminho do binário a cada (re)lançamento; lança
        /// <see cref="BinaryUnavailableException"/> quando não há um.
        /// </summary>
        public Func<string> ResolveBinary { get; set; } = () => throw new BinaryUnavailableException("nenhum binário do Brironix configurado");

        public string Arguments { get; set; } = "serve --stdio";

        /// <summary>Pasta de trabalho do engine; null herda a da IDE.</summary>
        public string? WorkingDirectory { get; set; }

        public IDictionary<string, string>? Environment { get; set; }

        public IServeLauncher Launcher { get; set; } = new ProcessServeLauncher();

        public IBrironixLog Log { get; set; } = NullLog.Instance;

        /// <summary>Prazos por método; o que não está aqui usa <see cref="DefaultRequestTimeout"/>.</summary>
        public Dictionary<string, TimeSpan> MethodTimeouts { get; set; } = new Dictionary<string, TimeSpan>(StringComparer.Ordinal)
        {
            ["health"] = TimeSpan.FromSeconds(10),
            ["session.start"] = TimeSpan.FromSeconds(60),
        };

        public TimeSpan DefaultRequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Quanto esperar o processo sair sozinho depois de fechar o stdin.</summary>
        public TimeSpan ShutdownGrace { get; set; } = TimeSpan.FromSeconds(3);

        public bool AutoReconnect { get; set; } = true;

        public int MaxReconnectAttempts { get; set; } = 5;

        /// <summary>A tentativa N espera N vezes este intervalo.</summary>
        public TimeSpan ReconnectBaseDelay { get; set; } = TimeSpan.FromSeconds(1);
    }
}
