/*
 * Holds the tag names written in the log's bracket column.
 */
namespace ZensaTo.Shared
{
    // The tags of obladex.log lines; none is longer than Width.
    internal static class RsTags
    {
        /// <summary>
        /// SESSION and BREAKER are exactly seven letters, so they fill the column without padding.
        /// </summary>
        public const string Session = "SESSION";
        public const string Stage = "STAGE";
        public const string Mods = "MODS";
        public const string Mod = "MOD";
        public const string Scan = "SCAN";
        public const string Cfg = "CFG";
        public const string Error = "ERROR";
        public const string Alert = "ALERT";
        public const string Info = "INFO";
        public const string Double = "DOUBLE";
        public const string Breaker = "BREAKER";
        public const string Sync = "SYNC";
        public const string Assets = "ASSETS";
        public const string End = "END";
        /// <summary>
        /// Format pads every tag to this width and TryParse checks against it; a longer tag would
        /// be cut.
        /// </summary>
        public const int Width = 7;
    }
}
