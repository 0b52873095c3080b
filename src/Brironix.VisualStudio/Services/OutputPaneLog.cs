/*
 * Writes timestamped diagnostics to a dedicated Brironix output pane, which Create sets up on the
 * UI thread. When no output window service is available, every write is silently dropped.
 */
using System;
using Brironix.VisualStudio.Core.Util;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Brironix.VisualStudio.Services
{
    // Diagnóstico da extensão no painel Saída.
    internal sealed class OutputPaneLog : IBrironixLog
    {
        private readonly IVsOutputWindowPane? _pane;

        private OutputPaneLog(IVsOutputWindowPane? pane)
        {
            _pane = pane;
        }

        public static OutputPaneLog Create(IVsOutputWindow? output)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Create");
            if (output is null)
                return new OutputPaneLog(null);

            var paneGuid = PackageGuids.OutputPane;
            // The two flags make the pane visible at creation and have it cleared whenever the
            // solution closes.
            output.CreatePane(ref paneGuid, "Brironix", 1, 1);
            output.GetPane(ref paneGuid, out var pane);
            return new OutputPaneLog(pane);
        }

        public void Info(string message) => Write("info", message);

        public void Warn(string message) => Write("aviso", message);

        private void Write(string level, string message)
        {
            if (_pane is null)
                return;
            // OutputStringThreadSafe lets Info and Warn be called from any thread. Each line looks
            // like "14:03:27.512 [aviso] message".
            _pane.OutputStringThreadSafe($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }
}
