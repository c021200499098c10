/*
 * Holds constants shared by the patcher and the plugin: file names, identifiers and the names of
 * the AppDomain slots.
 */
namespace ZensaTo.Shared
{
    internal static class Names
    {
        /// <summary>
        /// Shown in the session line and in the message about a second copy.
        /// </summary>
        public const string Version = "1.6.0";
        public const string Guid = "dalsalix.zensato";
        public const string DisplayName = "ZensaTo";
        public const string LogFile = "obladex.log";
        public const string DataFolder = "ZensaTo";
        public const string ActivityFile = "activity.txt";
        public const string SeenContentFile = "seen-content.txt";
        public const string CfgFile = "dalsalix.zensato.cfg";

        // AppDomain slots shared between the patcher and the plugin.
        public const string SlotCfgSnapshot = "ZensaTo.CfgSnapshot";
        public const string SlotEvents = "ZensaTo.Events";
        public const string SlotDropped = "ZensaTo.Dropped";

        /// <summary>
        /// Once the queue holds this many items, LogTap counts error, warning and engine lines in
        /// the dropped slot; load markers are skipped without being counted.
        /// </summary>
        public const int EventQueueCap = 5000;
    }
}
