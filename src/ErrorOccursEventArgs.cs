/*
 * Carries an error's title, which is guarded against null, and its detail text, which falls back
 * to a fixed placeholder when none is passed.
 */
using System;
using ijw.Next;

namespace Lorlatro.DataTransfer.Client
{
    public class ErrorOccursEventArgs : EventArgs
    {
        public ErrorOccursEventArgs(string title, string details = null)
        {
            title.ShouldBeNotNullArgument(nameof(title));

            this.ErrorTitle = title;
            this.ErrorDetail = details ?? "无详细信息";
        }

        public string ErrorTitle { get; }
        public string ErrorDetail { get; }
    }
}
