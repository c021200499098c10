/*
 * OwnershipSet turns a caller's list of network views into candidates (key, current owner, whether
 * this peer owns it, whether it is needed now) and passes them to a planner that tracks each
 * object's state. On each tick, while the set is active and the shared layer is ready, the planner
 * may send ownership requests through SharedObjects, using limits copied from the options.
 * MarkUsed keeps claims alive under this set's own holder id, and Stop clears the planner and
 * releases that holder. OwnershipBatchResult collects the views granted and the views refused,
 * each with its reason.
 */
using System;
using System.Collections.Generic;
using Obladex.Pure;
using UnityEngine;

namespace Obladex.Shared
{
    // A set asks for ownership of the objects it wants a handful at a time and remembers
    // which ones are busy, instead of asking for every object of a kind all at once.
    public sealed class OwnershipSetOptions
    {
        /// <summary>
        /// The constructor copies these values into the planner rules, so changing an options
        /// object afterwards does not affect a set already built from it.
        /// </summary>
        public int MaxPendingRequests = 4;
        public float MinSecondsBetweenRequests = 0.1f;
        public float KeepSeconds = 10f;
        public float BusyRetrySeconds = 5f;
        public float NoAccessRetrySeconds = 30f;
        public float SilentOwnerSeconds = 60f;
        public float TimeoutSeconds = 3f;
    }

    public sealed class OwnershipSet
    {
        private readonly OwnershipSetPlanner _planner;
        private readonly long _holder;
        private readonly List<SetCandidate> _candidates = new List<SetCandidate>();

        public OwnershipSet(string name, OwnershipSetOptions options = null)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A set needs a name (the mod's GUID).", nameof(name));
            var o = options ?? new OwnershipSetOptions();
            Name = name;
            _planner = new OwnershipSetPlanner(new OwnershipSetRules
            {
                MaxPending = o.MaxPendingRequests,
                MinGap = o.MinSecondsBetweenRequests,
                Keep = o.KeepSeconds,
                BusyRetry = o.BusyRetrySeconds,
                NoAccessRetry = o.NoAccessRetrySeconds,
                SilentOwner = o.SilentOwnerSeconds,
                Timeout = o.TimeoutSeconds,
            });
            // Each set gets its own holder id, so MarkUsed refreshes only this set's holds and
            // Stop releases only them.
            _holder = SharedObjects.NewHolder();
        }

        public string Name { get; private set; }
        public bool Active { get; private set; }

        public int OwnedCount => _planner.Owned;
        public int PendingCount => _planner.Pending;

        // Pass what should currently be owned; `needed` optionally tells which ones are needed
        // right now. The set stays active until Stop(); calling this again replaces the list.
        public void SetWanted(IList<ZNetView> views, Predicate<ZNetView> needed = null)
        {
            // The candidate list is a reused buffer; it is cleared before filling and again after
            // the update so no views are kept between calls.
            _candidates.Clear();
            if (views != null)
                foreach (var view in views)
                    if (view != null && view.IsValid())
                    {
                        // Valid views without a ZDO are skipped, so they never become candidates.
                        var zdo = view.GetZDO(); if (zdo == null) continue;
                        _candidates.Add(new SetCandidate(SharedObjects.KeyOf(zdo.m_uid), zdo.GetOwner(),
                                                         SharedObjects.IsMine(view), needed == null || needed(view)));
                    }
            _planner.Update(_candidates, SharedObjects.Clock());
            _candidates.Clear();
            Active = true;
            SharedObjects.AddSet(this);
        }

        // Call this when the object is actually used, so the claim on it is refreshed.
        public void MarkUsed(ZNetView view)
        {
            // Does nothing for an inactive set or an object this peer does not own, so the hold is
            // never refreshed for an object that is only being asked for.
            if (!Active || !SharedObjects.IsMine(view)) return;
            // The hold lasts the configured Keep time, 10 seconds by default, from this call.
            SharedObjects.HoldKey(SharedObjects.KeyOf(view.GetZDO().m_uid), _holder, _planner.Rules.Keep);
        }

        public OwnershipSetState GetState(ZNetView view)
        {
            // Null, invalid or ZDO-less views are reported as NotWanted without asking the
            // planner.
            if (view == null || !view.IsValid() || view.GetZDO() == null) return OwnershipSetState.NotWanted;
            switch (_planner.StateOf(SharedObjects.KeyOf(view.GetZDO().m_uid), SharedObjects.Clock()))
            {
                case SetEntryState.Mine: return OwnershipSetState.Mine;
                case SetEntryState.Asking: return OwnershipSetState.Asking;
                case SetEntryState.Waiting: return OwnershipSetState.Waiting;
                case SetEntryState.Skipped: return OwnershipSetState.Skipped;
                // Any other planner state also maps to NotWanted.
                default: return OwnershipSetState.NotWanted;
            }
        }

        public void Stop()
        {
            Active = false;
            // The planner is cleared before the holds are released, so it keeps no entries for
            // objects this set no longer holds.
            _planner.Clear();
            SharedObjects.ReleaseHolder(_holder);
            SharedObjects.RemoveSet(this);
        }

        // SharedObjects calls these; nothing external should.
        internal void Tick(float now)
        {
            // Returns early when there are no entries, which avoids reading the clock or sending
            // requests.
            if (!Active || _planner.Count == 0 || !SharedObjects.IsReady) return;
            _planner.Tick(now, SharedObjects.Clock, SharedObjects.IsOwnerKey,
                          (key, onGranted, onRefused) => SharedObjects.RequestOwnership(SharedObjects.IdOf(key), onGranted, onRefused, _planner.Rules.Timeout));
        }

        internal void OnSessionReset()
        {
            // Only the planner is reset; the set is not removed and keeps its holder.
            _planner.Reset(); // claims are forgotten; `Active` stays
        }
    }

    // What the requests of one batch came back as.
    public sealed class OwnershipBatchResult
    {
        internal readonly List<ZNetView> GrantedList = new List<ZNetView>();
        internal readonly List<KeyValuePair<ZNetView, OwnershipResult>> RefusedList = new List<KeyValuePair<ZNetView, OwnershipResult>>();
        internal OwnershipBatchResult() { }

        public System.Collections.Generic.IList<ZNetView> Granted => GrantedList.AsReadOnly();
        public System.Collections.Generic.IList<KeyValuePair<ZNetView, OwnershipResult>> Refused => RefusedList.AsReadOnly();
        /// <summary>
        /// Counts only refused entries; for example, two refusals with this reason and one with
        /// another give 2.
        /// </summary>
        public int CountOf(OwnershipResult reason)
        {
            int n = 0;
            foreach (var r in RefusedList) if (r.Value == reason) ++n;
            return n;
        }
    }
}
