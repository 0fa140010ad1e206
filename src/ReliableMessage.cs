using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Lorlatro.DataTransfer.Client
{
    /// <summary>
    /// Datagram: the 8-byte id, the time as TIME_TEMPLATE text, then the text, all UTF-8; the server
    /// confirms by sending back the id and the time.
    /// </summary>
    public class ReliableMessage : IMessage
    {
        public const string TIME_TEMPLATE = "yyyy-MM-dd HH:mm:ss.fff";

        public const long INVALID_ID = -1;

        public ReliableMessage(string text)
        {
            this.Id = Interlocked.Increment(ref _lastId);
            this.Time = DateTime.Now;
            this.Datagram = BitConverter.GetBytes(this.Id)
                .Concat(Encoding.UTF8.GetBytes(this.Time.ToString(TIME_TEMPLATE, CultureInfo.InvariantCulture)))
                .Concat(Encoding.UTF8.GetBytes(text))
                .ToArray();
        }

        public long Id { get; }

        public DateTime Time { get; }

        public byte[] Datagram { get; }

        public static DateTime ToDateTime(string timeString)
            => DateTime.ParseExact(timeString, TIME_TEMPLATE, CultureInfo.InvariantCulture);

        private static long _lastId = 0;
    }
}
