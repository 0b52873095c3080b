/*
 * One running engine as the client sees it: stdout read line by line, stdin written line by line,
 * stderr handed out as lines, and the means to close, wait for and kill the process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brironix.VisualStudio.Core.Protocol
{
    public interface IServeConnection : IDisposable
    {
        /// <summary>Pid do processo, quando há um.</summary>
        int? ProcessId { get; }

        /// <summary>Cada linha do stderr do engine.</summary>
        event Action<string> StderrLine;

        /// <summary>Próxima linha do stdout; null quando o stdout fechou.</summary>
        Task<string?> ReadLineAsync();

        /// <summary>Escreve uma linha (o terminador é posto aqui) e descarrega.</summary>
        Task WriteLineAsync(string line, CancellationToken cancellationToken);

        /// <summary>Fecha o stdin: o engine entende como pedido de saída.</summary>
        void CloseInput();

        /// <summary>Espera a saída até <paramref name="grace"/>; null quando não saiu a tempo.</summary>
        Task<int?> WaitForExitAsync(TimeSpan grace);

        void Kill();
    }
}
