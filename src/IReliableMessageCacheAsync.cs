using System.Threading.Tasks;

namespace Lorlatro.DataTransfer.Client
{
    /// <summary>
    /// A cache whose calls the client awaits instead of running them on its own thread.
    /// </summary>
    public interface IReliableMessageCacheAsync : IReliableMessageCache
    {
        Task<bool> TryAddAsync(IMessage msg);

        Task<bool> TryRemoveAsync(long id);

        Task<IMessage[]> GetAsync(int count);
    }
}
