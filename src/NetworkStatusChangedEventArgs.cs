using System;

namespace Lorlatro.DataTransfer.Client
{
    public class NetworkStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The text is stored as given and may be null.
        /// </summary>
        public NetworkStatusChangedEventArgs(string problemDetails)
        {
            this.Details = problemDetails;
        }

        public string Details { get; set; }
    }
}
