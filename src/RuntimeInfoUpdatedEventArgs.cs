using System;
using ijw.Next;

namespace Lorlatro.DataTransfer.Client
{
    public class RuntimeInfoUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one progress line; an instance is never built with a null text.
        /// </summary>
        public RuntimeInfoUpdatedEventArgs(string info)
        {
            // A null text throws here, so handlers can read RuntimeInfo without a null check.
            info.ShouldBeNotNullArgument(nameof(info));

            RuntimeInfo = info;
        }

        public string RuntimeInfo { get; }
    }
}
