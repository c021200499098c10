/*
 * Small decisions used around the stores: whether a writer may write, what state a client's copy
 * is in, how a delta relates to the revision already held, and the byte allowance StateStoreCore
 * draws on.
 */
namespace Obladex.Pure
{
    internal static class StateAccessRules
    {
        public static bool Allowed(StateWriteAccess access, bool isAdmin)
        {
            if (access == StateWriteAccess.AdminOnly) return isAdmin;
            if (access == StateWriteAccess.Anyone) return true;
            // Any other value, such as an out-of-range cast, is refused.
            return false;
        }
    }

    internal static class StateReadiness
    {
        // Where an app's copy comes from, and whether it is there yet.
        //
        //   * `Local`   this process is the one that owns the store
        //   * `Live`    a subscribe was answered and the store is there
        //   * `Waiting` the game has not said yet whether the server is there,
        //               or the subscribe is not answered yet
        //   * `NoServer` the server has no state, or the subscribe failed
        public static StateSource Client(
            bool sessionIsServer,
            bool serverModsKnown,
            bool serverHasState,
            bool subscribeAnswered,
            bool subscribeFailed)
        {
            // The checks run in order, so a server session is Local even if a subscribe failed,
            // and a session whose server is not yet known is Waiting before any failure counts.
            if (sessionIsServer) return StateSource.Local;
            if (!serverModsKnown) return StateSource.Waiting;
            // a server without the state, or a subscribe that failed, is `NoServer`
            if (!serverHasState || subscribeFailed) return StateSource.NoServer;
            if (!subscribeAnswered) return StateSource.Waiting;
            return StateSource.Live;
        }
    }

    // What should happen about a delta, given how far the copy already is.
    internal static class StateDeltaRule
    {
        public static DeltaFit Classify(long have, long from, long to)
        {
            // With have 5: a delta 3..5 is AlreadyHave, 5..7 or 3..7 is Apply, and 6..8 is Gap
            // because the step from 5 to 6 is missing.
            if (to <= have) return DeltaFit.AlreadyHave;
            if (from <= have) return DeltaFit.Apply;
            return DeltaFit.Gap;
        }
    }

    // One client's allowance of held values, shared between all of the stores a
    // peer holds.
    internal sealed class StateBudget
    {
        /// <summary>
        /// Moved by StateStoreCore's Put, UseBudget and Clear.
        /// </summary>
        public long Used;
        public long Max = StateLimits.MaxTotalBytes;
    }
}
