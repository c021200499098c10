/*
 * Collects one result per request index and reports once, after Seal has been called and every
 * index has an answer, splitting results into granted indices and refused index-result pairs, both
 * in index order. With a count of zero, Seal alone finishes it with two empty arrays.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    // Collects answers for more than one request and says once when all of them have one.
    internal sealed class OwnershipBatch
    {
        /// <summary>
        /// Null marks an index still without an answer.
        /// </summary>
        private readonly OwnershipResult?[] _answers;
        private readonly Action<int[], KeyValuePair<int, OwnershipResult>[]> _onDone;
        private int _open;
        private bool _sealed;

        public Action<Exception> CallbackError;
        public bool IsDone { get; private set; }
        public int Count { get { return _answers.Length; } }

        public OwnershipBatch(int count, Action<int[], KeyValuePair<int, OwnershipResult>[]> onDone)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            _answers = new OwnershipResult?[count];
            _open = count;
            _onDone = onDone;
        }

        public void Answer(int index, OwnershipResult result)
        {
            // Out-of-range indices and second answers for the same index are ignored, so _open
            // drops once per index.
            if (index < 0 || index >= _answers.Length || _answers[index].HasValue)
                return;
            _answers[index] = result;
            _open--;
            TryFinish();
        }

        // Call once after all requests are out; count can still be empty.
        public void Seal()
        {
            if (_sealed)
                return;
            _sealed = true;
            TryFinish();
        }

        private void TryFinish()
        {
            // IsDone makes sure onDone runs at most once.
            if (!_sealed || _open > 0 || IsDone)
                return;
            IsDone = true;

            var granted = new List<int>();
            var refused = new List<KeyValuePair<int, OwnershipResult>>();
            for (int i = 0; i < _answers.Length; i++)
            {
                // Every slot has a value here, because _open only reaches 0 once each index has
                // been answered.
                OwnershipResult r = _answers[i].Value;
                if (r == OwnershipResult.Granted)
                    granted.Add(i);
                else
                    refused.Add(new KeyValuePair<int, OwnershipResult>(i, r));
            }

            if (_onDone == null)
                return;
            // An exception from onDone goes to CallbackError, or is dropped when none is set.
            try { _onDone(granted.ToArray(), refused.ToArray()); }
            catch (Exception e) { if (CallbackError != null) CallbackError(e); }
        }
    }
}
