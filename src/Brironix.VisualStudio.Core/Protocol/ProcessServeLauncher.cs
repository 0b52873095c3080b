/*
 * The default launcher: starts the engine as a child process with UTF-8 pipes on stdin, stdout
 * and stderr, and wraps the process as an IServeConnection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brironix.VisualStudio.Core.Protocol
{
    public sealed class ProcessServeLauncher : IServeLauncher
    {
        /// <summary>
        /// Copies the spec into a ProcessStartInfo, turning null Arguments into an empty string,
        /// and starts the process; a null result from Process.Start becomes an
        /// InvalidOperationException, so callers only ever see failures as exceptions.
        /// </summary>
        public IServeConnection Launch(ServeLaunchSpec spec)
        {
            // UseShellExecute must be false for the three redirections and for psi.Environment to
            // take effect; stdout and stderr are decoded as UTF-8.
            var psi = new ProcessStartInfo(spec.FileName, spec.Arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (!string.IsNullOrEmpty(spec.WorkingDirectory)) psi.WorkingDirectory = spec.WorkingDirectory;
            // Each pair overwrites any inherited variable with the same name; all other inherited
            // variables stay.
            if (spec.Environment != null)
                foreach (var pair in spec.Environment) psi.Environment[pair.Key] = pair.Value;

            var process = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start não devolveu processo");
            return new ProcessConnection(process);
        }

        private sealed class ProcessConnection : IServeConnection
        {
            private readonly Process _process;
            // stdin sem BOM: a primeira linha tem de ser JSON puro.
            private readonly StreamWriter _input;

            public ProcessConnection(Process process)
            {
                _process = process;
                // The writer wraps the raw stdin stream so the BOM-less encoding applies instead
                // of the one process.StandardInput already uses.
                _input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false));
                // A null Data marks the end of stderr and is filtered out. Lines read before
                // anyone subscribes to StderrLine are dropped.
                _process.ErrorDataReceived += (s, e) => { if (e.Data != null) StderrLine?.Invoke(e.Data); };
                _process.BeginErrorReadLine();
            }

            /// <summary>
            /// Id throws InvalidOperationException when no process is associated, and that case is
            /// reported as null.
            /// </summary>
            public int? ProcessId { get { try { return _process.Id; } catch (InvalidOperationException) { return null; } } }

            public event Action<string>? StderrLine;

            public Task<string?> ReadLineAsync() => _process.StandardOutput.ReadLineAsync()!;

            /// <summary>
            /// Cancellation is checked only before writing. The "\n" is appended explicitly so the
            /// terminator is LF on every platform, and the flush makes the engine see the line at
            /// once.
            /// </summary>
            public async Task WriteLineAsync(string line, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _input.WriteAsync(line + "\n").ConfigureAwait(false);
                await _input.FlushAsync().ConfigureAwait(false);
            }

            public void CloseInput()
            {
                // Closing the pipe is what the engine reads as end of input. An IOException here,
                // such as from a pipe the engine already broke, is ignored.
                try { _input.Dispose(); } catch (IOException) { }
            }

            public Task<int?> WaitForExitAsync(TimeSpan grace)
            {
                // WaitForExit blocks, so it runs on the thread pool. A grace of 3 s becomes 3000
                // ms, and the result is the exit code or null if the process is still running.
                return Task.Run(() => _process.WaitForExit((int)grace.TotalMilliseconds) ? _process.ExitCode : (int?)null);
            }

            public void Kill()
            {
                // Either exception means the process already exited or cannot be signalled; both
                // are swallowed so Kill can be called at any point.
                try { if (!_process.HasExited) _process.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }

            /// <summary>
            /// Dispose only releases the Process object and leaves stdin open and the process
            /// running, so CloseInput or Kill must come first.
            /// </summary>
            public void Dispose() => _process.Dispose();
        }
    }
}
