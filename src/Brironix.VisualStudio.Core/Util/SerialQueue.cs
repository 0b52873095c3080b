/*
 * Runs async jobs one at a time, in the order they were enqueued. A job that throws is reported to
 * the error callback and does not stop the jobs after it; the task Enqueue returns completes when
 * that job has run, whatever its outcome.
 */
using System;
using System.Threading.Tasks;

namespace Brironix.VisualStudio.Core.Util
{
    public sealed class SerialQueue
    {
        private readonly Action<Exception> _onError;
        private readonly object _gate = new object();
        private Task _tail = Task.FromResult(true);

        public SerialQueue(Action<Exception> onError)
        {
            _onError = onError ?? (_ => { });
        }

        public Task Enqueue(Func<Task> job)
        {
            lock (_gate)
            {
                var previous = _tail;
                // The new tail is taken before the job runs, so a job that this one enqueues
                // (even before its first await) waits for it to end.
                var run = new Task<Task>(() => RunAfterAsync(previous, job));
                var tail = _tail = run.Unwrap();
                run.RunSynchronously(TaskScheduler.Default);
                return tail;
            }
        }

        /// <summary>Completes once every job enqueued so far has run.</summary>
        public Task Drain()
        {
            lock (_gate) return _tail;
        }

        private async Task RunAfterAsync(Task previous, Func<Task> job)
        {
            await previous.ConfigureAwait(false);
            try { await job().ConfigureAwait(false); }
            catch (Exception ex)
            {
                try { _onError(ex); } catch { /* o callback de erro não derruba a fila */ }
            }
        }
    }
}
