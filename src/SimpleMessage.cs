using System.Text;

namespace Lorlatro.DataTransfer.Client
{
    /// <summary>
    /// A text sent once as UTF-8, with no id to confirm.
    /// </summary>
    public class SimpleMessage
    {
        public SimpleMessage(string rawString)
        {
            this.RawString = rawString;
            this.Datagram = Encoding.UTF8.GetBytes(rawString);
        }

        public string RawString { get; }

        public byte[] Datagram { get; }
    }
}
