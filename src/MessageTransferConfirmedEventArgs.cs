/*
 * Carries the id of a message whose receipt the remote side confirmed.
 */
using System;

namespace Lorlatro.DataTransfer.Client
{
    public class MessageTransferConfirmedEventArgs : EventArgs
    {
        public MessageTransferConfirmedEventArgs(long msgId)
        {
            this.MsgId = msgId;
        }

        public long MsgId { get; set; }
    }
}
