/*
 * Test helper: an in-memory engine behind IServeLauncher. Each request line goes to Handle,
 * which answers with response/event lines; Crash ends the output as a dead process would.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Tests
{
    internal sealed class FakeEngine : IServeLauncher
    {
        /// <summary>
        /// Handle receives the method name and the params of each request and returns the whole
        /// reply object. Returning null leaves the request unanswered, which the timeout and crash
        /// tests rely on. The default gives every method an empty success result.
        /// </summary>
        public Func<string, JObject, JObject> Handle = (method, p) => Ok(new JObject());
        /// <summary>
        /// Each parsed request is appended under a lock on this list, so tests that read it while
        /// the engine runs take the same lock.
        /// </summary>
        public readonly List<JObject> Requests = new List<JObject>();
        /// <summary>
        /// Launches counts calls to Launch, and Current is replaced on each call, so after a
        /// reconnect Emit and Crash act only on the newest connection.
        /// </summary>
        public int Launches;
        public FakeConnection Current;

        public static JObject Ok(JObject result) => new JObject { ["ok"] = true, ["result"] = result };
        /// <summary>
        /// The error reply repeats the code as its message.
        /// </summary>
        public static JObject Error(string code) => new JObject { ["ok"] = false, ["error"] = new JObject { ["code"] = code, ["message"] = code } };

        public IServeConnection Launch(ServeLaunchSpec spec)
        {
            Launches++;
            Current = new FakeConnection(this);
            return Current;
        }

        /// <summary>
        /// Emit needs a prior Launch, because Current stays null until the first connection exists.
        /// </summary>
        public void Emit(string name, string sessionId, JObject data) =>
            Current.Push(new JObject { ["type"] = "event", ["event"] = name, ["session_id"] = sessionId, ["data"] = data }.ToString(Newtonsoft.Json.Formatting.None));

        internal sealed class FakeConnection : IServeConnection
        {
            private readonly FakeEngine _engine;
            /// <summary>
            /// Output lines wait in a blocking collection, and completing it for adding marks the
            /// end of the output.
            /// </summary>
            private readonly BlockingCollection<string> _out = new BlockingCollection<string>();
            public FakeConnection(FakeEngine engine) { _engine = engine; }

            public int? ProcessId => 4242;
            public event Action<string> StderrLine { add { } remove { } }

            /// <summary>
            /// Lines pushed after Crash are dropped instead of being added to the completed
            /// collection.
            /// </summary>
            public void Push(string line) { if (!_out.IsAddingCompleted) _out.Add(line); }
            public void Crash() => _out.CompleteAdding();

            /// <summary>
            /// Each read blocks a thread-pool thread until a line arrives; once adding is completed
            /// and nothing is left, TryTake returns false and the read yields null.
            /// </summary>
            public Task<string> ReadLineAsync() => Task.Run(() => _out.TryTake(out var l, Timeout.Infinite) ? l : null);

            public Task WriteLineAsync(string line, CancellationToken cancellationToken)
            {
                var req = JObject.Parse(line);
                JObject reply;
                // Recording and handling share one lock, so Handle never runs for two requests at
                // once and Requests keeps the order of the writes. A request without params is
                // handled with an empty object.
                lock (_engine.Requests) { _engine.Requests.Add(req); reply = _engine.Handle((string)req["method"], (JObject)req["params"] ?? new JObject()); }
                if (reply != null)
                {
                    // The reply is stamped as a response and given the request's id, so the client
                    // can match it to the waiting call.
                    reply["type"] = "response";
                    reply["id"] = req["id"];
                    Push(reply.ToString(Newtonsoft.Json.Formatting.None));
                }
                return Task.CompletedTask;
            }

            /// <summary>
            /// Closing input, killing and crashing all end the output the same way, and
            /// WaitForExitAsync reports exit code 0 at once.
            /// </summary>
            public void CloseInput() => Crash();
            public Task<int?> WaitForExitAsync(TimeSpan grace) => Task.FromResult<int?>(0);
            public void Kill() => Crash();
            public void Dispose() { }
        }
    }
}
