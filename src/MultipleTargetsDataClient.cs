/*
 * Fans one stream of text out to several remote endpoints by holding one sender per endpoint and
 * passing each call on to every sender. An endpoint paired with a message cache gets a confirming
 * ReliableDataClient; an endpoint paired with null gets a plain SimpleDataClient. Each child's
 * events are raised again from this object, with the child kept as sender, so subscribers can tell
 * the targets apart by sender or ClientId. A running flag makes repeated Start or Stop calls do
 * nothing, while Close ignores the flag and closes every child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ijw.Next;
using ijw.Next.Collection;
using ijw.Next.Log;

namespace Lorlatro.DataTransfer.Client
{
    public class MultipleTargetsDataClient
    {
        public MultipleTargetsDataClient(IEnumerable<IPEndPoint> remoteEndPoints,
            ILogger? logger = null,
            IEnumerable<string>? clientIds = null)
            // A null cache for each endpoint gives a plain client whose events are forwarded.
            : this(remoteEndPoints, remoteEndPoints?.Select(p => (IReliableMessageCache?)null), logger, clientIds)
        {
        }

        /// <summary>
        /// Keys and Values of one dictionary are enumerated in matching order, so each endpoint is
        /// paired with its own cache.
        /// </summary>
        public MultipleTargetsDataClient(Dictionary<IPEndPoint, IReliableMessageCache> transferConfig,
            ILogger? logger = null,
            IEnumerable<string>? clientIds = null)
            : this(transferConfig.Keys, transferConfig.Values, logger, clientIds)
        {
        }

        public MultipleTargetsDataClient(IEnumerable<IPEndPoint> remoteEndPoints,
            IEnumerable<IReliableMessageCache?> caches,
            ILogger? logger = null,
            IEnumerable<string>? clientIds = null)
        {
            remoteEndPoints.ShouldBeNotNullArgument(nameof(remoteEndPoints));
            remoteEndPoints.ShouldEachSatisfy(r => r != null);
            caches.ShouldBeNotNullArgument(nameof(caches));

            // Copied to an array, so later changes to the caller's sequence do not alter the
            // reported servers.
            this.RemoteServers = remoteEndPoints.ToArray();

            // Endpoints and caches are walked in pairs: a non-null cache picks the confirming
            // sender and a null one the plain sender. ToList creates the clients once, so every
            // later call acts on the same objects.
            _clients = (remoteEndPoints, caches).ForEachPairSelect((p, c) =>
                c != null
                    ? new ReliableDataClient(p, c, logger) as IDataClient
                    : new SimpleDataClient(p, logger))
                .ToList();

            _logger = logger;

            // Each handler raises the event again with the child as sender, not this object, and
            // reads the event field only when it fires, so subscribers added after construction
            // still receive events.
            foreach (var client in _clients)
            {
                client.ErrorOccured += (s, e) =>
                {
                    ErrorOccured?.Invoke(s, e);
                };

                client.RuntimeInfoUpdated += (s, e) =>
                {
                    RuntimeInfoUpdated?.Invoke(s, e);
                };

                // Only confirming clients have network and confirmation events, so endpoints
                // served by plain clients never cause these events to fire.
                if (client is IReliableDataClient rclient)
                {
                    rclient.NetworkConnectedEvent += (s, e) =>
                    {
                        NetworkConnectedEvent?.Invoke(s, e);
                    };

                    rclient.NetworkProblemEvent += (s, e) =>
                    {
                        NetworkProblemEvent?.Invoke(s, e);
                    };

                    rclient.MessageRecievingConfirm += (s, e) =>
                    {
                        MessageRecievingConfirm?.Invoke(s, e);
                    };
                }
            }

            // Without given ids, clients are named "Sender-" followed by their position index;
            // with ids, each client takes the id paired with it in order.
            if (clientIds == null)
            {
                _clients.ForEach((c, i) => c.ClientId = "Sender-" + i);
            }
            else
            {
                (_clients, clientIds).ForEachPair((c, id) => c.ClientId = id);
            }
        }

        /// <summary>
        /// Endpoint order here matches the order of the children in _clients.
        /// </summary>
        public IEnumerable<IPEndPoint> RemoteServers { get; }

        public event EventHandler<NetworkStatusChangedEventArgs>? NetworkConnectedEvent;

        public event EventHandler<NetworkStatusChangedEventArgs>? NetworkProblemEvent;

        public event EventHandler<MessageTransferConfirmedEventArgs>? MessageRecievingConfirm;

        public event EventHandler<ErrorOccursEventArgs>? ErrorOccured;

        public event EventHandler<RuntimeInfoUpdatedEventArgs>? RuntimeInfoUpdated;

        public void Append(string tosend)
        {
            // The text is logged once for all targets, not once per child.
            this._logger?.WriteInfo("多地址发送器: 收到新数据: " + tosend);

            // Children get the text in list order. A confirming child that refuses, for example
            // because it was not started, throws here, and the children after it do not get the
            // text.
            foreach (var client in this._clients)
            {
                client.Append(tosend);
            }
        }

        /// <summary>
        /// Confirming clients get the call without waiting on it, though a refusal is thrown at
        /// once; plain clients take the text at once.
        /// </summary>
        public void AppendAsync(string tosend)
        {
            this._logger?.WriteInfo("多地址发送器: 收到新数据: " + tosend);

            foreach (var client in this._clients)
            {
                if (client is IReliableDataClient rclient)
                {
                    var appending = rclient.AppendAsync(tosend);
                    if (appending.IsFaulted) appending.GetAwaiter().GetResult();
                }
                else
                {
                    client.Append(tosend);
                }
            }
        }

        public void Start()
        {
            // A repeat call returns here, so each child's Start, which launches its worker tasks,
            // runs only once per running period.
            if (this._running) { return; }

            this._logger?.WriteInfo("多地址发送器: 启动 ==================");

            this._running = true;

            foreach (var client in this._clients)
            {
                client.Start();
            }
        }

        public void Stop()
        {
            // Stop is ignored unless Start ran, so children are only stopped after they were
            // started.
            if (!this._running) return;

            this._running = false;

            foreach (var client in this._clients)
            {
                client.Stop();
            }

            this._logger?.WriteInfo("多地址发送器: 已停止-------");
        }

        public void Close()
        {
            // The flag is cleared without the Stop guard, so Close works whether or not the sender
            // was started; each child's Close stops that child first.
            this._running = false;

            foreach (var client in this._clients)
            {
                client.Close();
            }

            this._logger?.WriteInfo("多地址发送器: 已关闭 ================");
        }

        #region "Implementation"

        /// <summary>
        /// One sender per endpoint, in endpoint order, created once in the constructor.
        /// </summary>
        private readonly List<IDataClient> _clients;

        private readonly ILogger? _logger;

        /// <summary>
        /// Read and written only by Start, Stop and Close.
        /// </summary>
        private bool _running = false;

        #endregion
    }
}
