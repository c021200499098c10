/*
 * Defers actions and runs them later, in posting order, on whichever caller invokes Drain. Drain
 * keeps looping until the queue is empty, so actions posted while it runs are picked up in the
 * same call.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    // A queue that is filled from anywhere and emptied, one at a time, by
    // `Drain`. A `Drain` called while one is already running returns at once,
    // so an action that posts more work has it run after itself rather than
    // inside itself.
    internal sealed class StateEventQueue
    {
        public System.Action<System.Exception> ErrorSink;

        readonly Queue<System.Action> _queue = new Queue<System.Action>();
        bool _draining;

        public int Count => _queue.Count;

        public void Post(System.Action action)
        {
            if (action != null) _queue.Enqueue(action);
        }

        // Run everything and keep going until there is nothing; nested calls are
        // ignored.
        public void Drain()
        {
            // A nested Drain returns here, and the outer loop runs what was posted.
            if (_draining) return;
            _draining = true;
            try
            {
                while (_queue.Count > 0)
                {
                    var a = _queue.Dequeue();
                    // An exception goes to ErrorSink, or is dropped when none is set, and the next
                    // action still runs.
                    try { a(); }
                    catch (Exception x) { if (ErrorSink != null) ErrorSink(x); }
                }
            }
            finally { _draining = false; }
        }

        public void Clear() { _queue.Clear(); }
    }
}
