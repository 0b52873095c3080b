/*
 * Checks SerialQueue, which runs enqueued async jobs one at a time in the order they were added
 * and passes a job's exception to the handler given to its constructor. The single test mixes a
 * job that enqueues another job, a throwing job and a plain job, then waits for Drain and checks
 * the order and the errors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Util;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class SerialQueueTests
    {
        [Fact]
        public async Task JobsRunInOrderAndAFailureDoesNotStopTheRest()
        {
            var seen = new List<string>();
            var errors = new List<Exception>();
            var queue = new SerialQueue(errors.Add);
            // A job enqueued from inside a running job runs after that job has ended.
            var first = queue.Enqueue(async () =>
            {
                // The inner job is queued while the outer job is still awaiting its delay, and it
                // must not run before a is recorded.
                _ = queue.Enqueue(() => { seen.Add("b"); return Task.CompletedTask; });
                await Task.Delay(50);
                seen.Add("a");
            });
            // The lambda throws as soon as it is invoked instead of returning a faulted task, and
            // the queue must still catch the exception.
            var failing = queue.Enqueue(() => throw new InvalidOperationException("x"));
            queue.Enqueue(() => { seen.Add("c"); return Task.CompletedTask; });
            await queue.Drain();
            Assert.Equal(new[] { "a", "b", "c" }, seen);
            Assert.Equal("x", Assert.Single(errors).Message);
            // The failing job's own task still completes normally.
            await failing;
            Assert.True(first.IsCompleted);
        }
    }
}
