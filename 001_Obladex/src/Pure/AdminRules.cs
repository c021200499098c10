/*
 * Decides what the admin panel may do and checks the edits it sends, using plain functions and one
 * small stateful tracker. The session kind, what is known of the server's mods and whether the
 * local id is on the admin list together give the enabled features. For a refused feature they
 * also give the reason text and the ConfigEditResult an edit gets. Typed text is checked and
 * normalized before an edit goes out, and each tracked edit has its callback run at most once, on
 * an answer, a timeout or a reset. Timeouts fire only when Tick is called, on the same clock that
 * Add was given.
 */
using System;
using System.Collections.Generic;

namespace Obladex.Pure
{
  // The admin and view rules, pure (no Unity, no network) so they are testable:
  // who the server counts as an admin, what a session with that server can do,
  // and which key opens the panel.
  internal static class AdminRules
  {
    /// <summary>
    /// The one version threshold for admin features: Features compares the server's version with it
    /// and EditResultRules compares the sender's, so changing it moves both.
    /// </summary>
    public static readonly SemVer FirstServerVersionWithAdmin = new SemVer(1, 1, 0);

    // True if the id of the given user counts, either the token (Steam:76561...)
    // or on Steam the bare number that a dedicated server answered with.
    public static bool AdminListHas(IList<string> list, string platform,
      string userId, string fullId)
    {
      // A null list or an empty userId gives false even when fullId alone would have matched.
      if (list == null || string.IsNullOrEmpty(userId)) return false;
      if (!string.IsNullOrEmpty(fullId) && list.Contains(fullId)) return true;
      // The bare id counts only when platform is exactly "Steam", compared case-sensitively; the
      // full token counts on any platform.
      return platform == "Steam" && list.Contains(userId);
    }

    // Which admin features a session can do, and if a feature is off: why, and
    // what refusal an edit gets. A single player session and a hosted session
    // get everything. On someone else's server the panel is always there, the
    // features depend on the server: until the server's mods are known, on a
    // server without this mod or with a version older than the first one with
    // admin features, and for a player not on the admin list they are off.
    public static AdminFeatures Features(SessionKind kind, bool localIsAdmin,
      bool? serverHasObladex, SemVer? serverObladex)
    {
      // All flags start false, so each case enables only what it sets, and a fully allowed session
      // keeps no reason text.
      AdminFeatures f = new AdminFeatures();
      switch (kind)
      {
        case SessionKind.None:
          f.Reason = "not in a game";
          f.EditRefusal = ConfigEditResult.NotConnected;
          break;
        case SessionKind.DedicatedServer:
          f.Reason = "this is the server";
          f.EditRefusal = ConfigEditResult.NotConnected;
          break;
        case SessionKind.SinglePlayer:
        case SessionKind.Host:
          f.ShowPanel = f.ShowPlayers = f.Edit = f.QueryServer = true;
          break;
        // Any SessionKind value not named above lands here and is treated as a client.
        default:  // a client on someone else's server
          f.ShowPanel = true;
          // The checks run in this order, so a session gets only the first reason that applies: a
          // non-admin on an old server is told ServerTooOld, not NotAdmin.
          if (!serverHasObladex.HasValue)
          {
            f.Reason = "the server's mods are not known yet";
            f.EditRefusal = ConfigEditResult.NotConnected;
          }
          else if (!serverHasObladex.Value)
          {
            f.Reason = "the server has no Obladex";
            f.EditRefusal = ConfigEditResult.NotConnected;
          }
          else if (!serverObladex.HasValue || serverObladex.Value < FirstServerVersionWithAdmin)
          {
            // A server known to run Obladex but reporting no version is handled as too old, and
            // its message says "version unknown".
            f.Reason = "server Obladex " +
              (serverObladex.HasValue ? serverObladex.Value.ToString() : "version unknown") +
              ": update it to " + FirstServerVersionWithAdmin.ToString() + " or newer for admin features";
            f.EditRefusal = ConfigEditResult.ServerTooOld;
          }
          else if (!localIsAdmin)
          {
            f.Reason = "you are not on the server's admin list";
            f.EditRefusal = ConfigEditResult.NotAdmin;
          }
          else
          {
            f.ShowPlayers = f.Edit = f.QueryServer = true;
          }
          break;
      }
      return f;
    }

    // What the panel hotkey does: open the panel, close it, or nothing outside
    // a session or while the game menu is open.
    public static PanelHotkeyAction HotkeyAction(bool panelOpen, bool gameMenuOpen, bool inSession)
    {
      // An open panel always closes, even outside a session or behind the game menu.
      if (panelOpen) return PanelHotkeyAction.Close;
      if (inSession && !gameMenuOpen) return PanelHotkeyAction.Open;
      return PanelHotkeyAction.None;
    }
  }

