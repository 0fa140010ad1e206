/*
 * Sends appended text to one UDP endpoint without confirmation or retry. Append wraps the text in
 * a SimpleMessage and puts it on a blocking queue; Start launches a worker that takes messages off
 * that queue and sends each datagram once, reporting failures through ErrorOccured and progress
 * through RuntimeInfoUpdated. A message whose send fails is not kept. Appends are accepted before
 * Start and wait in the queue until a worker takes them.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ijw.Next;
using ijw.Next.Log;
using ijw.Next.Threading.Tasks;

namespace Lorlatro.DataTransfer.Client
{
    public class SimpleDataClient : IDataClient
    {
        // 构造方法
        public SimpleDataClient(string remoteIp, int port, ILogger? logger = null)
            : this(IPAddress.Parse(remoteIp), port, logger)
        {
        }

        public SimpleDataClient(IPAddress remoteAddress, int port, ILogger? logger = null)
            : this(new IPEndPoint(remoteAddress, port), logger)
        {
        }

        // 配置属性
        public string ClientId { get; set; } = "";

        // 状态属性
        public IPAddress RemoteAddress => _remoteEndPoint.Address;

        public int RemotePort => _remoteEndPoint.Port;


        // 事件
        public event EventHandler<ErrorOccursEventArgs>? ErrorOccured;

        public event EventHandler<RuntimeInfoUpdatedEventArgs>? RuntimeInfoUpdated;
        

        // 方法实现
        public void Append(string toSend)
        {
            // These checks sit outside the try, so their failures reach the caller, while failures
            // while building or queuing the message are only reported.
            toSend.ShouldBeNotNullArgument(nameof(toSend));
            toSend.Length.ShouldLessThan(Int32.MaxValue);

            try
            {
                var msg = new SimpleMessage(toSend);

                this.logAndReport("新消息追加: \"" + msg.RawString + "\"");

                _sendingQueue.Enqueue(msg);
            }
            catch (Exception ex)
            {
                this.logAndReport(ex);
            }
        }

        // 报告错误或进行日志记录
        private void logAndReport(Exception ex)
        {
            try
            {
                this._logger?.WriteError($"{this.ClientId}: {ex.ToString()}");

                this.ErrorOccured?.Invoke(this, new ErrorOccursEventArgs(this.ClientId + " " + ex.Message));
            }
            catch
            {
            }
        }

        private void logAndReport(string info, bool isDebug = false)
        {
            try
            {
                info = this.ClientId + " " + info; 

                if (isDebug)
                {
                    this._logger?.WriteDebug(info);
                }
                else
                {
                    this._logger?.WriteInfo(info);
                }

                DebugHelper.WriteLine(info, nameof(logAndReport));

                this.RuntimeInfoUpdated?.Invoke(this, new RuntimeInfoUpdatedEventArgs(info));
            }
            catch
            {
            }
        }


        public void Start()
        {
            // Each call launches its own worker on the shared queue.
            _running = true;

            this.logAndReport($"将发送给 {RemoteAddress}:{RemotePort}.");

            TaskHelper.Run(() =>
            {
                // The flag is only checked between messages, and Dequeue blocks while the queue is
                // empty, so after Stop the worker still sends one more message once one is queued.
                while (_running)
                {
                    var msg = _sendingQueue.Dequeue();

                    try
                    {
                        _sendingSocket.SendTo(msg.Datagram, _remoteEndPoint);
                        this.logAndReport($"已发出: {msg.RawString}.");
                    }
                    catch (Exception ex)
                    {
                        this.logAndReport(ex);
                    }

                    System.Threading.Thread.Sleep(1);  // 避免cpu空转
                }
            });
        }

        public void Stop()
        {
            // Appends are still accepted after Stop and stay queued for a later Start.
            _running = false;
            this.logAndReport($" to {RemoteAddress}:{RemotePort} 已停止--");
        }

        public void Close()
        {
            this.Stop();

            // After this, a send by a worker still waiting on the queue fails and is reported, and
            // then the loop ends because the flag is already cleared.
            _sendingSocket.Close();
            _sendingSocket.Dispose();

            this.logAndReport($" to {RemoteAddress}:{RemotePort} 已关闭--");
        }

        // 逻辑实现
        public SimpleDataClient(IPEndPoint endPoint, ILogger? logger = null)
        {
            endPoint.ShouldBeNotNullArgument(nameof(endPoint));

            _remoteEndPoint = endPoint;
            _logger = logger;

            // The socket is never bound explicitly; the first SendTo binds it to a local port.
            _sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }        

        // 载荷
        private volatile bool _running = false;

        private readonly Socket _sendingSocket;

        /// <summary>
        /// Typed as SimpleMessage so the worker can log each message's raw text.
        /// </summary>
        private readonly BlockQueue<SimpleMessage> _sendingQueue = new BlockQueue<SimpleMessage>();

        private readonly IPEndPoint _remoteEndPoint;

        private readonly ILogger? _logger;
    }
}
