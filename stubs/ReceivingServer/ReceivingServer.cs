// Stand-in for the receiving server, which this machine does not have: it prints what arrives on
// 127.0.0.1:PORT over UDP, confirms each reliable message, and accepts and closes TCP connections
// on the same port, which the reliable client uses to test reachability.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lorlatro.DataTransfer.Client;

namespace Lorlatro.DataTransfer.Stubs
{
    public class ReceivingServer
    {
        // dotnet run --project stubs/ReceivingServer -- PORT
        public static void Main(string[] args)
        {
            var server = new ReceivingServer(int.Parse(args[0]), Console.Out);
            server.Start();
            Console.WriteLine($"接收服务器 (替身) 监听 127.0.0.1:{server.Port}, UDP 与 TCP.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Port 0 takes a free port from the OS; Port then tells which.
        /// </summary>
        public ReceivingServer(int port, TextWriter output)
        {
            _output = TextWriter.Synchronized(output);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            this.Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
            _tcp = new TcpListener(IPAddress.Loopback, this.Port);
        }

        public int Port { get; }

        public void Start()
        {
            _tcp.Start();
            new Thread(acceptConnections) { IsBackground = true }.Start();
            new Thread(receiveDatagrams) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _udp.Close();
            _tcp.Stop();
        }

        private void acceptConnections()
        {
            try
            {
                while (true) _tcp.AcceptTcpClient().Close();
            }
            catch (Exception) { }  // the listener was stopped
        }

        private void receiveDatagrams()
        {
            int headerLength = 8 + ReliableMessage.TIME_TEMPLATE.Length;
            var sender = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                try
                {
                    var datagram = _udp.Receive(ref sender);

                    DateTime time;
                    try
                    {
                        time = ReliableMessage.ToDateTime(Encoding.UTF8.GetString(datagram, 8, ReliableMessage.TIME_TEMPLATE.Length));
                    }
                    catch (Exception)
                    {
                        _output.WriteLine($"普通消息: {Encoding.UTF8.GetString(datagram)}");
                        continue;
                    }

                    var text = Encoding.UTF8.GetString(datagram, headerLength, datagram.Length - headerLength);
                    _output.WriteLine($"可靠消息: id {BitConverter.ToInt64(datagram, 0)}, {time.ToString(ReliableMessage.TIME_TEMPLATE)}, {text}");

                    // The confirmation: the id and the time, as they came.
                    _udp.Send(datagram, headerLength, sender);
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An error for an earlier datagram; the next one is still read.
                }
            }
        }

        private volatile bool _stopped = false;

        private readonly TextWriter _output;

        private readonly UdpClient _udp;

        private readonly TcpListener _tcp;
    }
}
