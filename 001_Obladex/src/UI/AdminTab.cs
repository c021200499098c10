/*
 * Adds mod-owned tabs to the admin window, builds their contents and reports when the window is
 * shown or hidden. An AdminTab holds its id, title, build callback and options, and EnsureContent
 * creates its own scrolling column inside the window the first time it is needed; SetShown
 * switches that container on and off. DestroyContent and ForgetContent drop the column and bump
 * Generation. An AdminTabContext keeps the generation it was made with, and every Add method goes
 * through its Content, which turns null once that generation has moved on or the column is gone,
 * so a stale build adds nothing. Refresh and Rebuild hand the tab to AdminPanel.Build, and
 * AdminPanelWatcher passes the window's enable and disable events on to AdminPanel.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Obladex.UI
{
    /// <summary>
    /// A mod's own tab in the admin window. It appears next to the built-in tabs for
    /// admins, disappears for everyone else.
    /// </summary>
    public sealed class AdminTabOptions
    {
        /// <summary>true: only admins see the tab. false shows it to everyone.</summary>
        public bool AdminOnly = true;

        /// <summary>Position in the button column.</summary>
        public int Order = 100;

        /// <summary>Called when your tab stops being the open one (a tab opens, the window closes).</summary>
        public Action OnHidden;
    }

    /// <summary>
    /// One tab's identity and callbacks, plus the window objects made for it; those objects are
    /// dropped together by ForgetContent and made again by EnsureContent.
    /// </summary>
    public sealed class AdminTab
    {
        private readonly string _id;
        private readonly string _title;
        internal readonly Action<AdminTabContext> BuildAction;
        internal readonly AdminTabOptions Options;
        internal readonly string Owner;
        internal bool RefreshOnShow;
        internal Func<bool> ExtraVisible;
        /// <summary>
        /// Set false by Refresh while hidden, by EnsureContent for a new column and by
        /// ForgetContent, marking that the rows must be built again.
        /// </summary>
        internal bool Built;
        /// <summary>
        /// Bumped by ForgetContent. A context made at 3 stops adding rows once DestroyContent moves
        /// this to 4, even if a new column exists by then.
        /// </summary>
        internal int Generation;
        internal RectTransform Content;  // scrolling area we fill with rows
        internal Button Button;
        private GameObject _root;        // our container under the window, the one we show and hide

        internal AdminTab(string id, string title, Action<AdminTabContext> build, AdminTabOptions options, string owner)
        {
            _id = id;
            _title = title;
            BuildAction = build;
            Options = options;
            Owner = owner;
        }

        public string Id { get { return _id; } }
        public string Title { get { return _title; } }

        /// <summary>true while the admin window is open on this tab.</summary>
        public bool IsVisible { get { return AdminPanel.IsCurrent(this); } }

        /// <summary>Rebuild it from scratch now.</summary>
        public void Refresh()
        {
            // A visible tab is rebuilt at once; a hidden one is only marked unbuilt, so no UI work
            // is done while nobody can see it.
            if (IsVisible)
            {
                AdminPanel.Build(this);
            }
            else
            {
                Built = false;
            }
        }

        /// <summary>Take the tab out of the window.</summary>
        public void Remove()
        {
            AdminPanel.RemoveTab(_id);
        }

        /// <summary>
        /// Put this tab's own scrolling column next to the buttons; false if it could not be made.
        /// </summary>
        internal bool EnsureContent(RectTransform window, float columnWidth)
        {
            // An existing column is kept with its rows, so repeated calls create nothing.
            if (Content != null)
            {
                return true;
            }

            Built = false;  // a new column, so build again the first time this tab opens
            RectTransform column = GameUI.CreateScrollList(window, new Vector2(100f, 100f));
            // On failure Content stays null, so the next call gets past the early return and tries
            // again.
            if (column == null)
            {
                return false;
            }

            // CreateScrollList puts Content as Scroll View/Viewport/Content under a container
            _root = column.parent.parent.gameObject;
            _root.name = "Tab " + _id;
            // The anchors stretch the container over the whole window and the offsets set its
            // margins: with columnWidth 180 the left edge sits 20 + 180 + 15 = 215 units in, past
            // the button column and a gap, the right edge 20 in, the bottom 56 up and the top 60
            // down.
            RectTransform area = (RectTransform)_root.transform;
            area.anchorMin = new Vector2(0f, 0f);
            area.anchorMax = new Vector2(1f, 1f);
            area.pivot = new Vector2(0.5f, 0.5f);
            area.offsetMin = new Vector2(20f + columnWidth + 15f, 56f);
            area.offsetMax = new Vector2(-20f, -60f);
            Content = column;
            return true;
        }

        /// <summary>Show or hide the whole container; off-screen instead would still take the mouse.</summary>
        internal void SetShown(bool shown)
        {
            // Before EnsureContent succeeds, or after ForgetContent, there is no container and
            // this does nothing.
            if (_root != null)
            {
                _root.SetActive(shown);
            }
        }

        internal void DestroyContent()
        {
            if (_root != null)
            {
                // Destroying the container also takes the scroll view, its column and every row
                // under it.
                UnityEngine.Object.Destroy(_root);
            }

            // References are cleared even when there was nothing to destroy, so the tab always
            // ends up ready for a fresh column.
            ForgetContent();
        }

        internal void ForgetContent()
        {
            // Clears references without destroying anything. The Generation bump cuts off every
            // context handed out so far, and the null Content lets the next EnsureContent build a
            // new column.
            _root = null;
            Content = null;
            Button = null;
            Built = false;
            Generation++;
        }
    }

    /// <summary>
    /// Builds a mod's tab. A new one is handed out for each build, and it stops adding
    /// anything once that build is no longer shown.
    /// </summary>
    public sealed class AdminTabContext
    {
        private readonly AdminTab _tab;
        private readonly int _generation;

        internal AdminTabContext(AdminTab tab, int generation)
        {
            _tab = tab;
            _generation = generation;
        }

        public string TabId { get { return _tab.Id; } }

        public bool IsAdmin { get { return Session.LocalIsAdmin; } }

        /// <summary>The scrolling list to add rows to. Null once this build is no longer shown.</summary>
        public RectTransform Content { get { return IsLive ? _tab.Content : null; } }

        /// <summary>
        /// Both must hold. A matching generation alone is not enough while the column is gone, and
        /// a column alone is not enough when it belongs to a newer build.
        /// </summary>
        internal bool IsLive { get { return _tab.Generation == _generation && _tab.Content != null; } }

        /// <summary>
        /// Shorthand for a plain line at the smaller row-text size of 15.
        /// </summary>
        internal TextMeshProUGUI Line(string text, float size = AdminPanel.TextSize)
        {
            return AddText(text, size);
        }

        /// <summary>A bold, slightly larger line, to split a tab into sections. The tab is one scrolling column, so group its parts with headings.</summary>
        public TextMeshProUGUI AddHeading(string text)
        {
            // Built through AddText, so a stale context gets null and the styling below is
            // skipped.
            TextMeshProUGUI heading = AddText(text, 19f);
            if (heading != null)
            {
                heading.font = GameUI.Font(GameFont.Norse);
                heading.color = new Color(1f, 0.63f, 0.24f);
            }

            return heading;
        }

        /// <summary>A line of text filling the width of its row.</summary>
        public TextMeshProUGUI AddText(string text, float size = 18f)
        {
            // Content is read once, so the liveness check and the parent used below come from the
            // same lookup.
            RectTransform content = Content;
            if (content == null)
            {
                return null;
            }

            TextMeshProUGUI label = GameUI.CreateText(content, text, size, GameFont.Averia, TextAlignmentOptions.Left);
            label.textWrappingMode = TextWrappingModes.Normal;
            return label;
        }

        /// <summary>
        /// A horizontal row of controls: its buttons, toggles and value fields go in it.
        /// Add rows in the order they should stack.
        /// </summary>
        public RectTransform AddRow(float height = 34f)
        {
            RectTransform content = Content;
            if (content == null)
            {
                return null;
            }

            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            RectTransform rowRect = (RectTransform)row.transform;
            rowRect.SetParent(content, false);

            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 6f;
            group.childAlignment = TextAnchor.MiddleLeft;
            // The group sizes each child from its layout values without stretching it to fill the
            // row, so controls keep the widths set on their LayoutElements.
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;

            LayoutElement layout = row.GetComponent<LayoutElement>();
            // Min and preferred are equal, so the row asks for exactly this height.
            layout.minHeight = height;
            layout.preferredHeight = height;
            return rowRect;
        }

        /// <summary>
        /// A clickable button on its own row, or inside a row made with AddRow.
        /// </summary>
        public Button AddButton(string text, Action onClick, Transform row = null)
        {
            if (row == null)
            {
                // A button with no row gets its own 26-high one; a stale context gets null here,
                // which the next check returns.
                row = AddRow(AdminPanel.RowHeight);
            }

            if (row == null)
            {
                return null;
            }

            // Width follows the text; the height is held to the row's.
            float width = Mathf.Clamp(24f + 8.5f * (text ?? "").Length, 56f, 260f);
            float height = AdminPanel.RowHeight;
            Button button = GameUI.CreateButton(row, text, onClick, new Vector2(width, height));
            if (button == null)
            {
                return null;
            }

            SetButtonText(button, AdminPanel.TextSize);
            // the row's layout sizes the button from this
            LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            // Min sizes equal to the preferred ones keep the row from squeezing the button below
            // its width.
            layout.minWidth = width;
            layout.minHeight = height;
            return button;
        }

        internal static void SetButtonText(Button b, float size)
        {
            // Searches inactive children too, so a label that is switched off is still found.
            TMP_Text text = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
            if (text == null)
            {
                return;
            }

            // a fixed size instead of auto-sizing, so every button reads the same
            text.enableAutoSizing = false;
            text.fontSize = size;
        }

        /// <summary>
        /// A label plus a toggle on one row. The label takes the room, so the switch sits
        /// flush right; without a layout the row would spread their small widths evenly.
        /// </summary>
        public Toggle AddToggle(string label, bool value, Action<bool> onChanged)
        {
            RectTransform row = AddRow(AdminPanel.RowHeight);
            if (row == null)
            {
                return null;
            }

            AddLabel(row, label);
            Toggle toggle = GameUI.CreateToggle(row, value, onChanged, 20f);
            // A toggle that failed to be made still leaves its label in the row; null is returned.
            if (toggle != null)
            {
                // A LayoutElement the toggle already carries is reused rather than doubled. Zero
                // flexible sizes leave all spare width to the label, which pushes the switch to
                // the right.
                LayoutElement layout = toggle.gameObject.GetComponent<LayoutElement>()
                    ?? toggle.gameObject.AddComponent<LayoutElement>();
                layout.preferredWidth = 20f;
                layout.preferredHeight = 20f;
                layout.minWidth = 20f;
                layout.minHeight = 20f;
                layout.flexibleWidth = 0f;
                layout.flexibleHeight = 0f;
            }

            return toggle;
        }

        /// <summary>A label plus a text field, for a module's values. onSubmit gets the text when it is accepted.</summary>
        public TMP_InputField AddInput(string label, string text, Action<string> onSubmit)
        {
            RectTransform row = AddRow(AdminPanel.RowHeight);
            if (row == null)
            {
                return null;
            }

            AddLabel(row, label);
            // Input fields on these rows are 240 wide; the label takes the rest.
            return AddField(row, text, onSubmit, 240f);
        }

        internal TMP_InputField AddField(Transform row, string text, Action<string> onSubmit, float width)
        {
            float height = AdminPanel.RowHeight;
            TMP_InputField input = GameUI.CreateInputField(row, text, onSubmit, new Vector2(width, height));
            if (input == null)
            {
                return null;
            }

            // one fixed size for every field's text
            foreach (TMP_Text t in input.GetComponentsInChildren<TMP_Text>(true))
            {
                t.enableAutoSizing = false;
            }

            input.pointSize = AdminPanel.TextSize;
            LayoutElement layout = input.gameObject.GetComponent<LayoutElement>()
                ?? input.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = width;
            layout.preferredHeight = height;
            layout.minWidth = width;
            layout.minHeight = height;
            return input;
        }

        /// <summary>The status line under the window.</summary>
        public void SetStatus(string text)
        {
            AdminPanel.SetStatus(text);
        }

        /// <summary>Build it again from what you hold now.</summary>
        public void Rebuild()
        {
            // This checks the tab's column rather than IsLive, so any context of the tab can
            // trigger a build while a column exists.
            if (_tab.Content != null)
            {
                AdminPanel.Build(_tab);
            }
        }

        internal TextMeshProUGUI AddLabel(Transform row, string text)
        {
            // A row that came back null from a stale AddRow gives a null label, without an error.
            if (row == null)
            {
                return null;
            }

            TextMeshProUGUI label = GameUI.CreateText(row, text, AdminPanel.TextSize, GameFont.Averia, TextAlignmentOptions.Left);
            label.textWrappingMode = TextWrappingModes.Normal;
            LayoutElement layout = label.gameObject.AddComponent<LayoutElement>();
            // The label takes whatever width is left in the row, but never less than 120.
            layout.flexibleWidth = 1f;
            layout.minWidth = 120f;
            return label;
        }
    }

    /// <summary>
    /// Sits on the admin window and tells the panel when the window is shown or hidden.
    /// </summary>
    internal sealed class AdminPanelWatcher : MonoBehaviour
    {
        /// <summary>
        /// Unity calls these whenever the window's object is switched on or off, so the panel
        /// follows the window however it is opened or closed.
        /// </summary>
        private void OnEnable() { AdminPanel.OnWindowVisibility(true); }
        private void OnDisable() { AdminPanel.OnWindowVisibility(false); }
    }
}
