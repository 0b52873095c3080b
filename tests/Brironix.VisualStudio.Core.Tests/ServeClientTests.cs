/*
 * Tests the engine client against FakeEngine: starting, matching replies to requests, turning
 * error replies into ServeProtocolException, per-method timeouts, a crash with reconnect, and a
 * binary that cannot be resolved. NewClient is also the factory the router tests use. It sets
 * short reconnect and shutdown delays so crash tests finish quickly, and a 150 ms timeout that
 * applies only to the method slow.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brironix.VisualStudio.Core.Protocol;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brironix.VisualStudio.Core.Tests
{
    public class ServeClientTests
    {
        /// <summary>
        /// FakeEngine.Launch ignores the launch spec, so the name returned by ResolveBinary is
        /// never run.
        /// </summary>
        internal static BrironixServeClient NewClient(FakeEngine engine, bool autoReconnect = false) =>
            new BrironixServeClient(new ServeClientOptions
            {
                ResolveBinary = () => "brironix",
                Launcher = engine,
                AutoReconnect = autoReconnect,
                ReconnectBaseDelay = TimeSpan.FromMilliseconds(10),
                ShutdownGrace = TimeSpan.FromMilliseconds(100),
                MethodTimeouts = new Dictionary<string, TimeSpan> { ["slow"] = TimeSpan.FromMilliseconds(150) },
            });

        [Fact]
        public async Task StartThenRequestReturnsTheResult()
        {
            // Every method gets the same health-shaped reply.
            var engine = new FakeEngine { Handle = (m, p) => FakeEngine.Ok(new JObject { ["version"] = "1.2", ["capabilities"] = new JArray("session") }) };
            using (var client = NewClient(engine))
            {
                await client.StartAsync();
                Assert.Equal(ServeState.Running, client.State);
                // 4242 is the fixed id that FakeConnection reports.
                Assert.Equal(4242, client.ProcessId);
                var health = await client.HealthAsync();
                Assert.Equal("1.2", health.Version);
                Assert.True(health.Has("session"));
                // The first recorded request being health shows that StartAsync itself sent no
                // request before HealthAsync.
                Assert.Equal("health", (string)engine.Requests[0]["method"]);
            }
        }

        [Fact]
        public async Task ErrorReplyBecomesProtocolExceptionWithCode()
        {
            var engine = new FakeEngine { Handle = (m, p) => FakeEngine.Error("session_busy") };
            using (var client = NewClient(engine))
            {
                await client.StartAsync();
                var ex = await Assert.ThrowsAsync<ServeProtocolException>(() => client.RequestAsync("session.send"));
                Assert.Equal("session_busy", ex.Code);
            }
        }

        [Fact]
        public async Task UnansweredRequestTimesOutByItsMethodTimeout()
        {
            // Returning null leaves slow unanswered, so only its 150 ms timeout can end the call;
            // the ping afterwards shows that the expired call does not hold up later calls.
            var engine = new FakeEngine { Handle = (m, p) => m == "slow" ? null : FakeEngine.Ok(new JObject()) };
            using (var client = NewClient(engine))
            {
                await client.StartAsync();
                await Assert.ThrowsAsync<ServeTimeoutException>(() => client.RequestAsync("slow"));
                // O cliente continua usável depois do prazo estourado.
                await client.RequestAsync("ping");
            }
        }

        [Fact]
        public async Task CrashRejectsPendingAndReconnects()
        {
            // No request is ever answered here, so the pending send can only end through the
            // crash.
            var engine = new FakeEngine { Handle = (m, p) => null };
            using (var client = NewClient(engine, autoReconnect: true))
            {
                var states = new List<ServeState>();
                client.StateChanged += (s, c) => { lock (states) states.Add(c.State); };
                await client.StartAsync();
                // The ten-second timeout is far longer than the test waits, so the exception must
                // come from the disconnect and not from a timeout.
                var pending = client.RequestAsync("session.send", null, TimeSpan.FromSeconds(10));
                engine.Current.Crash();
                await Assert.ThrowsAsync<ServeDisconnectedException>(() => pending);
                // Polls for up to about two seconds for the second launch; the recorded states
                // must include Reconnecting.
                for (var i = 0; i < 100 && engine.Launches < 2; i++) await Task.Delay(20);
                Assert.Equal(2, engine.Launches);
                lock (states) Assert.Contains(ServeState.Reconnecting, states);
            }
        }

        [Fact]
        public async Task MissingBinaryFailsTheStart()
        {
            // The resolver throws before any launch; the exception must surface from StartAsync
            // and leave the client in Failed.
            var client = new BrironixServeClient(new ServeClientOptions { ResolveBinary = () => throw new BinaryUnavailableException("nada"), Launcher = new FakeEngine() });
            await Assert.ThrowsAsync<BinaryUnavailableException>(() => client.StartAsync());
            Assert.Equal(ServeState.Failed, client.State);
        }
    }
}
