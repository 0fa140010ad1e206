// Stand-in for the caller's message store: the unconfirmed messages, in memory, oldest first.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lorlatro.DataTransfer.Client;

namespace Lorlatro.DataTransfer.Stubs
{
    public class MemoryMessageCache : IReliableMessageCache
    {
        public int Count()
        {
            lock (_messages) return _messages.Count;
        }

        public bool TryAdd(IMessage msg)
        {
            lock (_messages)
            {
                if (_messages.Any(m => m.Id == msg.Id)) return false;

                _messages.Add(msg);
                return true;
            }
        }

        public bool TryRemove(long id)
        {
            lock (_messages) return _messages.RemoveAll(m => m.Id == id) > 0;
        }

        public IMessage[] Get(int count)
        {
            lock (_messages) return _messages.Take(count).ToArray();
        }

        private readonly List<IMessage> _messages = new List<IMessage>();
    }

    /// <summary>
    /// The same store, answering each call on a pool thread as a remote store would.
    /// </summary>
    public class MemoryMessageCacheAsync : MemoryMessageCache, IReliableMessageCacheAsync
    {
        public Task<bool> TryAddAsync(IMessage msg) => Task.Run(() => this.TryAdd(msg));

        public Task<bool> TryRemoveAsync(long id) => Task.Run(() => this.TryRemove(id));

        public Task<IMessage[]> GetAsync(int count) => Task.Run(() => this.Get(count));
    }
}
