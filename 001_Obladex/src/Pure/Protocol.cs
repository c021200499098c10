using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
    // When an object message may still be waiting, what to do when its object is here, and who to
    // hand a message to when its argument is stale.
    internal static class OwnerMessageRules
    {
        // How many times a message may be relayed.
        public const int MaxHops = 2;

        // How long a message may wait for its object.
        public const float WaitSeconds = 3f;
        public const int MaxWaiting = 256;

        // Sending a message back down the link it came in on: only a message not yet relayed, whose
        // object is owned by the peer that sent it.
        public static bool ReturnToSender(bool exists, long owner, long localPeer, long immediateSender, int hops)
        {
            return exists && hops == 0 && owner != 0 && owner != localPeer
                && owner == immediateSender && hops < MaxHops;
        }

        // What to do with an object message once its object is here.
        public static OwnerMessageAction Decide(bool exists, bool isOwner, long owner,
            long localPeer, long immediateSender, int hops)
        {
            if (!exists || hops < 0 || hops > MaxHops) return OwnerMessageAction.Drop;
            if (isOwner) return OwnerMessageAction.Deliver;
            if (owner != 0 && owner != localPeer && owner != immediateSender && hops < MaxHops)
                return OwnerMessageAction.Forward;
            return OwnerMessageAction.Wait;
        }
    }

    // Object messages that have to wait for their object to exist, or for the connection it came
    // from to be known.
    internal sealed class OwnerMessageQueue<T>
    {
        private sealed class Entry
        {
            public ObjectKey Key;
            public T Message;
            public int Hops;
            public long ImmediateSender;
            public float Added;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public int Count { get { return _entries.Count; } }

        // Waits for a message; false when there is no room, in which case the message is dropped at
        // once.
        public bool Add(ObjectKey key, T message, int hops, long immediateSender, float now)
        {
            if (_entries.Count >= OwnerMessageRules.MaxWaiting) return false;
            _entries.Add(new Entry { Key = key, Message = message, Hops = hops, ImmediateSender = immediateSender, Added = now });
            return true;
        }

        // Each waiting message is judged against the object as it is now; messages whose answer is
        // neither deliver, forward nor drop stay for as long as WaitSeconds lets them.
        public void Tick(float now,
            Func<ObjectKey, bool> exists, Func<ObjectKey, bool> isOwner, Func<ObjectKey, long> ownerOf,
            long localPeer,
            Action<ObjectKey, T> deliver, Action<ObjectKey, T, long, int> forward,
            Action<ObjectKey, T> onDropped)
        {
            if (_entries.Count == 0) return;

            foreach (Entry e in _entries.ToArray())
            {
                bool objectExists = exists(e.Key);
                bool owned = objectExists && isOwner(e.Key);
                long owner = objectExists ? ownerOf(e.Key) : 0;
                OwnerMessageAction action = OwnerMessageRules.Decide(objectExists, owned, owner, localPeer,
                    e.ImmediateSender, e.Hops);

                if (action == OwnerMessageAction.Wait && now < e.Added + OwnerMessageRules.WaitSeconds) continue;

                _entries.Remove(e);
                if (action == OwnerMessageAction.Deliver)
                    deliver(e.Key, e.Message);
                else if (action == OwnerMessageAction.Forward)
                    forward(e.Key, e.Message, owner, e.Hops + 1);
                else if (action == OwnerMessageAction.Wait &&
                    OwnerMessageRules.ReturnToSender(objectExists, owner, localPeer, e.ImmediateSender, e.Hops))
                {
                    // Owned by whom we received it from: give it back rather than forget it.
                    forward(e.Key, e.Message, owner, e.Hops + 1);
                }
                else
                    onDropped(e.Key, e.Message);
            }
        }

        public void Clear() { _entries.Clear(); }
    }

    // Identifies a network object independently of any network handle, by its ZDOID (user id + id).
    internal struct ObjectKey : IEquatable<ObjectKey>
    {
        public readonly long User;
        public readonly uint Id;

        public ObjectKey(long user, uint id) { User = user; Id = id; }

        public bool IsNone { get { return User == 0 && Id == 0; } }

        public bool Equals(ObjectKey o) { return User == o.User && Id == o.Id; }
        public override bool Equals(object o) { return o is ObjectKey && Equals((ObjectKey)o); }
        public override int GetHashCode() { return unchecked(User.GetHashCode() * 397 ^ (int)Id); }
        public override string ToString() { return User + ":" + Id; }
    }
}