  // Whether an edit result is sent to its sender: always to the local one,
  // otherwise only to a sender whose Obladex version has admin features.
  internal static class EditResultRules
  {
    public static bool ShouldSend(bool senderIsLocal, SemVer? senderObladex)
    {
      // A remote sender with no known version gets no result.
      return senderIsLocal ||
        (senderObladex.HasValue && senderObladex.Value >= AdminRules.FirstServerVersionWithAdmin);
    }
  }

  // Whether a config edit is decidable at all. The entry has to be known
  // first, then it must not be server-only, then the new value has to be
  // legal, then it has to differ from the current one.
  internal static class ConfigEditRules
  {
    public static ConfigEditResult Decide(bool entryKnown, bool serverOnly, bool parsed, bool inRange, bool equalsCurrent)
    {
      // Because of this order, an entry that is server-only and given garbage text is refused as
      // ServerOnly, and Unchanged is reported only for a value that is already legal.
      if (!entryKnown) return ConfigEditResult.UnknownEntry;
      if (serverOnly) return ConfigEditResult.ServerOnly;
      if (!parsed) return ConfigEditResult.BadValue;
      if (!inRange) return ConfigEditResult.OutOfRange;
      if (equalsCurrent) return ConfigEditResult.Unchanged;
      return ConfigEditResult.Applied;
    }
  }

  // The admin panel's value editor, pure (no Unity, no network) so it is
  // testable: what text is allowed for a config value, and whether the result
  // is a legal value for the entry.
  internal static class ConfigEditForm
  {
    // Longest text value typed into a field. A value that would not fit is
    // refused here instead of being cut short.
    public const int MaxTextBytes = 64 * 1024;

