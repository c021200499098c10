/*
 * Holds which admin panel features are allowed, with a reason text and an edit refusal that starts
 * as NotConnected.
 */
namespace Obladex.Pure
{
    /// <summary>What the admin panel may offer, and why not when it may not.</summary>
    internal sealed class AdminFeatures
    {
        public bool ShowPanel;
        public bool QueryServer;
        public bool Edit;
        public bool ShowPlayers;
        public string Reason = "";
        public ConfigEditResult EditRefusal = ConfigEditResult.NotConnected;
    }
}
