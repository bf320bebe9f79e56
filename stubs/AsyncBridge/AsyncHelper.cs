// Stand-in for the outside AsyncBridge helper, which no registry serves. It holds only what this
// code base calls: a disposable that blocks until the tasks given to Run have finished and their
// results have been handed to the continuations.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AsyncBridge.AsyncHelper
{
    public static class AsyncHelper
    {
        public static AsyncWait Wait => new AsyncWait();
    }

    public sealed class AsyncWait : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();

        /// <summary>
        /// The task's exception, if any, is thrown as it is from Dispose, at the end of the using
        /// block.
        /// </summary>
        public void Run<T>(Task<T> task, Action<T> continuation)
        {
            _pending.Add(() => continuation(task.GetAwaiter().GetResult()));
        }

        public void Dispose()
        {
            foreach (var action in _pending)
            {
                action();
            }
            _pending.Clear();
        }
    }
}