    // Checks the typed text against the value's type and the entry's bounds.
    // The normalized text is what goes back in the edit (true for TRUE, 2 for
    // +2, the option's own spelling for a choice), so the value has the same
    // spelling whatever the client typed.
    public static bool Check(ConfigValueKind kind, string text, string min, string max,
      IList<string> options, out string normalized, out string error)
    {
      // Both outputs are cleared first, so every false return leaves normalized null and every
      // true return leaves error null.
      normalized = null;
      error = null;
      // Null text is read as empty: Bool, Integer and Decimal then fail, Choice fails unless an
      // option is empty, and Text accepts it.
      text = text ?? "";
      switch (kind)
      {
        case ConfigValueKind.Bool:
        {
          string t = text.Trim();
          // " TRUE " is accepted and normalized to "true".
          if (String.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) { normalized = "true"; return true; }
          if (String.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) { normalized = "false"; return true; }
          error = "'" + Short(text) + "' is not true or false";
          return false;
        }
        case ConfigValueKind.Integer:
        {
          // Parsed as decimal, not long, so whole numbers past the long range still pass;
          // NumberStyles.Integer allows a sign but no point or separator, so "2.0" and "1,000"
          // fail.
          decimal v;
          if (!decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v))
          {
            error = "'" + Short(text) + "' is not a whole number";
            return false;
          }
          if (!InRange(v, min, max, out error)) return false;
          // Formatting the parsed value drops a typed sign or leading zeros: "+2" and "002" both
          // become "2".
          normalized = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
          return true;
        }
        case ConfigValueKind.Decimal:
        {
          // A decimal comma is read as a decimal point.
          string t = text.Trim().Replace(',', '.');
          double v;
          // The invariant culture parses "NaN" and "Infinity", so those are refused explicitly and
          // the range check sees only finite values.
          if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v))
          {
            error = "'" + Short(text) + "' is not a number";
            return false;
          }
          if (!InRange(v, min, max, out error)) return false;
          // Unlike Integer, the value is not reformatted: "1,50" goes out as "1.50".
          normalized = t;
          return true;
        }
        case ConfigValueKind.Choice:
        {
          string t = text.Trim();
          if (options != null)
          {
            foreach (string o in options)
            {
              // The first option matching case-insensitively wins and its own spelling is
              // returned: "medium" gives "Medium" if that is the option.
              if (String.Equals(o, t, StringComparison.OrdinalIgnoreCase))
              {
                normalized = o;
                return true;
              }
            }
          }
          // With null options the list after the colon is empty.
          error = "'" + Short(text) + "' is not one of: " + (options == null ? "" : String.Join(", ", new List<string>(options).ToArray()));
          return false;
        }
        default:  // Text
          // The limit counts UTF-8 bytes of the untrimmed text: 65536 ASCII characters fit, but
          // only 21845 characters that take three bytes each.
          if (System.Text.Encoding.UTF8.GetByteCount(text) > MaxTextBytes)
          {
            error = "text longer than 64 KiB";
            return false;
          }
          normalized = text;
          return true;
      }
    }

    /// <summary>
    /// Bounds are inclusive, and a null, empty or unparsable bound leaves that side open. Bounds
    /// parse with NumberStyles.Float, so with min "1.5" an integer 2 passes and 1 is refused.
    /// </summary>
    private static bool InRange(decimal v, string min, string max, out string error)
    {
      error = null;
      decimal lo, hi;
      if (!String.IsNullOrEmpty(min) && decimal.TryParse(min, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out lo) && v < lo)
      {
        error = v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is below the lowest allowed value " + min;
        return false;
      }
      if (!String.IsNullOrEmpty(max) && decimal.TryParse(max, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out hi) && v > hi)
      {
        error = v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is above the highest allowed value " + max;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Same rules in double, for Decimal entries: with max "10", 10 passes and 10.01 is refused.
    /// </summary>
    private static bool InRange(double v, string min, string max, out string error)
    {
      error = null;
      double lo, hi;
      if (!String.IsNullOrEmpty(min) && double.TryParse(min, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out lo) && v < lo)
      {
        error = v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is below the lowest allowed value " + min;
        return false;
      }
      if (!String.IsNullOrEmpty(max) && double.TryParse(max, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out hi) && v > hi)
      {
        error = v.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is above the highest allowed value " + max;
        return false;
      }
      return true;
    }

    // A typed value in an error message, shortened: the text can be 64 KiB long.
    private static string Short(string s)
    {
      // Cut by UTF-16 characters: a 100-character value shows as its first 40 followed by "...".
      return s.Length <= 40 ? s : s.Substring(0, 40) + "...";
    }
  }

  // Which answers the panel still waits for, keyed by config, section and key.
  // A wait that is not answered in time counts as answered NoAnswer, and a
  // reset answers every wait at once.
  internal sealed class EditTracker
  {
    // Told of an exception thrown by a callback.
    public Action<Exception> CallbackError;

    public int PendingCount { get { return _pending.Count; } }

    /// <summary>
    /// Answer compares these keys ordinally, so case differences in any part give different keys.
    /// </summary>
    public static string Key(string configId, string section, string key)
    {
      return configId + "\n" + section + "\n" + key;
    }

    public void Add(string key, double now, double timeoutSeconds, Action<ConfigEditResult, string> callback)
    {
      // A timeout below one second is raised to one: Add at now 10 with timeout 0 expires at 11.
      // Adding a key twice keeps two separate waits; the callback may be null.
      _pending.Add(new Pending { Key = key, Deadline = now + Math.Max(1.0, timeoutSeconds), Callback = callback });
    }

    // An answer to a decision. Returns 0 when nothing waited for it, 1 when the
    // wait for it had no callback, 2 when a callback ran.
    public int Answer(string key, ConfigEditResult result, string valueInForce)
    {
      // Only the oldest wait with this key is answered, so two waits on one key need two answers.
      for (int i = 0; i < _pending.Count; i++)
      {
        if (String.Equals(_pending[i].Key, key, StringComparison.Ordinal))
        {
          Pending p = _pending[i];
          _pending.RemoveAt(i);
          if (p.Callback == null) return 1;
          // The wait is removed before its callback runs, so a callback that adds or answers waits
          // sees the list without it.
          Invoke(p, result, valueInForce);
          return 2;
        }
      }
      return 0;
    }

    // Waits for an answer that did not come in time count as answered NoAnswer,
    // with no value, so no callback is kept for good.
    public void Tick(double now)
    {
      if (_pending.Count == 0) return;
      List<Pending> expired = null;
      // Walking backwards keeps RemoveAt from shifting unvisited entries, and inserting at the
      // front restores the order of adding, so callbacks run oldest first.
      for (int i = _pending.Count - 1; i >= 0; i--)
      {
        // The deadline is inclusive: a wait added at now 10 with timeout 5 expires at Tick(15).
        if (now >= _pending[i].Deadline)
        {
          if (expired == null) expired = new List<Pending>();
          expired.Insert(0, _pending[i]);
          _pending.RemoveAt(i);
        }
      }
      if (expired != null)
      {
        // Callbacks run over a separate list after all removals, so a callback may add waits
        // without disturbing this loop.
        foreach (Pending p in expired) Invoke(p, ConfigEditResult.NoAnswer, null);
      }
    }

    public void Reset(ConfigEditResult result)
    {
      // Copying and clearing first means waits a callback adds survive this reset and are not
      // answered by it.
      List<Pending> all = new List<Pending>(_pending);
      _pending.Clear();
      foreach (Pending p in all) Invoke(p, result, null);
    }

    /// <summary>
    /// A throwing callback goes to CallbackError, or is dropped if that is null, so in Tick and
    /// Reset the remaining callbacks still run.
    /// </summary>
    private void Invoke(Pending p, ConfigEditResult result, string value)
    {
      if (p.Callback == null) return;
      try
      {
        p.Callback(result, value);
      }
      catch (Exception e)
      {
        if (CallbackError != null) CallbackError(e);
      }
    }

    private sealed class Pending
    {
      public string Key;
      public double Deadline;
      public Action<ConfigEditResult, string> Callback;
    }

    private readonly List<Pending> _pending = new List<Pending>();
  }
}
