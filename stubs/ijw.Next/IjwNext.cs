// Stand-in for the ijw.Next helper package, which no registry here serves: only the members that
// Lorlatro.DataTransfer.Client calls, each doing its work on the .NET base library.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ijw.Next
{
    public static class ArgumentCheckExtensions
    {
        public static void ShouldBeNotNullArgument<T>(this T value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
        }

        public static void ShouldEachSatisfy<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            if (!items.All(predicate)) throw new ArgumentException("有元素不满足条件.");
        }

        public static void ShouldLessThan(this int value, int limit)
        {
            if (value >= limit) throw new ArgumentOutOfRangeException(nameof(value), value, $"应小于 {limit}.");
        }
    }

    public static class DebugHelper
    {
        public static void WriteLine(string text, string category) => Debug.WriteLine(text, category);
    }
}

namespace ijw.Next.Collection
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int index = 0;
            foreach (var item in items) action(item, index++);
        }

        /// <summary>
        /// Pairs the two sequences by position, up to the end of the shorter.
        /// </summary>
        public static void ForEachPair<T1, T2>(this (IEnumerable<T1> First, IEnumerable<T2> Second) pair, Action<T1, T2> action)
        {
            foreach (var (x, y) in pair.First.Zip(pair.Second)) action(x, y);
        }

        public static IEnumerable<TResult> ForEachPairSelect<T1, T2, TResult>(this (IEnumerable<T1> First, IEnumerable<T2> Second) pair, Func<T1, T2, TResult> selector)
            => pair.First.Zip(pair.Second, selector);
    }
}

namespace ijw.Next.Log
{
    public interface ILogger
    {
        void WriteInfo(string text);

        void WriteDebug(string text);

        void WriteError(string text);
    }
}

namespace ijw.Next.Threading.Tasks
{
    public static class TaskHelper
    {
        // Each worker blocks for its whole life, so each gets a thread of its own.
        public static Task Run(Action action)
            => Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);

        public static Task Run(Func<Task> action)
            => Task.Factory.StartNew(action, TaskCreationOptions.LongRunning).Unwrap();
    }

    public class BlockQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();

        public void Enqueue(T item) => _items.Add(item);

        /// <summary>
        /// Blocks while the queue is empty.
        /// </summary>
        public T Dequeue() => _items.Take();

        public T[] ToArray() => _items.ToArray();
    }
}
