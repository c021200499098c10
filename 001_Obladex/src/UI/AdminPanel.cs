/*
 * Runs one static in-game admin window. A sorted tab list feeds a column of buttons. Choosing a
 * button hides the previous tab, runs its hidden-callback, then builds or rebuilds the chosen tab
 * from its build action. Init must run first: it binds the hotkey and report settings, registers
 * the four built-in tabs and subscribes to session end, config-edit answers and the hotkey. The
 * window is created on the first Open, but its tab column appears only once the world's inventory
 * UI exists. The built-in tabs ask the server asynchronously and use the context's liveness check
 * to drop answers that arrive late.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Obladex.Admin;
using Obladex.Compat;
using Obladex.Core;
using Obladex.Input;
using Obladex.Pure;
using Obladex.Sync;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obladex.UI
{
    // The admin panel's built-in tabs (mods, players, configs, report) and
    // the extensible tab list every other module adds its own tab to: tabs
    // are looked up, refreshed and removed by id (RemoveTab), can require
    // the local player to be an admin (AdminTabOptions.AdminOnly) and can
    // carry a hidden-callback (AdminTabOptions.OnHidden) so a tab that pokes
    // internal state can undo itself when it is switched away from or when
    // the panel closes.
    //
    // A module adds its tab with AdminPanel.AddTab("Teleports", "Teleports", Build)
    // where Build(AdminTabContext) fills the tab with its widgets. AddTab
    // without an id gets the calling module's name as the prefix.
    public static class AdminPanel
    {
        /// <summary>
        /// Fixed ids of the built-in tabs; Find, RemoveTab and OnEditAnswered look tabs up by these
        /// strings, and external ids must not collide with them.
        /// </summary>
        internal const string ModsTabId = "obladex.mods";
        internal const string PlayersTabId = "obladex.players";
        internal const string ConfigTabId = "obladex.config";
        internal const string ReportTabId = "obladex.report";

        private static readonly Vector2 WindowSize = new Vector2(960f, 640f);
        private const float TabColumnWidth = 160f;
        private const float TabHeight = 30f;
        internal const float TextSize = 15f;
        internal const float RowHeight = 26f;

        /// <summary>
        /// Kept sorted by SortTabs after every insertion, so the button column and FirstVisible
        /// both follow Order first and then title.
        /// </summary>
        private static readonly List<AdminTab> Tabs = new List<AdminTab>();
        private static RectTransform _window;
        private static RectTransform _tabColumn;
        private static TextMeshProUGUI _status;
        /// <summary>
        /// The selected tab; it survives closing the window, so reopening returns to it if it is
        /// still visible.
        /// </summary>
        private static AdminTab _current;
        /// <summary>
        /// Mirrors the last visibility passed to OnWindowVisibility; DestroyWindow uses it to avoid
        /// running a hidden-callback for a window that is already hidden.
        /// </summary>
        private static bool _visible;
        private static ConfigEntry<KeyboardShortcut> _hotkey;
        private static ConfigEntry<int> _keepReports;
        /// <summary>
        /// Static and not reset in DestroyWindow, so the last report stays available across
        /// sessions until a new one replaces it.
        /// </summary>
        private static string _lastReport = "";

        /// <summary>
        /// True only while the window object exists and is active; a closed panel keeps its window
        /// but reports false.
        /// </summary>
        public static bool IsOpen => _window != null && _window.gameObject.activeSelf;
        public static event Action<bool> VisibilityChanged;

        /// <summary>
        /// Falls back to 10 when Init could not bind the setting, which matches the bound default.
        /// </summary>
        internal static int KeepReports => _keepReports == null ? 10 : _keepReports.Value;

        internal static void Init()
        {
            // Without a plugin instance no settings are bound, so _hotkey stays null and no hotkey
            // is registered below.
            ConfigFile cfg = ObladexPlugin.Instance != null ? ObladexPlugin.Instance.Config : null;
            if (cfg != null)
            {
                _hotkey = cfg.Bind("Admin panel", "Hotkey", new KeyboardShortcut(KeyCode.F7, KeyCode.LeftControl),
                    "Opens and closes the Obladex panel (mods, players, synced configs, support report).");
                // The AcceptableValueRange keeps the stored count between 1 and 100.
                _keepReports = cfg.Bind("Report", "Keep files", 10,
                    new ConfigDescription("How many support reports (obladex report) are kept in BepInEx/Obladex/reports.",
                        new AcceptableValueRange<int>(1, 100)));
            }

            AddBuiltIn(ModsTabId, "Mods", BuildModsTab, 0, false, null);
            // Players is admin-only, and it also hides when the current feature set turns
            // ShowPlayers off.
            AddBuiltIn(PlayersTabId, "Players", BuildPlayersTab, 1, true, () => AdminQueries.CurrentFeatures().ShowPlayers);
            AddBuiltIn(ConfigTabId, "Config", BuildConfigTab, 2, false, null);
            AddBuiltIn(ReportTabId, "Report", BuildReportTab, 3, false, null);

            // Ending the session tears the window down; the tab registrations survive so the next
            // session can rebuild it.
            Session.Ended += DestroyWindow;
            ConfigSync.EditAnswered += OnEditAnswered;
            // A headless process never draws UI, so the hotkey is registered only for graphical
            // sessions with a bound setting.
            if (!Session.IsHeadless && _hotkey != null)
                Hotkeys.Add(_hotkey, OnHotkey, new HotkeyOptions { AllowInMenus = true, RequirePlayer = false });
        }

        private static void AddBuiltIn(string id, string title, Action<AdminTabContext> build, int order,
                                       bool adminOnly, Func<bool> visible)
        {
            // Built-in tabs are always owned by "Obladex", whatever assembly calls Init.
            var tab = new AdminTab(id, title, build, new AdminTabOptions { AdminOnly = adminOnly, Order = order },
                                   "Obladex");
            // Built-in tabs fetch fresh server data each time they are selected, because Select
            // rebuilds any tab marked RefreshOnShow.
            tab.RefreshOnShow = true;
            tab.ExtraVisible = visible;
            Tabs.Add(tab);
            SortTabs();
        }

        private static void OnHotkey()
        {
            // AdminRules turns open state, menu state and session state into one action; any
            // action other than Open or Close leaves the panel as it is.
            switch (AdminRules.HotkeyAction(IsOpen, InputState.IsMenuOpen, Session.IsActive))
            {
                case PanelHotkeyAction.Open: Open(); break;
                case PanelHotkeyAction.Close: Close(); break;
            }
        }

        // ================= open / close =================

        public static void Open()
        {
            // The panel never opens headless, or when the current admin features turn the panel
            // off.
            if (Session.IsHeadless || !AdminQueries.CurrentFeatures().ShowPanel) return;
            if (!EnsureWindow()) return;

            // Activating and raising the window happens only when it was hidden, so Open on an
            // open panel just refreshes the list and the current tab.
            if (!_window.gameObject.activeSelf)
            {
                _window.gameObject.SetActive(true);
                _window.SetAsLastSibling();
            }
            RebuildTabList();
            // Reopening keeps the previously selected tab unless it has become invisible, for
            // example after the player lost admin rights; then the first visible tab in sort order
            // is used.
            AdminTab first = _current != null && IsTabVisible(_current) ? _current : FirstVisible();
            if (first != null) Select(first, refresh: true);
        }

        public static void Close()
        {
            if (_window != null && _window.gameObject.activeSelf) _window.gameObject.SetActive(false);
        }

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        // ================= tabs =================

        // Adds a tab; the calling assembly's name is kept as its owner. A tab
        // with an empty or taken id or without a build action is refused (null).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AdminTab AddTab(string id, string title, Action<AdminTabContext> build, AdminTabOptions options = null)
        {
            // GetCallingAssembly reads the caller's stack frame, so NoInlining keeps this frame
            // separate and makes the owner the real calling module rather than this library.
            return AddTab(id, title, build, options, CallerName(System.Reflection.Assembly.GetCallingAssembly()));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static AdminTab AddTab(string title, Action<AdminTabContext> build)
        {
            string owner = CallerName(System.Reflection.Assembly.GetCallingAssembly());
            // For example, an assembly named Foo adding title "Teleports" gets the id
            // "Foo/Teleports", so equal titles from different modules do not collide.
            return AddTab(owner + "/" + title, title, build, null, owner);
        }

        private static string CallerName(System.Reflection.Assembly a)
        {
            // Any failure reading the assembly name yields "unknown" instead of failing the AddTab
            // call.
            try { return a.GetName().Name; } catch (Exception) { return "unknown"; }
        }

        private static AdminTab AddTab(string id, string title, Action<AdminTabContext> build,
                                       AdminTabOptions options, string owner)
        {
            // The checks run in order: empty id, then missing build action, then duplicate id
            // (compared ordinally). Each refusal logs a warning with the owner and returns null.
            if (string.IsNullOrEmpty(id)) { Log.Warn("AdminPanel.AddTab from " + owner + ": empty id; refused."); return null; }
            if (build == null) { Log.Warn("AdminPanel.AddTab '" + id + "' from " + owner + ": no build action; refused."); return null; }
            if (Find(id) != null) { Log.Warn("AdminPanel.AddTab: a tab with id '" + id + "' exists already; refused (" + owner + ")."); return null; }

            // An empty title falls back to the id; missing options become a default
            // AdminTabOptions.
            var tab = new AdminTab(id, string.IsNullOrEmpty(title) ? id : title, build, options ?? new AdminTabOptions(), owner);
            Tabs.Add(tab);
            SortTabs();
            // When the panel is open, the new button appears at once; otherwise the next Open
            // builds the list.
            if (IsOpen) RebuildTabList();
            return tab;
        }

        // Takes a tab out of the list again: the button goes, the content is
        // destroyed and the live instance gets its hidden-callback one last
        // time. If it was the shown tab, the panel shows the next one.
        public static bool RemoveTab(string id)
        {
            AdminTab tab = Find(id);
            if (tab == null) return false;

            // The tab leaves the list before any callback runs, so nothing it triggers can find or
            // select it again.
            Tabs.Remove(tab);
            bool wasCurrent = ReferenceEquals(tab, _current);
            // The hidden-callback runs here only if the removed tab was the selected one and the
            // window is visible (hiding it already ran the callback); other tabs just lose their content.
            if (wasCurrent) { _current = null; if (_visible) RunHidden(tab); }
            tab.DestroyContent();

            if (IsOpen)
            {
                RebuildTabList();
                if (wasCurrent)
                {
                    // The Mods tab is preferred because it is neither admin-only nor
                    // feature-gated; if it was removed, the first visible tab is used.
                    AdminTab again = Find(ModsTabId) ?? FirstVisible();
                    if (again != null) Select(again, refresh: true);
                }
            }
            return true;
        }

        // Opens the panel on the given tab; a tab the local player may not
        // see only gets a status line.
        public static void ShowTab(string id)
        {
            AdminTab tab = Find(id);
            if (tab == null) { Log.Warn("AdminPanel.ShowTab: no tab '" + id + "'."); return; }
            Open();
            // Open may refuse (headless, panel disabled) or fail to create the window, so the tab
            // is not selected in that case.
            if (!IsOpen) return;
            if (!IsTabVisible(tab)) { SetStatus("The tab '" + tab.Title + "' is for admins only."); return; }
            Select(tab, refresh: true);
        }

        internal static AdminTab Find(string id)
        {
            foreach (AdminTab t in Tabs)
                if (string.Equals(t.Id, id, StringComparison.Ordinal)) return t;
            return null;
        }

        /// <summary>
        /// A tab counts as current only while the panel is open, so background callbacks stop
        /// rebuilding once the window is closed.
        /// </summary>
        internal static bool IsCurrent(AdminTab tab) => tab != null && ReferenceEquals(tab, _current) && IsOpen;

        internal static void SetStatus(string text)
        {
            // Before the window exists there is no status text, and the message is dropped.
            if (_status != null) _status.text = text ?? "";
        }

        private static void SortTabs()
        {
            Tabs.Sort((a, b) =>
            {
                // Lower Order comes first; equal Orders fall back to a case-insensitive title
                // comparison, so two tabs with Order 5 titled "beta" and "Alpha" sort as Alpha,
                // beta.
                int o = a.Options.Order.CompareTo(b.Options.Order);
                return o != 0 ? o : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static bool IsTabVisible(AdminTab t)
        {
            // Admin rights are checked before the extra visibility test, so the extra test never
            // runs for a non-admin on an admin-only tab.
            if (t.Options.AdminOnly && !Session.LocalIsAdmin) return false;
            if (t.ExtraVisible != null)
            {
                // A visibility callback that throws hides the tab instead of breaking the list
                // rebuild.
                try { if (!t.ExtraVisible()) return false; }
                catch (Exception) { return false; }
            }
            return true;
        }

        private static AdminTab FirstVisible()
        {
            foreach (AdminTab t in Tabs) if (IsTabVisible(t)) return t;
            return null;
        }

        // ================= window =================

        private static bool EnsureWindow()
        {
            if (_window == null)
            {
                // The window and its status line are created once and reused; only DestroyWindow
                // clears them.
                _window = GameUI.CreateWindow("Obladex.AdminPanel", WindowSize, "Obladex", draggable: true, closable: true);
                _window.gameObject.AddComponent<AdminPanelWatcher>();
                GameUI.CloseOnEscape(_window.gameObject);
                _status = GameUI.CreateText(_window, "", TextSize, GameFont.Averia, TextAlignmentOptions.Left);
                RectTransform sr = _status.rectTransform;
                sr.anchorMin = new Vector2(0f, 0f);
                sr.anchorMax = new Vector2(1f, 0f);
                sr.pivot = new Vector2(0.5f, 0f);
                // The status line spans the window width less 20 on each side, is 32 high and sits
                // 12 above the bottom edge.
                sr.sizeDelta = new Vector2(-40f, 32f);
                sr.anchoredPosition = new Vector2(0f, 12f);
                _status.textWrappingMode = TextWrappingModes.Normal;
                _status.color = new Color(0.9f, 0.85f, 0.7f);
            }
            // The tab column marks a completed window; until it exists, each Open tries again to
            // finish the setup below.
            if (_tabColumn != null) return true;

            // Before the world loads there is no inventory UI, so the setup stops with a status
            // message and no tab column. RebuildTabList then does nothing and Select shows the
            // same message.
            if (InventoryGui.instance == null)
            {
                SetStatus("Open the panel after the world has loaded.");
                return true;
            }
            SetStatus("");

            Button close = GameUI.CreateButton(_window, "X", Close, new Vector2(34f, TabHeight));
            if (close != null)
            {
                RectTransform crt = (RectTransform)close.transform;
                crt.anchorMin = crt.anchorMax = new Vector2(1f, 1f);
                crt.pivot = new Vector2(1f, 1f);
                // Anchors the close button to the top-right corner, 14 in from the right and 12
                // down.
                crt.anchoredPosition = new Vector2(-14f, -12f);
            }

            var go = new GameObject("Tabs", typeof(RectTransform), typeof(VerticalLayoutGroup));
            _tabColumn = (RectTransform)go.transform;
            _tabColumn.SetParent(_window, false);
            _tabColumn.anchorMin = new Vector2(0f, 0f);
            _tabColumn.anchorMax = new Vector2(0f, 1f);
            _tabColumn.pivot = new Vector2(0f, 1f);
            _tabColumn.offsetMin = new Vector2(20f, 56f);
            // The column runs from x 20 to 180 (20 plus the 160 column width), from 56 above the
            // bottom to 60 below the top, so it clears the title and the status line.
            _tabColumn.offsetMax = new Vector2(20f + TabColumnWidth, -(60f));
            var layout = go.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return true;
        }

        private static void RebuildTabList()
        {
            if (_tabColumn == null) return;
            foreach (Transform child in _tabColumn)
            {
                // Destroy only takes effect at the end of the frame; deactivating first drops the
                // old buttons from the layout group at once, so they do not stack with the new
                // ones meanwhile.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            foreach (AdminTab t in Tabs)
            {
                if (!IsTabVisible(t)) continue;
                // Each button's click handler captures this copy, so it selects its own tab.
                AdminTab tab = t;
                Button b = GameUI.CreateButton(_tabColumn, t.Title, () => Select(tab, refresh: true),
                                               new Vector2(TabColumnWidth - 5f, TabHeight));
                if (b == null) continue;
                AdminTabContext.SetButtonText(b, 16f);
                LayoutElement le = b.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = TabHeight;
                le.minHeight = TabHeight;
                // The selected tab's button is disabled to mark it; Select updates the same flag
                // when the selection changes.
                b.interactable = !ReferenceEquals(t, _current);
                t.Button = b;
            }
        }

        private static void Select(AdminTab tab, bool refresh)
        {
            // Content that already exists can be shown even before the world loads; a tab without
            // content needs the inventory UI to create it.
            if (_window == null || (InventoryGui.instance == null && tab.Content == null))
            {
                SetStatus("Open the panel after the world has loaded.");
                return;
            }
            if (!ReferenceEquals(_current, tab))
            {
                // The old tab is hidden and its hidden-callback runs before the new tab's content
                // is made or shown.
                AdminTab old = _current;
                _current = tab;
                if (old != null)
                {
                    old.SetShown(false);
                    RunHidden(old);
                }
            }
            // If the content cannot be created, _current still points at the new tab, so the next
            // Open retries it.
            if (!tab.EnsureContent(_window, TabColumnWidth))
            {
                SetStatus("Open the panel after the world has loaded.");
                return;
            }
            tab.SetShown(true);
            foreach (AdminTab t in Tabs)
                if (t.Button != null) t.Button.interactable = !ReferenceEquals(t, _current);

            // A tab is built on its first show. Afterwards it is rebuilt only on a refreshing
            // select and only if RefreshOnShow is set, so other tabs keep their widgets between
            // visits.
            if (!tab.Built || (refresh && tab.RefreshOnShow)) Build(tab);
        }

        // Fills the tab's content again from its build action; a callback that
        // arrives after this build or after the panel closed does nothing.
        internal static void Build(AdminTab tab)
        {
            if (tab.Content == null) return;
            // Raising the generation before the new context is made means contexts from earlier
            // builds carry an older number, and their callbacks are cut off by the context's
            // liveness check.
            tab.Generation++;
            foreach (Transform child in tab.Content)
            {
                // Children are hidden before the deferred Destroy for the same layout reason as in
                // RebuildTabList.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            var ctx = new AdminTabContext(tab, tab.Generation);
            // Marked as built before the action runs, so a build that throws is not retried on
            // every plain select, only on refresh.
            tab.Built = true;
            try { tab.BuildAction(ctx); }
            catch (Exception e)
            {
                // A failing build leaves an error line in the tab itself and the full exception in
                // the log.
                ctx.Line("This tab failed: " + e.Message + " (see log)", TextSize);
                Log.Error("Admin panel tab '" + tab.Id + "' of " + tab.Owner + " failed: " + e);
            }
        }

        private static void RunHidden(AdminTab tab)
        {
            Action hidden = tab.Options.OnHidden;
            if (hidden == null) return;
            // Exceptions from the callback are logged and swallowed, so switching tabs, closing or
            // removing a tab still finishes.
            try { hidden(); }
            catch (Exception e)
            {
                Log.Error("Admin panel tab '" + tab.Id + "' of " + tab.Owner + ": OnHidden failed: " + e);
            }
        }

        private static void DestroyWindow()
        {
            // When the window was already hidden, OnWindowVisibility has run the callback, so it
            // runs here only while the window is visible.
            if (_current != null && _visible) RunHidden(_current);
            // Every tab drops its content reference because the window that holds the content is
            // destroyed next; EnsureContent then creates fresh content for the next window.
            foreach (AdminTab t in Tabs) t.ForgetContent();
            _current = null;
            if (_window != null) UnityEngine.Object.Destroy(_window.gameObject);
            _window = null;
            _tabColumn = null;
            _status = null;
        }

        // Called when the window is shown or hidden; hiding it with a tab
        // showing runs that tab's hidden-callback.
        internal static void OnWindowVisibility(bool visible)
        {
            // Repeated reports of the same state do nothing, so the hidden-callback and the event
            // fire once per actual change.
            if (_visible == visible) return;
            _visible = visible;
            if (!visible && _current != null) RunHidden(_current);
            // Subscriber exceptions go through SafeEvents rather than up into the caller.
            SafeEvents.Invoke(VisibilityChanged, visible, "AdminPanel.VisibilityChanged");
        }

        // ================= built-in tabs =================

        private static void OnEditAnswered(ConfigEditAnswer a)
        {
            // Answers that arrive while the panel is closed are dropped without a status message.
            if (!IsOpen) return;
            SetStatus(a.ConfigId + " " + a.Section + "/" + a.Key + " = " + Short(a.ValueInForce) + ": " + a.Result);
            AdminTab tab = Find(ConfigTabId);
            // The config tab is rebuilt only if it is the one showing, so the list reflects the
            // value the server now holds.
            if (IsCurrent(tab)) Build(tab);
        }

        private static string Short(string s)
        {
            if (s == null) return "";
            // Cuts long text to 80 characters: a 100-character value keeps its first 77 characters
            // plus "...".
            return s.Length <= 80 ? s : s.Substring(0, 77) + "...";
        }

        private static void BuildModsTab(AdminTabContext c)
        {
            AdminFeatures f = AdminQueries.CurrentFeatures();
            // With server queries available, the tab shows the server's per-player matrix and
            // returns early; otherwise it compares the locally known server list and lists the
            // local mods.
            if (f.QueryServer)
            {
                c.AddHeading("Mods on the server and each player");
                TextMeshProUGUI wait = c.Line("Asking the server...", TextSize);
                AdminQueries.RequestOverview(o =>
                {
                    // An answer for an older build or a closed panel is ignored so it does not
                    // write into destroyed widgets.
                    if (!c.IsLive) return;
                    if (wait != null)
                        wait.text = "Server Obladex " + o.Obladex + ", game " + o.GameVersion + ", "
                                    + (o.Peers.Count - 1) + " connected player(s).";

                    // The first peer is taken as the server process, so its mod list is the
                    // reference for the matrix and the connected count excludes it.
                    List<ModInfo> serverMods = o.Peers.Count > 0 ? o.Peers[0].Mods : new List<ModInfo>();
                    List<ModMatrixRow> rows = ModMatrix.Build(serverMods, o.Peers);
                    if (rows.Count == 0) c.Line("No Obladex mods announced.", TextSize);
                    foreach (ModMatrixRow row in rows)
                        c.Line(row.Describe(), TextSize);
                }, reason =>
                {
                    if (c.IsLive && wait != null) wait.text = "The server's overview failed: " + reason;
                });
                c.AddButton("Refresh", () => c.Rebuild());
                return;
            }
            else
            {
                c.AddHeading("The server's mods compared with yours");
                if (!string.IsNullOrEmpty(f.Reason)) c.Line("Admin features: " + f.Reason, TextSize);
                // On a client, comparing needs the server's mod list; both guards show a line
                // instead of an empty comparison.
                if (Session.IsClient && !ModCompat.IsServerModsKnown)
                {
                    c.Line("The server's mod list is not known yet.", TextSize);
                }
                else if (Session.IsClient && !ModCompat.ServerRunsObladex)
                {
                    c.Line("The server has no Obladex.", TextSize);
                }
                else
                {
                    var mine = new Dictionary<string, ModInfo>(StringComparer.Ordinal);
                    // Local mods are indexed by Guid with ordinal comparison; a repeated Guid
                    // keeps the last entry.
                    foreach (ModInfo m in ModCompat.LocalMods) mine[m.Guid] = m;
                    IList<ModInfo> theirs = ModCompat.ServerMods;
                    foreach (ModInfo m in theirs)
                    {
                        string state;
                        ModInfo local;
                        // Each server mod gets one state. If the server has 1.2 of a mod and the
                        // local copy is 1.1, the line ends "yours 1.1"; if the mod is missing
                        // locally, it ends "not installed here".
                        if (!mine.TryGetValue(m.Guid, out local)) state = "not installed here";
                        else if (local.Version != m.Version) state = "yours " + local.Version;
                        else state = "same";
                        c.Line(m.Guid + " " + m.Name + ", server " + m.Version + ", " + state, TextSize);
                    }
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // Server Guids are collected so the next loop lists only mods that exist
                    // solely on this side.
                    foreach (ModInfo m in theirs) seen.Add(m.Guid);
                    foreach (ModInfo m in ModCompat.LocalMods)
                        if (!seen.Contains(m.Guid)) c.Line(m.Guid + " " + m.Name + " " + m.Version + ": not on the server", TextSize);
                    foreach (CompatibilityProblem p in Compatibility.Evaluate(theirs, ModCompat.LocalMods))
                        c.Line("Problem: " + p.Message, TextSize);
                }
            }

            c.AddHeading("Your mods");
            foreach (ModInfo m in ModCompat.LocalMods)
                c.Line(m.Guid + " " + m.Name + " " + m.Version + " (" + m.Requirement + ")", TextSize);
            c.AddButton("Refresh", () => c.Rebuild());
        }

        private static void BuildPlayersTab(AdminTabContext c)
        {
            c.AddHeading("Players");
            TextMeshProUGUI wait = c.Line("Asking the server...", TextSize);
            AdminQueries.RequestOverview(o =>
            {
                if (!c.IsLive) return;
                // Peers minus one, since the first peer is the server process itself.
                if (wait != null) wait.text = (o.Peers.Count - 1) + " connected player(s); ping is the server's.";

                List<ModInfo> serverMods = o.Peers.Count > 0 ? o.Peers[0].Mods : new List<ModInfo>();
                foreach (PeerSummary p in o.Peers)
                {
                    // The label marks the server process (and whether this game is that server)
                    // and admin peers.
                    string name = "#" + p.Number + " " + p.PlayerName
                                  + (p.IsServerProcess ? (p.IsLocalPlayerOfServer ? " (this game, the server)" : " (server)") : "")
                                  + (p.IsAdmin ? " [admin]" : "");
                    // A peer with Obladex but no reported version shows "?".
                    string obladex = p.HasObladex ? "Obladex " + (p.ObladexVersion.HasValue ? p.ObladexVersion.Value.ToString() : "?") : "no Obladex";
                    // A negative ping means no measurement and is left out.
                    string ping = p.PingMs >= 0 ? ", ping " + p.PingMs + " ms" : "";
                    string mods = p.HasObladex && p.ModsShown ? ", " + p.Mods.Count + " mods" : "";
                    c.Line(name + " - " + obladex + ping + mods, 16f);
                    // The server process is the reference, so only other peers are listed with
                    // their differences from its mod list.
                    if (!p.IsServerProcess)
                        foreach (string d in ModMatrix.PeerDifferences(serverMods, p))
                            c.Line("    " + d, 14f);
                }
            }, reason =>
            {
                if (c.IsLive && wait != null) wait.text = "The player list failed: " + reason;
            });
            c.AddButton("Refresh", () => c.Rebuild());
        }

        private static void BuildConfigTab(AdminTabContext c)
        {
            AdminFeatures f = AdminQueries.CurrentFeatures();
            if (f.QueryServer)
            {
                c.AddHeading("Synced configs on the server");
                TextMeshProUGUI wait = c.Line("Asking the server...", TextSize);
                AdminQueries.RequestConfigView(view =>
                {
                    if (!c.IsLive) return;
                    // The header tells admins with edit rights that changes go to the server for
                    // checking; everyone else sees "Read-only.".
                    if (wait != null) wait.text = f.Edit ? "Admins change ServerEnforced values here; the server checks and answers each change." : "Read-only.";
                    // The local view is passed so entries whose local value differs from the
                    // server's can show "your value".
                    ShowConfigView(c, view, f.Edit, ConfigSync.BuildLocalView());
                }, reason =>
                {
                    if (c.IsLive && wait != null) wait.text = "The server's configs failed: " + reason;
                });
                c.AddButton("Refresh", () => c.Rebuild());
                return;
            }

            c.AddHeading("Synced configs (this game)");
            c.Line("Read-only" + (string.IsNullOrEmpty(f.Reason) ? "." : ": " + f.Reason), TextSize);
            ConfigView here = ConfigSync.BuildLocalView();
            // Without server queries there is nothing to compare against and nothing to edit, so
            // no local view is passed.
            ShowConfigView(c, here, false, null);
            c.AddButton("Refresh", () => c.Rebuild());
        }

        // A config's grouped entries; editable makes the ServerEnforced ones a
        // widget that sends an edit request instead of text.
        private static void ShowConfigView(AdminTabContext c, ConfigView view, bool editable, ConfigView mine)
        {
            var own = new Dictionary<string, string>(StringComparer.Ordinal);
            // When this process is the server, no own values are collected, so no "your value"
            // notes are shown.
            if (mine != null && !RuneNetIsServer())
                foreach (ConfigViewMod vm in mine.Mods)
                    foreach (ConfigViewEntry ve in vm.Entries)
                        own[vm.Id + "\n" + ve.Section + "\n" + ve.Key] = ve.LocalValue;

            if (view.Mods.Count == 0) c.Line("No synced configs.", TextSize);
            foreach (ConfigViewMod m in view.Mods)
            {
                // The state is chosen in order: not synced by the server, locked, has a lock
                // entry, else plain server values.
                string state = !m.SyncedByServer ? "the server does not sync this mod: your own values"
                             : m.Locked ? "locked by server"
                             : m.HasLockEntry ? "players' own values" : "server values";
                c.AddHeading(m.Id + ": " + state);
                // A mod marked as not shown gets its heading and one note but no entries.
                if (!m.Shown) { c.Line("not shown: too large", TextSize); continue; }
                foreach (ConfigViewEntry e in m.Entries)
                    AddConfigEntry(c, m, e, editable, own);
            }
        }

        private static bool RuneNetIsServer()
        {
            return Obladex.Net.RuneNet.IsServer;
        }

        private static void AddConfigEntry(AdminTabContext c, ConfigViewMod m, ConfigViewEntry e, bool editable,
                                           Dictionary<string, string> own)
        {
            string shown = e.SyncedValue ? e.Key : e.Section + " / " + e.Key;
            // The first matching reason wins: a cut value, then a synced-value entry, then a
            // server-file-only entry; none gives an empty tail.
            string tail = e.ValueCut ? "too long" : e.SyncedValue ? "value" : e.ServerOnly ? "server file only" : "";
            string file = null;
            string mineNow;
            // The note appears only when a local value exists and differs ordinally from the
            // server's value.
            if (own.TryGetValue(m.Id + "\n" + e.Section + "\n" + e.Key, out mineNow)
                && mineNow != null && !string.Equals(mineNow, e.Value, StringComparison.Ordinal))
                file = "your value: " + Short(mineNow);
            string acceptable = string.IsNullOrEmpty(e.Acceptable) ? "" : " (" + Short(e.Acceptable) + ")";
            // Cut, synced-value and server-only entries stay text even for admins who may edit,
            // because their shown value cannot be sent back as it is.
            bool read = !editable || e.ValueCut || e.SyncedValue || e.ServerOnly;
            if (read) { c.Line(shown + " = " + Short(e.Value) + (tail.Length > 0 ? "  [" + tail + "]" : "") + (file != null ? "  - " + file : ""), TextSize); return; }

            string configId = m.Id;
            Action<string> submit = text => SubmitEdit(c, configId, e, text);
            switch (e.Kind)
            {
                case ConfigValueKind.Bool:
                    c.AddToggle(shown + (file != null ? "  - " + file : ""), string.Equals(e.Value, "true", StringComparison.OrdinalIgnoreCase),
                                v => submit(v ? "true" : "false"));
                    break;
                case ConfigValueKind.Choice:
                    RectTransform crow = c.AddRow(RowHeight);
                    if (crow == null) break;
                    c.AddLabel(crow, shown + acceptable + (file != null ? "  - " + file : ""));
                    c.AddButton(Short(e.Value), () =>
                    {
                        if (e.Options.Count == 0) return;
                        // Each press moves to the next option and wraps. With options [a, b, c],
                        // value b sends c and value c sends a. An unmatched value gives index -1
                        // and sends the first option.
                        int i = e.Options.FindIndex(o => string.Equals(o, e.Value, StringComparison.OrdinalIgnoreCase));
                        submit(e.Options[(i + 1) % e.Options.Count]);
                    }, crow);
                    break;
                default:
                    RectTransform row = c.AddRow(RowHeight);
                    if (row == null) break;
                    c.AddLabel(row, shown + acceptable + (file != null ? "  - " + file : ""));
                    TMP_InputField field = c.AddField(row, e.Value, null, 200f);
                    // The Set button sends the field's text at the time of the press, not at the
                    // time the tab was built.
                    c.AddButton("Set", () => { if (field != null) submit(field.text); }, row);
                    break;
            }
        }

        private static void SubmitEdit(AdminTabContext c, string configId, ConfigViewEntry e, string text)
        {
            string label = configId + " " + e.Section + "/" + e.Key;
            string normalized, fail;
            // Input is checked and normalized against the entry's kind, limits and options before
            // anything is sent; a rejected value only gets a status message.
            if (!ConfigEditForm.Check(e.Kind, text, e.Min, e.Max, e.Options, out normalized, out fail))
            {
                c.SetStatus(label + ": " + fail);
                return;
            }
            c.SetStatus(label + " = " + Short(normalized) + ": sent, waiting for the server...");

            ConfigSync.RequestEdit(configId, e.Section, e.Key, normalized, (result, inForce) =>
            {
                // The callback acts only on results between NotConnected and NoAnswer in the
                // enum's order; any other value returns without a status or a rebuild.
                if (result < ConfigEditResult.NotConnected || result > ConfigEditResult.NoAnswer) return;
                if (IsOpen) SetStatus(label + " = " + Short(normalized) + ": " + result);
                // When the server never answered, the tab is rebuilt so it shows the values again
                // instead of the unsent edit.
                if (c.IsLive && result == ConfigEditResult.NoAnswer) c.Rebuild();
            }, 10f);
        }

        // The report lists the versions, the mods, the patch modules, the
        // synced configs, the network and ownership state and the recent
        // warnings; it can be written to a file or copied to the clipboard.
        private static void BuildReportTab(AdminTabContext c)
        {
            c.AddHeading("Support report");
            c.Line("The report lists versions, mods, patch modules, synced configs, network and ownership state and recent warnings. Player and world names, ids, addresses and paths are removed. Share it when you ask for help.", TextSize);

            RectTransform buttons = c.AddRow(RowHeight);
            c.AddButton("Write report", () =>
            {
                c.SetStatus("Building the report...");
                const bool IncludeServer = true;
                // Progress messages reach the status line only while the panel is open.
                Action<string> progress = msg => { if (IsOpen) SetStatus(msg); };
                ObladexReport.Create(IncludeServer, progress, (text, message) =>
                {
                    // The report text is stored statically, and the rebuild below shows it in this
                    // tab.
                    _lastReport = text ?? "";
                    if (IsOpen) SetStatus(message);
                    if (c.IsLive) c.Rebuild();
                });
            }, buttons);
            c.AddButton("Copy to clipboard", () =>
            {
                // Copying before any report was written builds one on the spot, and it becomes the
                // stored report.
                if (_lastReport.Length == 0) _lastReport = ObladexReport.Build();
                bool copied = ObladexReport.CopyToClipboard(_lastReport);
                c.SetStatus(copied ? "The report is on the clipboard." : "The clipboard is not available here.");
                if (c.IsLive) c.Rebuild();
            }, buttons);

            if (_lastReport.Length == 0)
            {
                c.Line("No report built yet.", TextSize);
                return;
            }
            string[] lines = _lastReport.Split('\n');
            // At most 300 lines are shown. A 350-line report shows 300 lines and ends with "... 50
            // more lines in the file".
            int shown = Math.Min(lines.Length, 300);
            c.Line(string.Join("\n", lines, 0, shown) + (lines.Length > shown ? "\n... " + (lines.Length - shown) + " more lines in the file" : ""), 13f);
        }
    }
}
