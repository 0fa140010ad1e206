/*
 * Checks the multi-target client against two ReceivingServer instances on loopback. The first
 * target has a MemoryMessageCache, so its messages must be confirmed and must leave the cache. The
 * second has a null cache, so it must receive each text once as a plain datagram. The tests also
 * check that events from inner clients are forwarded with the inner client as sender, that default
 * ids follow target order as Sender-0 and Sender-1, and that a name array replaces them.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Lorlatro.DataTransfer.Stubs;
using Xunit;

namespace Lorlatro.DataTransfer.Client.Tests
{
    public class MultipleTargetsDataClientTests
    {
        [Fact]
        public void SendsEachTextToEveryTargetAndForwardsTheInnerClientsEvents()
        {
            var confirmedOutput = new LineRecorder();
            var plainOutput = new LineRecorder();
            // Port 0 lets the OS pick a free port, so the endpoints below are built from each
            // server's Port after construction.
            var confirmedServer = new ReceivingServer(0, confirmedOutput);
            var plainServer = new ReceivingServer(0, plainOutput);
            confirmedServer.Start();
            plainServer.Start();
            var endPoints = new[] { confirmedServer.Port, plainServer.Port }.Select(p => new IPEndPoint(IPAddress.Loopback, p)).ToArray();
            var cache = new MemoryMessageCache();

            // The cache array pairs with endPoints by position: the first target is reliable, and
            // the null entry makes the second plain.
            var client = new MultipleTargetsDataClient(endPoints, new[] { cache, null });
            var senders = new ConcurrentQueue<object?>();
            var confirmedBy = new ConcurrentQueue<object?>();
            client.RuntimeInfoUpdated += (s, e) => senders.Enqueue(s);
            client.MessageRecievingConfirm += (s, e) => confirmedBy.Enqueue(s);

            client.Start();
            client.Append("甲");
            client.Append("乙");

            // An empty cache means both reliable messages were confirmed; two plain lines mean
            // both datagrams reached the second server.
            Assert.True(Wait.Until(() => cache.Count() == 0 && plainOutput.Lines.Count == 2));
            Assert.True(confirmedOutput.Has(", 甲") && confirmedOutput.Has(", 乙"));
            // The exact sequence checks order and that the plain target got no duplicates;
            // ReceivingServer prints a datagram as plain when the bytes from offset 8 do not read
            // as a time.
            Assert.Equal(new[] { "普通消息: 甲", "普通消息: 乙" }, plainOutput.Lines);
            // Distinct and OrderBy are needed because the inner clients may raise any number of
            // progress events in any interleaving; this only requires that both raised one.
            Assert.Equal(new[] { "Sender-0", "Sender-1" }, senders.Cast<IDataClient>().Select(c => c.ClientId).Distinct().OrderBy(n => n));
            // Only the cached target gets confirmations, so every confirmation sender must be the
            // ReliableDataClient named Sender-0.
            Assert.All(confirmedBy, s => Assert.Equal("Sender-0", Assert.IsType<ReliableDataClient>(s).ClientId));
            Assert.NotEmpty(confirmedBy);
            client.Close();

            // The fourth argument names the inner clients in target order.
            var named = new MultipleTargetsDataClient(endPoints, new[] { new MemoryMessageCache(), null }, null, new[] { "主", "备" });
            senders.Clear();
            named.RuntimeInfoUpdated += (s, e) => senders.Enqueue(s);
            named.Start();
            // Start alone must raise progress events, and since Distinct keeps first-seen order, 主
            // must report before 备.
            Assert.Equal(new[] { "主", "备" }, senders.Cast<IDataClient>().Select(c => c.ClientId).Distinct());
            named.Close();
            confirmedServer.Stop();
            plainServer.Stop();
        }

        [Fact]
        public void PlainOnlyConstructorForwardsTheInnerClientsProgress()
        {
            var server = new ReceivingServer(0, new LineRecorder());
            server.Start();
            var client = new MultipleTargetsDataClient(new[] { new IPEndPoint(IPAddress.Loopback, server.Port) });
            var infos = new ConcurrentQueue<string>();
            client.RuntimeInfoUpdated += (s, e) => infos.Enqueue(e.RuntimeInfo);

            client.Start();
            client.Append("丙");

            Assert.True(Wait.Until(() => infos.Contains("Sender-0 已发出: 丙.")));
            Assert.Contains($"Sender-0 将发送给 127.0.0.1:{server.Port}.", infos);
            client.Close();
            server.Stop();
        }
    }
}
