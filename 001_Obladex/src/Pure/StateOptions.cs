/*
 * Public types an app works with: who may write to a store, a verdict that accepts or refuses with
 * a reason, and the record StateStoreCore builds for each key it sets or receives.
 */
namespace Obladex.Pure
{
    public struct StateVerdict
    {
        public bool Accepted;
        public string Reason;

        public static StateVerdict Accept() { return new StateVerdict { Accepted = true, Reason = "" }; }
        /// <summary>
        /// A null reason becomes empty text.
        /// </summary>
        public static StateVerdict Refuse(string reason) { return new StateVerdict { Accepted = false, Reason = reason ?? "" }; }
    }

    // One key of one store, once it has been applied.
    public sealed class StateChange
    {
        public readonly string StoreId;
        public readonly string Key;
        public readonly string OldValue;
        public readonly string NewValue; // null when the key went away
        /// <summary>
        /// True only for records built by ApplySnapshot.
        /// </summary>
        public readonly bool FromSnapshot;

        internal StateChange(string storeId, string key, string oldValue, string newValue, bool fromSnapshot)
        {
            StoreId = storeId; Key = key; OldValue = oldValue; NewValue = newValue; FromSnapshot = fromSnapshot;
        }

        public bool Removed => NewValue == null;
    }
}
