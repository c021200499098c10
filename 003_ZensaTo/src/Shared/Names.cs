/*
 * Shared constants and small types: identity strings, file and folder names, storage slot
 * identifiers, outcome and config-problem enums, an attribution record and log tag names. Derived
 * names are built from other constants at compile time, so they follow when their parts change.
 */
namespace ZensaTo.Shared
{
    internal static class Names
    {
        public const string Version = "1.6.0";
        public const string Guid = "dalsalix.zensato";
        public const string DisplayName = "ZensaTo";
        public const string LogFile = "obladex.log";
        public const string DataFolder = "ZensaTo";
        public const string ActivityFile = "activity.txt";
        public const string SeenContentFile = "seen-content.txt";

        /// <summary>
        /// Built from Guid, so changing Guid also renames the config file.
        /// </summary>
        public const string CfgFile = Guid + ".cfg";
        /// <summary>
        /// These three slot identifiers all start with DataFolder plus a dot, so renaming
        /// DataFolder changes every one of them.
        /// </summary>
        public const string SlotCfgSnapshot = DataFolder + ".CfgSnapshot";
        public const string SlotEvents = DataFolder + ".Events";
        public const string SlotDropped = DataFolder + ".Dropped";
        public const int EventQueueCap = 5000;
    }

    /// <summary>
    /// None is the first member and so the default value; an unset LoaderOutcome reads as None.
    /// </summary>
    internal enum LoaderOutcome { None, Failed, Duplicate, OtherProgram, WrongBepInEx }


    internal struct Attribution
    {
        public string Guid;
        public string Where;
        public string How;
    }

    internal static class RsTags
    {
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
        /// Width has to equal the longest tag's length; adding a longer tag means raising it.
        /// </summary>
        public const int Width = 7;    // "BREAKER", the widest tag
    }
}
