namespace Lorlatro.DataTransfer.Client
{
    /// <summary>
    /// Holds the messages not yet confirmed; the caller hands one in.
    /// </summary>
    public interface IReliableMessageCache
    {
        int Count();

        bool TryAdd(IMessage msg);

        bool TryRemove(long id);

        /// <summary>
        /// At most count messages, oldest first.
        /// </summary>
        IMessage[] Get(int count);
    }
}
