/*
 * Data only: a mod's bound setting, with its conversion and check kept as delegates for callers to
 * run, and a message tied to one section and key.
 */
using System;

namespace ZensaTo.Shared
{
    // A setting as bound by a mod: its type, how to convert text to a value,
    // which values are allowed, and its current text.
    internal sealed class BoundSetting
    {
        public string Section;
        public string Key;

        public Type SettingType;

        public Func<string, object> Convert;

        public Func<object, bool> IsAllowed;

        public string AllowedText;

        public string Current;
    }

    // A message about one setting.
    internal sealed class CfgFinding
    {
        public string Section;

        public string Key;

        public string Message;
    }
}
