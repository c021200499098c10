/*
 * Negotiates which peer owns a shared object through an IOwnershipWorld. Request settles at once
 * when the object is gone, already owned locally or unowned (it is then claimed); otherwise it
 * stores a pending entry and sends a request to the current owner, whose side answers through
 * OnRequest and Decide. OnReply and Tick move each pending entry between waiting for a reply, one
 * scheduled retry and waiting for ownership to actually arrive, so Tick must be called regularly
 * for retries and deadlines to happen. Holds let the owner refuse requests for a while, and every
 * outcome passes through Finish, which counts it and runs the caller's callback.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    internal sealed class OwnershipProtocol
    {
        /// <summary>
        /// Upper bound for any single hold: Hold clamps its seconds to 0..10, so asking for 30
        /// gives 10.
        /// </summary>
        public const float MaxHoldSeconds = 10f;
        public const float RetryDelaySeconds = 0.25f;
        /// <summary>
        /// Added to the deadline when the owner says Granted, because the object only counts as
        /// ours once IsOwner turns true; a request with a 2 s timeout made at 100 gets deadline
        /// 102, which becomes 105 after the grant.
        /// </summary>
        public const float OwnerDataGraceSeconds = 3f;
        public const long DefaultHolder = 0L;

        private readonly IOwnershipWorld _world;
        /// <summary>
        /// Outgoing requests still waiting for an outcome, keyed by the id Request returned.
        /// </summary>
        private readonly Dictionary<long, Pending> _pending = new Dictionary<long, Pending>();
        /// <summary>
        /// Per object, each holder's expiry time; an object counts as held while any holder's time
        /// is still ahead of now.
        /// </summary>
        private readonly Dictionary<ObjectKey, Dictionary<long, float>> _holds
            = new Dictionary<ObjectKey, Dictionary<long, float>>();
        /// <summary>
        /// Ids start at 1, so the 0 that Request returns for a settled request never matches a
        /// pending id.
        /// </summary>
        private long _nextId = 1;

        public Action<Exception> CallbackError;
        public int PendingCount { get { return _pending.Count; } }
        /// <summary>
        /// Expires old holds first, so the count is of objects with at least one live hold.
        /// </summary>
        public int HoldCount(float now) { ExpireHolds(now); return _holds.Count; }

        /// <summary>
        /// One counter per result, indexed by the enum's integer value; results outside 0..8 are
        /// not counted.
        /// </summary>
        private readonly long[] _resultCounts = new long[9];
        public long[] ResultCounts { get { return (long[])_resultCounts.Clone(); } }

        public OwnershipProtocol(IOwnershipWorld world)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
        }

        /// <summary>
        /// Returns 0 when the outcome is already known and its callback has already run, otherwise
        /// the id of the pending request; timeouts below 0.5 s are raised to 0.5 s.
        /// </summary>
        public long Request(
            ObjectKey key, long playerId, float now, float timeoutSeconds,
            Action onGranted, Action<OwnershipResult> onRefused)
        {
            if (!_world.Exists(key))
            {
                Finish(null, onRefused, OwnershipResult.Gone);
                return 0;
            }

            if (_world.IsOwner(key))
            {
                Finish(onGranted, null, OwnershipResult.Granted);
                return 0;
            }

            long owner = _world.OwnerOf(key);
            // Owner 0 means nobody owns the object, so it is claimed without asking anyone.
            if (owner == 0)
            {
                _world.Claim(key);
                Finish(onGranted, null, OwnershipResult.Granted);
                return 0;
            }

            var p = new Pending
            {
                Id = _nextId++,
                Key = key,
                PlayerId = playerId,
                AskedPeer = owner,
                Deadline = now + Math.Max(0.5f, timeoutSeconds),
                Stage = Stage.WaitReply,
                OnGranted = onGranted,
                OnRefused = onRefused,
            };
            // Stored before the send, so a reply delivered while SendRequest runs still finds its
            // entry.
            _pending[p.Id] = p;
            _world.SendRequest(owner, key, playerId, p.Id);
            return p.Id;
        }

        public void OnRequest(long fromPeer, ObjectKey key, long playerId, long requestId, float now)
        {
            // Runs on the owner's side; on Granted, GiveTo hands the object to the asking peer
            // before the reply is sent.
            OwnershipResult result = Decide(key, fromPeer, playerId, now);
            if (result == OwnershipResult.Granted)
                _world.GiveTo(key, fromPeer);
            _world.SendReply(fromPeer, requestId, result);
        }

        /// <summary>
        /// Checks run in a fixed order: a missing object, then not being the owner, then an active
        /// hold, and only after those the world's own rules.
        /// </summary>
        public OwnershipResult Decide(ObjectKey key, long fromPeer, long playerId, float now)
        {
            if (!_world.Exists(key))
                return OwnershipResult.Gone;
            if (!_world.IsOwner(key))
                return OwnershipResult.NotOwner;
            if (IsHeld(key, now))
                return OwnershipResult.Held;
            return _world.Check(key, fromPeer, playerId);
        }

        public void OnReply(long fromPeer, long requestId, OwnershipResult result, float now)
        {
            Pending p;
            // Unknown ids, duplicate replies and replies for entries already past the waiting
            // stage are dropped.
            if (!_pending.TryGetValue(requestId, out p) || p.Stage != Stage.WaitReply)
                return;
            // Only the peer asked last counts, so after a retry to a new owner a late answer from
            // the old one is ignored.
            if (fromPeer != p.AskedPeer)
                return;

            if (result == OwnershipResult.Granted)
            {
                // A grant does not finish the request; it waits until ownership shows up locally,
                // and the Tick call completes it right away if that has already happened.
                p.Stage = Stage.WaitOwnerData;
                p.Deadline += OwnerDataGraceSeconds;
                Tick(now);
                return;
            }

            // The first NotOwner schedules one retry 0.25 s later with a fresh owner lookup; a
            // second NotOwner ends the request.
            if (result == OwnershipResult.NotOwner && !p.Retried)
            {
                p.Retried = true;
                p.Stage = Stage.RetryAt;
                p.RetryAt = now + RetryDelaySeconds;
                return;
            }

            // Any other result ends the request, and Finish passes it to the refusal callback.
            Complete(p, result);
        }

        public void Tick(float now)
        {
            if (_pending.Count == 0)
            {
                ExpireHolds(now);
                return;
            }

            // Works on a copy because Complete removes entries, and callbacks run for earlier
            // entries may complete or reset others, which the ContainsKey check skips.
            var pending = new List<Pending>(_pending.Values);
            foreach (Pending p in pending)
            {
                if (!_pending.ContainsKey(p.Id))
                    continue;

                if (!_world.Exists(p.Key))
                {
                    Complete(p, OwnershipResult.Gone);
                    continue;
                }

                // Ownership seen locally settles both the grant wait and a scheduled retry; an
                // entry still waiting for a reply stays open.
                if (p.Stage == Stage.WaitOwnerData || p.Stage == Stage.RetryAt)
                {
                    if (_world.IsOwner(p.Key))
                    {
                        Complete(p, OwnershipResult.Granted);
                        continue;
                    }
                }

                // The retry re-reads the owner: unowned means claim it now, otherwise ask the new
                // owner; Retried stays set, so another NotOwner ends it, and the deadline is not
                // extended.
                if (p.Stage == Stage.RetryAt && now >= p.RetryAt)
                {
                    long owner = _world.OwnerOf(p.Key);
                    if (owner == 0)
                    {
                        _world.Claim(p.Key);
                        Complete(p, OwnershipResult.Granted);
                    }
                    else
                    {
                        p.AskedPeer = owner;
                        p.Stage = Stage.WaitReply;
                        _world.SendRequest(owner, p.Key, p.PlayerId, p.Id);
                    }
                    continue;
                }

                // Reached in every stage, so a scheduled retry or a grant wait also ends as
                // NoAnswer once its deadline passes.
                if (now >= p.Deadline)
                    Complete(p, OwnershipResult.NoAnswer);
            }

            ExpireHolds(now);
        }

        public bool Hold(ObjectKey key, float now, float seconds)
        {
            return Hold(key, DefaultHolder, now, seconds);
        }

        /// <summary>
        /// Only the current owner can hold; a second hold by the same holder replaces its expiry,
        /// which can also shorten it, and a zero or negative time gives a hold that is already
        /// over.
        /// </summary>
        public bool Hold(ObjectKey key, long holder, float now, float seconds)
        {
            if (!_world.IsOwner(key))
                return false;
            Dictionary<long, float> d;
            if (!_holds.TryGetValue(key, out d)) { d = new Dictionary<long, float>(); _holds[key] = d; }
            d[holder] = now + Math.Min(MaxHoldSeconds, Math.Max(0f, seconds));
            return true;
        }

        public void Release(ObjectKey key)
        {
            Release(key, DefaultHolder);
        }

        public void Release(ObjectKey key, long holder)
        {
            Dictionary<long, float> d;
            if (!_holds.TryGetValue(key, out d))
                return;
            d.Remove(holder);
            // The key is dropped with its last holder, so _holds.Count is a count of held objects.
            if (d.Count == 0)
                _holds.Remove(key);
        }

        public void ReleaseHolder(long holder)
        {
            if (_holds.Count == 0)
                return;
            foreach (ObjectKey key in new List<ObjectKey>(_holds.Keys))
                Release(key, holder);
        }

        /// <summary>
        /// Does not remove expired entries; it only checks whether any holder's time is still
        /// ahead.
        /// </summary>
        public bool IsHeld(ObjectKey key, float now)
        {
            Dictionary<long, float> d;
            if (!_holds.TryGetValue(key, out d))
                return false;
            foreach (float until in d.Values)
                if (now < until)
                    return true;
            return false;
        }

        public bool IsHeldBy(ObjectKey key, long holder, float now)
        {
            Dictionary<long, float> d;
            float until;
            return _holds.TryGetValue(key, out d) && d.TryGetValue(holder, out until) && now < until;
        }

        /// <summary>
        /// Every pending request gets the given result through its callbacks before whatever is
        /// left in the tables is cleared along with all holds.
        /// </summary>
        public void Reset(OwnershipResult result)
        {
            foreach (Pending p in new List<Pending>(_pending.Values))
                Complete(p, result);
            _pending.Clear();
            _holds.Clear();
        }

        private void ExpireHolds(float now)
        {
            if (_holds.Count == 0)
                return;
            // Expired pairs are collected first because the dictionaries cannot change while they
            // are being enumerated; the list is only created when something expired.
            List<KeyValuePair<ObjectKey, long>> expired = null;
            foreach (KeyValuePair<ObjectKey, Dictionary<long, float>> kv in _holds)
                foreach (KeyValuePair<long, float> h in kv.Value)
                    if (now >= h.Value)
                        (expired ?? (expired = new List<KeyValuePair<ObjectKey, long>>()))
                            .Add(new KeyValuePair<ObjectKey, long>(kv.Key, h.Key));
            if (expired != null)
                foreach (KeyValuePair<ObjectKey, long> e in expired)
                    Release(e.Key, e.Value);
        }

        private void Complete(Pending p, OwnershipResult result)
        {
            _pending.Remove(p.Id);
            Finish(p.OnGranted, p.OnRefused, result);
        }

        /// <summary>
        /// The count is raised before the callback runs; Granted runs only onGranted, every other
        /// result only onRefused, and a throwing callback goes to CallbackError or is dropped when
        /// none is set.
        /// </summary>
        private void Finish(Action onGranted, Action<OwnershipResult> onRefused, OwnershipResult result)
        {
            int index = (int)result;
            if (index >= 0 && index < _resultCounts.Length)
                _resultCounts[index]++;
            try
            {
                if (result == OwnershipResult.Granted)
                {
                    if (onGranted != null) onGranted();
                }
                else if (onRefused != null)
                    onRefused(result);
            }
            catch (Exception ex)
            {
                if (CallbackError != null) CallbackError(ex);
            }
        }

        private enum Stage
        {
            WaitReply,
            RetryAt,
            WaitOwnerData,
        }

        /// <summary>
        /// One outgoing request; Deadline is absolute time, RetryAt is read only in the RetryAt
        /// stage, and Retried allows one retry per request.
        /// </summary>
        private sealed class Pending
        {
            public long Id;
            public ObjectKey Key;
            public long PlayerId;
            public long AskedPeer;
            public float Deadline;
            public float RetryAt;
            public bool Retried;
            public Stage Stage;
            public Action OnGranted;
            public Action<OwnershipResult> OnRefused;
        }
    }
}
