/*
 * Extends the sender contract with delivery confirmation: a retry interval, an awaitable append,
 * completion state, and events for confirmed messages and for network status changes.
 */
using System;
using System.Threading.Tasks;

namespace Lorlatro.DataTransfer.Client
{
    public interface IReliableDataClient : IDataClient
    {
        bool Completed { get; }

        int RetryInterval { get; set; }

        event EventHandler<MessageTransferConfirmedEventArgs> MessageRecievingConfirm;

        event EventHandler<NetworkStatusChangedEventArgs> NetworkConnectedEvent;

        event EventHandler<NetworkStatusChangedEventArgs> NetworkProblemEvent;

        Task AppendAsync(string toSend);
    }
}
