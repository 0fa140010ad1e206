/*
 * Runs ReliableDataClient against ReceivingServer over loopback. It covers confirmed sending with
 * both the plain and the async MemoryMessageCache, resending while nothing listens, completion
 * after Stop once a server returns, and the exceptions for calls made out of order. The helper
 * appendThreeWithNoServer frees a port by opening and stopping a server, so sends fail until a new
 * ReceivingServer binds that same port.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lorlatro.DataTransfer.Stubs;
using Xunit;

namespace Lorlatro.DataTransfer.Client.Tests
{
    public class ReliableDataClientTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConfirmedSendingEmptiesTheCache(bool asyncCache)
        {
            var printed = new LineRecorder();
            var server = new ReceivingServer(0, printed);
            server.Start();
            // MemoryMessageCacheAsync also implements IReliableMessageCacheAsync, so the true case
            // exercises the awaited cache calls.
            var cache = asyncCache ? new MemoryMessageCacheAsync() : new MemoryMessageCache();
            var client = new ReliableDataClient(new IPEndPoint(IPAddress.Loopback, server.Port), cache);
            var confirmed = new ConcurrentQueue<long>();
            client.MessageRecievingConfirm += (s, e) => confirmed.Enqueue(e.MsgId);
            var errors = new ConcurrentQueue<string>();
            client.ErrorOccured += (s, e) => errors.Enqueue(e.ErrorTitle);

            client.Start();
            client.Append("一");
            client.Append("two");

            // Distinct counts each id once, so repeated confirmations of one message still count
            // as one.
            Assert.True(Wait.Until(() => confirmed.Distinct().Count() == 2 && cache.Count() == 0));
            foreach (var id in confirmed)
            {
                // ReceivingServer prints "id N, " for each reliable message it receives, so every
                // confirmed id must match one that actually arrived.
                Assert.True(printed.Has($"id {id}, "));
            }
            Assert.True(printed.Has(", 一") && printed.Has(", two"));
            // Completed stays false while the client runs, even with an empty cache; it must be
            // true as soon as Stop returns with nothing left unconfirmed.
            Assert.False(client.Completed);
            client.Stop();
            Assert.True(client.Completed);
            client.Close();
            Thread.Sleep(100);  // a receive broken by Close is reported, if at all, within this
            // A shutdown after every message was confirmed must raise no ErrorOccured event, with
            // either kind of cache.
            Assert.Empty(errors);
            server.Stop();
        }

        [Fact]
        public void ResendsWhileTheServerIsDownAndReportsReachability()
        {
            var (client, cache, infos, port) = appendThreeWithNoServer();
            bool problem = false, connected = false;
            client.NetworkProblemEvent += (s, e) => problem = true;
            client.NetworkConnectedEvent += (s, e) => connected = true;

            // With no listener on the port, the client must report a network problem while all
            // three messages stay in the cache.
            Assert.True(Wait.Until(() => problem));
            Assert.Equal(3, cache.Count());
            // The test expects at least three infos containing 重新入队 before any server exists.
            Assert.True(infos.Count(i => i.Contains("重新入队")) >= 3);

            var printed = new LineRecorder();
            // Binding the same port brings the target back; the cache then empties only through
            // resent messages being confirmed, and connected needs the reachability event.
            var server = new ReceivingServer(port, printed);
            server.Start();

            Assert.True(Wait.Until(() => cache.Count() == 0 && connected));
            Assert.True(printed.Has(", first") && printed.Has(", second") && printed.Has(", third"));
            client.Close();
            server.Stop();
        }

        [Fact]
        public void CompletesAfterStopOnceTheServerIsBack()
        {
            var (client, cache, infos, port) = appendThreeWithNoServer();
            // Stop runs only after a retry was reported, so messages are still unconfirmed when it
            // is called.
            Assert.True(Wait.Until(() => infos.Any(i => i.Contains("重新入队"))));
            client.Stop();

            var server = new ReceivingServer(port, new LineRecorder());
            server.Start();

            // Completed must become true after Stop once the restored server has confirmed the
            // held messages.
            Assert.True(Wait.Until(() => client.Completed));
            client.Close();
            server.Stop();
        }

        [Fact]
        public async Task RefusesToAppendBeforeStartAndToStartAfterClose()
        {
            var client = new ReliableDataClient(new IPEndPoint(IPAddress.Loopback, 0), new MemoryMessageCache());

            // Before Start, both AppendAsync and Append must throw a plain Exception whose message
            // contains 没有启动.
            var notStarted = await Assert.ThrowsAsync<Exception>(() => client.AppendAsync("x"));
            Assert.Contains("没有启动", notStarted.Message);
            Assert.Contains("没有启动", Assert.Throws<Exception>(() => client.Append("x")).Message);
            var targets = new MultipleTargetsDataClient(new[] { new IPEndPoint(IPAddress.Loopback, 0) }, new[] { new MemoryMessageCache() });
            // Assert.Throws, not ThrowsAsync, requires this AppendAsync to throw at the call
            // instead of returning a faulted task.
            Assert.Throws<Exception>(() => targets.AppendAsync("x"));

            client.Close();
            // A closed client must refuse to start again.
            Assert.Throws<Exception>(() => client.Start());
        }

        /// <summary>
        /// A client on a free port where nothing listens yet, resending every second, with three
        /// texts appended.
        /// </summary>
        private static (ReliableDataClient, MemoryMessageCache, ConcurrentQueue<string>, int) appendThreeWithNoServer()
        {
            // The server exists only to learn a free port and is stopped at once, leaving nothing
            // listening there.
            var reserved = new ReceivingServer(0, new LineRecorder());
            int port = reserved.Port;
            reserved.Stop();

            var cache = new MemoryMessageCache();
            // The short retry interval lets the retries and the recovery show within the 10
            // seconds of Wait.Until.
            var client = new ReliableDataClient(new IPEndPoint(IPAddress.Loopback, port), cache) { RetryInterval = 1 };
            var infos = new ConcurrentQueue<string>();
            client.RuntimeInfoUpdated += (s, e) => infos.Enqueue(e.RuntimeInfo);

            client.Start();
            foreach (var text in new[] { "first", "second", "third" })
            {
                client.Append(text);
            }
            return (client, cache, infos, port);
        }
    }
}
