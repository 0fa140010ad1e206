using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Lorlatro.DataTransfer.Client.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls until the condition holds, for 10 seconds at most; returns whether it held.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10)) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps each line that the server stand-in prints.
    /// </summary>
    internal class LineRecorder : TextWriter
    {
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public override Encoding Encoding => Encoding.UTF8;

        public override void WriteLine(string? value) => Lines.Enqueue(value!);

        public bool Has(string part) => Lines.Any(l => l.Contains(part));
    }
}
