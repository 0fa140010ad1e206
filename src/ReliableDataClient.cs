/*
 * Sends each appended text to one UDP endpoint and keeps it in a message cache until the endpoint
 * replies with that message's id, resending cached messages until then. Append builds a
 * ReliableMessage, stores it in the cache and puts it on a blocking send queue. Start launches
 * three workers that share the queue, the cache and volatile flags: a sender that drains the
 * queue, a receiver that reads confirmation datagrams and removes their ids from the cache, and a
 * resender that regularly queues cached messages again and probes the endpoint over TCP when the
 * backlog grows. Stop only refuses new appends; Close ends the workers and the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ijw.Next;
using ijw.Next.Collection;
using ijw.Next.Log;
using ijw.Next.Threading.Tasks;

namespace Lorlatro.DataTransfer.Client
{
    public class ReliableDataClient : IReliableDataClient
    {
        // 构造方法
        public ReliableDataClient(string remoteIp, int port, IReliableMessageCache messageCache, ILogger? logger = null)
            : this(IPAddress.Parse(remoteIp), port, messageCache, logger)
        {
        }

        /// <summary>
        /// IPEndPoint's constructor rejects a port outside the valid range.
        /// </summary>
        public ReliableDataClient(IPAddress remoteAddress, int port, IReliableMessageCache messageCache, ILogger? logger = null)
            : this(new IPEndPoint(remoteAddress, port), messageCache, logger)
        {
        }

        // 配置属性
        public int RetryInterval { get; set; } = 5;

        public string ClientId { get; set; } = "";

        // 状态属性
        public IPAddress RemoteAddress => _remoteEndPoint.Address;

        public int RemotePort => _remoteEndPoint.Port;

        /// <summary>
        /// True only after Stop and once nothing is left in the cache; the cache count is queried
        /// again on every read.
        /// </summary>
        public bool Completed => !this._allowAppending && _messageCache.Count() == 0;

        // 事件
        public event EventHandler<NetworkStatusChangedEventArgs>? NetworkConnectedEvent;

        public event EventHandler<NetworkStatusChangedEventArgs>? NetworkProblemEvent;

        public event EventHandler<MessageTransferConfirmedEventArgs>? MessageRecievingConfirm;

        public event EventHandler<ErrorOccursEventArgs>? ErrorOccured;

        public event EventHandler<RuntimeInfoUpdatedEventArgs>? RuntimeInfoUpdated;

        // 方法实现
        /// <summary>
        /// A refusal (not started, or no text) is thrown to the caller at once; the rest of the
        /// append is not waited on.
        /// </summary>
        public void Append(string toSend)
        {
            var appending = this.AppendAsync(toSend);
            if (appending.IsFaulted) appending.GetAwaiter().GetResult();
        }

        public async Task AppendAsync(string toSend)
        {
            // This throws before the first await, so the returned task is already faulted, and
            // Append relies on that to rethrow at once.
            if (!this._allowAppending) throw new Exception("没有启动, 无法append数据!");

            // These checks also run before the first await, so their failures reach the caller the
            // same way; failures after this point are only logged and reported.
            toSend.ShouldBeNotNullArgument(nameof(toSend));
            toSend.Length.ShouldLessThan(Int32.MaxValue);

            try
            {
                var msg = new ReliableMessage(toSend);

                this.logAndReport($"新消息: id {msg.Id}");

                // The message is cached before it is queued, so a send that is never confirmed is
                // still picked up by the resender. The id check in enqueueMessage keeps the
                // message from being queued twice if the resender has already queued it.
                await this.saveMessageToCacheAsync(msg);
                this.enqueueMessage(msg);
            }
            catch (Exception ex)
            {
                this.logAndReport(ex);
            }
        }

        public void Start()
        {
            // The socket is disposed by Close, so a closed client cannot be started again.
            if (_closed) throw new Exception("无法启动, 因为它已经被关闭.");

            this._allowAppending = true;

            this.logAndReport($"将发送给 {RemoteAddress}:{RemotePort}.");

            // 发送
            TaskHelper.Run(() =>
            {
                // The first message is sent before the receiver is released because Receive fails
                // on an unbound UDP socket, and SendTo binds the socket implicitly.
                var msg = getNextMessage();
                sendMessage(msg);
                // The signal stays set, so any later wait passes straight through.
                _sendingBeginSignal.Set();

                // Keeps sending after Stop, so resent messages still go out; after Close the loop
                // ends once one more message is taken, since Dequeue blocks while the queue is empty.
                while (!this._closed)
                {
                    msg = getNextMessage();
                    sendMessage(msg);
                    Thread.Sleep(1);  // 避免cpu空转
                }
            });

            // 接受
            TaskHelper.Run(async () =>
            {
                // Blocks until the first send has bound the socket, or until Close sets the
                // signal.
                _sendingBeginSignal.Wait();

                while (!_closed)
                {
                    try
                    {
                        // Blocks until a confirmation arrives. After Close it returns the invalid
                        // id, and removing that id is attempted before the closed check ends the
                        // loop.
                        long msgId = getRespond();
                        await removeMessageFromCacheAsync(msgId);

                        if (_closed)
                        {
                            break;
                        }

                        // Any confirmation proves the endpoint is reachable, so an earlier down
                        // state is cleared and reported as restored.
                        restoreNetworkStatus();

                        raiseMessageConfirmEvent(msgId);
                    }
                    catch (Exception ex)
                    {
                        // Cache and event-handler failures are reported, and the loop keeps
                        // receiving, so one bad reply does not end the worker.
                        logAndReport(ex);
                    }
                }
            });

            // 重发
            TaskHelper.Run(async () =>
            {
                // RetryInterval is read once, when Start runs, and counts seconds. With the
                // default of 5, the resender waits 5000 ms between rounds while appends are
                // allowed and 500 ms after Stop.
                int longWait = this.RetryInterval * 1000;
                int shortWait = this.RetryInterval * 100;

                while (!this._closed)
                {
                    Thread.Sleep(this._allowAppending ? longWait : shortWait);

                    try
                    {
                        // A Close during the sleep ends the loop here, before any messages are
                        // queued again.
                        if (_closed) { break; }

                        int count = _messageCache.Count();

                        this._logger?.WriteDebug($"缓存中: {count} 个");

                        if (count > 0)
                        {
                            // Each round queues again at most 18 cached messages, chosen by the
                            // cache. For example, with 40 cached, only 18 are queued this round.
                            var messages = await getMessagesFromCacheAsync(_REAPPEND_COUNT_EACH_TIME);

                            this.reAppendMessages(messages);

                            // More than 2 cached messages after a wait triggers a TCP probe of the
                            // endpoint; 1 or 2 pending messages do not.
                            if (count > _COUNT_LIMIT)
                            {
                                this.checkNetworkStatus();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logAndReport(ex);
                    }
                }
            });
        }

        public void Stop()
        {
            // This only blocks new appends. The workers keep running, so cached messages are still
            // resent and confirmed, and Completed turns true once the cache is empty.
            this._allowAppending = false;
            logAndReport(" 已停止.");
        }

        public void Close()
        {
            this.Stop();

            try
            {
                // Closed is set before the socket is closed, which makes the blocked Receive
                // throw, so the workers see the flag and take it as the end, not as an error; a
                // receiver still waiting for the first send is let go to see it too.
                _closed = true;
                _sendingBeginSignal.Set();
                _sendingSocket.Close();
                _sendingSocket.Dispose();
                logAndReport(" 已关闭.");
            }
            catch (Exception ex)
            {
                logAndReport("关闭失败! " + ex.Message);
                _closed = true;
                throw;
            }
        }

        // 私有实现
        #region "Implementation"

        // 构造方法
        public ReliableDataClient(IPEndPoint endPoint, IReliableMessageCache messageCache, ILogger? logger = null)
        {
            endPoint.ShouldBeNotNullArgument(nameof(endPoint));
            messageCache.ShouldBeNotNullArgument(nameof(messageCache));

            _remoteEndPoint = endPoint;
            _messageCache = messageCache;
            _logger = logger;

            // The same UDP socket sends the datagrams and receives the confirmations, so replies
            // must come back to the port it sends from.
            _sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        // 事件相关
        private void raiseMessageConfirmEvent(long msgId)
        {
            MessageRecievingConfirm?.Invoke(this, new MessageTransferConfirmedEventArgs(msgId));
        }

        private void raiseNetworkDisconnectedEvent()
        {
            NetworkProblemEvent?.Invoke(this, new NetworkStatusChangedEventArgs($"无法连接到 {RemoteAddress}:{RemotePort}."));
        }

        private void raiseNetworkIsOKEvent()
        {
            NetworkConnectedEvent?.Invoke(this, new NetworkStatusChangedEventArgs("网络连接正常."));
        }

        // 载荷
        private volatile bool _closed = false;
        /// <summary>
        /// True between Start and Stop. It gates AppendAsync, shortens the resender's wait while
        /// false, and forms half of Completed.
        /// </summary>
        private volatile bool _allowAppending = false;
        /// <summary>
        /// Set by a failed TCP probe and cleared by the next confirmation, so restoreNetworkStatus
        /// raises its restored event only when this state changes.
        /// </summary>
        private volatile bool _networkDown = false;

        private const int _REAPPEND_COUNT_EACH_TIME = 18;

        private const int _COUNT_LIMIT = 2;

        /// <summary>
        /// Holds a confirmation made of an 8-byte id followed by the time text.
        /// </summary>
        private const int _RCV_BUFFER_LENGTH = 128;

        // 业务逻辑
        private void enqueueMessage(IMessage msg)
        {
            // A message that was already dequeued and is being sent is not in the queue, so it can
            // still be queued again.
            if (!_sendingQueue.ToArray().Any(m => m.Id == msg.Id)) // 入队前, 检查一遍队列中是否已经存在该消息
                                                                   // 这样就能减少无谓的入队过程.
            {
                _sendingQueue.Enqueue(msg);
            }
        }

        private void reAppendMessages(IEnumerable<IMessage> messages)
        {
            try
            {
                foreach (var msg in messages)
                {
                    this.enqueueMessage(msg);

                    this.logAndReport($"重新入队: id {msg.Id}");

                    // Re-queued messages are spaced 50 ms apart, so a full round of 18 takes at
                    // least 900 ms.
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                logAndReport(ex);
            }
        }

        private IMessage getNextMessage()
        {
            return _sendingQueue.Dequeue();
        }

        private void sendMessage(IMessage msg)
        {
            try
            {
                _sendingSocket.SendTo(msg.Datagram, _remoteEndPoint);
                this.logAndReport($"消息发出: id {msg.Id}, {msg.Time}");
            }
            catch (Exception ex)
            {
                // A send failure is only reported. The message stays cached, so the resender tries
                // it again later.
                logAndReport(ex);
            }
        }

        private long getRespond()
        {
            var buffer = new byte[_RCV_BUFFER_LENGTH];

            while (true)
            {
                try
                {
                    // Takes the next datagram that reaches the shared socket. The id is read from
                    // its first 8 bytes in the machine's byte order.
                    _sendingSocket.Receive(buffer);

                    // 第一个数据（8 byte) 为消息 id
                    var id = BitConverter.ToInt64(buffer, 0);

                    // 后续数据为消息发送时间
                    var timeString = Encoding.UTF8.GetString(buffer, 8, ReliableMessage.TIME_TEMPLATE.Length);
                    var time = ReliableMessage.ToDateTime(timeString);

                    // 生成返回确认日志
                    this.logAndReport($"确认收到: id {id}, {time}");

                    return id;
                }
                catch when (this._closed)
                {
                    return ReliableMessage.INVALID_ID;
                }
                catch (SocketException ex) when (!_closed && ex.ErrorCode == (int)SocketError.ConnectionReset)
                {
                    this.logAndReport($"发送失败: 远程主机关闭.");
                    continue;
                }
                catch (Exception ex) when (!this._closed)
                {
                    DebugHelper.WriteLine(ex.Message, nameof(getRespond));
                    this.logAndReport(ex);
                    Thread.Sleep(50);
                    continue;
                }
            }
        }

        // 缓存管理
        private async Task saveMessageToCacheAsync(IMessage msg)
        {
            // A cache that also implements the async interface is awaited; any other cache is
            // called synchronously. The log line ends in "!" or "." to show which path ran, and
            // the other cache helpers use the same split.
            if (_messageCache is IReliableMessageCacheAsync asyncCache)
            {
                if (await asyncCache.TryAddAsync(msg))
                {
                    this.logAndReport($" 入缓存: id {msg.Id}, {msg.Time}!", true);
                }
            }
            else
            {
                // A false result is not logged and does not stop AppendAsync from queuing the
                // message.
                if (_messageCache.TryAdd(msg))
                {
                    this.logAndReport($" 入缓存: id {msg.Id}, {msg.Time}.", true);
                }
            }
        }

        private async Task removeMessageFromCacheAsync(long msgId)
        {
            if (_messageCache is IReliableMessageCacheAsync asyncCache)
            {
                if (await asyncCache.TryRemoveAsync(msgId))
                {
                    this.logAndReport($" 出缓存: id {msgId}!", true);
                }
            }
            else
            {
                if (_messageCache.TryRemove(msgId))
                {
                    this.logAndReport($" 出缓存: id {msgId}.", true);
                }
            }
        }

        private async Task<IMessage[]> getMessagesFromCacheAsync(int count)
        {
            if (_messageCache is IReliableMessageCacheAsync asyncCache)
            {
                var msgs = await asyncCache.GetAsync(count);

                this.logAndReport($"取出消息: {msgs.Length} 个!", true);

                return msgs;
            }
            else
            {
                var msgs = _messageCache.Get(count);

                this.logAndReport($"取出消息: {msgs.Length} 个.", true);

                return msgs;
            }
        }

        // 网络监控
        private void restoreNetworkStatus()
        {
            if (this._networkDown)
            {
                this._networkDown = false;

                this.raiseNetworkIsOKEvent();
            }
        }

        private void checkNetworkStatus()
        {
            // Every probe raises either the problem event or the connected event, so the connected
            // event fires after each successful probe, not only after an outage.
            this._networkDown = !tryConnectTcp();

            if (this._networkDown)
            {
                this.raiseNetworkDisconnectedEvent();
            }
            else
            {
                this.raiseNetworkIsOKEvent();
            }
        }

        private bool tryConnectTcp()
        {
            var tcpClient = new TcpClient();

            try
            {
                // A TCP connect to the same address and port as the UDP target serves as the
                // reachability probe, and it blocks the resender until it succeeds or fails.
                tcpClient.Connect(this.RemoteAddress.ToString(), this.RemotePort);

                this.logAndReport("服务器连接成功!");

                return true;
            }
            catch (Exception)
            {
                this.logAndReport("服务器无法连接!");

                return false;
            }
            finally
            {
                // Closed in finally, so the probe's client is released whether the connect
                // succeeded or failed.
                tcpClient.Close();
            }
        }

        // 报告错误或进行日志记录
        private void logAndReport(Exception ex)
        {
            // Reporting swallows its own failures, including exceptions thrown by event handlers,
            // so reporting from a worker cannot end that worker.
            try
            {
                this._logger?.WriteError($"{this.ClientId} {ex.ToString()}");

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
                // The ClientId prefix lets subscribers tell apart lines from different senders.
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

        private readonly Socket _sendingSocket;

        private readonly IPEndPoint _remoteEndPoint;

        private readonly IReliableMessageCache _messageCache;

        private readonly ILogger? _logger;

        /// <summary>
        /// Shared by AppendAsync and the resender, which add messages, and by the send worker,
        /// which takes them.
        /// </summary>
        private readonly BlockQueue<IMessage> _sendingQueue = new BlockQueue<IMessage>();

        /// <summary>
        /// Set after the first send or by Close, and never reset.
        /// </summary>
        private readonly ManualResetEventSlim _sendingBeginSignal = new ManualResetEventSlim();

        #endregion
    }
}
