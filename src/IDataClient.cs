/*
 * Common contract that the plain and confirming UDP senders both implement, so a multi-target
 * sender can drive them alike: queue text, control the lifecycle, and surface errors and log lines
 * as events.
 */
using System;
using System.Net;

namespace Lorlatro.DataTransfer.Client
{
    public interface IDataClient
    {
        string ClientId { get; set; }

        IPAddress RemoteAddress { get; }

        int RemotePort { get; }

        event EventHandler<ErrorOccursEventArgs> ErrorOccured;

        event EventHandler<RuntimeInfoUpdatedEventArgs> RuntimeInfoUpdated;

        void Append(string toSend);

        void Close();

        void Start();

        void Stop();
    }
}
