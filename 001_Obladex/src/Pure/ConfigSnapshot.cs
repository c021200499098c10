/*
 * Plain data for one mod's config: its GUID, whether it is locked, and each entry as section, key
 * and value strings, all public and mutable.
 */
using System.Collections.Generic;

namespace Obladex.Pure
{
  // A snapshot of a mod's config entries, keyed by mod GUID.
  public sealed class ConfigSnapshot
  {
    public string ModGuid;
    public bool Locked;     // this mod's config is locked
    public List<ConfigValue> Values = new List<ConfigValue>();
  }

  public sealed class ConfigValue
  {
    public ConfigValue(string section, string key, string value)
    {
      Section = section; Key = key; Value = value;
    }

    public string Section;
    public string Key;
    public string Value;
  }
}
