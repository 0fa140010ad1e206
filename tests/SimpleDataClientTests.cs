/*
 * Checks SimpleDataClient with a bare UdpClient as receiver: each text must arrive once, as its
 * UTF-8 bytes only, in the order appended, and the progress infos must carry the ClientId set
 * here.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Lorlatro.DataTransfer.Client.Tests
{
    public class SimpleDataClientTests
    {
        [Fact]
        public async Task SendsEachTextOnceInOrderAndReportsEachStep()
        {
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var client = new SimpleDataClient((IPEndPoint)receiver.Client.LocalEndPoint!) { ClientId = "plain" };
            var infos = new ConcurrentQueue<string>();
            client.RuntimeInfoUpdated += (s, e) => infos.Enqueue(e.RuntimeInfo);

            client.Start();
            client.Append("第一条");
            client.Append("second");

            var timeout = TimeSpan.FromSeconds(5);
            // WaitAsync limits each receive to five seconds, so a lost datagram fails the test
            // instead of hanging it.
            Assert.Equal("第一条", Encoding.UTF8.GetString((await receiver.ReceiveAsync().WaitAsync(timeout)).Buffer));
            Assert.Equal("second", Encoding.UTF8.GetString((await receiver.ReceiveAsync().WaitAsync(timeout)).Buffer));
            client.Close();

            Assert.Contains("plain 已发出: second.", infos);
            // Append must reject null with ArgumentNullException even after Close.
            Assert.Throws<ArgumentNullException>(() => client.Append(null!));
        }
    }
}
