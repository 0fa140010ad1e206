using System;

namespace Lorlatro.DataTransfer.Client
{
    /// <summary>
    /// A message that the server confirms by sending its id back.
    /// </summary>
    public interface IMessage
    {
        long Id { get; }

        DateTime Time { get; }

        byte[] Datagram { get; }
    }
}
