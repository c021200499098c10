/*
 * Builds interface pieces in the game's style, and hooks the game's inventory, input, camera and
 * menu methods so that mod windows behave like the game's own screens. Init registers the patches.
 * Each time the inventory screen wakes, AwakePostfix clears the font and sprite caches and raises
 * TemplatesReady. From then on the clone-based helpers can copy controls from
 * InventoryGui.instance; when their template is absent they log a warning and return null.
 * CreateWindow puts panels on one persistent overlay canvas and records them in Windows so the
 * session-end handler can hide them, and it can add them to Blockers. While any blocker is active
 * in the hierarchy, the TakeInput postfixes deny input and the mouse-capture postfix frees the
 * cursor, and MenuShowPrefix lets Escape hide the topmost window registered with CloseOnEscape
 * instead of opening the menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Obladex.Core;
using Obladex.Input;
using Obladex.Pure;

namespace Obladex.UI
{
    /// <summary>
    /// Helpers for building Valheim-styled user interfaces.
    ///
    /// Buttons, item slots, scroll bars, tick boxes and text fields are cloned from the game's own
    /// screens, so they need those screens to exist: create them after GameUI.TemplatesReady.
    /// Before that the helpers log a warning and return null.
    /// </summary>
    public static class GameUI
    {
        /// <summary>
        /// Set by HidePrefix before the game's Hide runs, then read and cleared by HidePostfix. As
        /// a result InventoryHidden fires only when a Hide call actually took a visible screen
        /// down, and a Hide call on a screen that is already hidden raises nothing.
        /// </summary>
        private static bool _inventoryWasVisible;

        /// <summary>Fires when the inventory screen is shown, with the opened container (or null).</summary>
        public static event Action<Container> InventoryShown;

        /// <summary>Fires when a visible inventory screen is hidden.</summary>
        public static event Action InventoryHidden;

        /// <summary>Fires once the client has rebuilt its inventory screen and can be cloned from.</summary>
        public static event Action<InventoryGui> TemplatesReady;

        /// <summary>
        /// Registers the seven patches of the "UI" group; each spec names a target method with its
        /// parameter types, the patch kind and the handler in this class.
        /// PlayerController.TakeInput and Player.TakeInput share one postfix, so both input checks
        /// are vetoed while a window blocks. Hide gets both a prefix and a postfix so that
        /// visibility can be read before the game changes it.
        /// </summary>
        internal static void Init()
        {
            Patches.Apply("UI", new List<PatchSpec>
            {
                PatchSpec.Of(typeof(InventoryGui), "Awake", null, PatchKind.Postfix, typeof(GameUI), nameof(AwakePostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(InventoryGui), "Show", new[] { typeof(Container), typeof(int) }, PatchKind.Postfix, typeof(GameUI), nameof(ShowPostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Prefix, typeof(GameUI), nameof(HidePrefix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(InventoryGui), "Hide", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(HidePostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }, PatchKind.Postfix, typeof(GameUI), nameof(TakeInputPostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(Player), "TakeInput", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(TakeInputPostfix), HarmonyLib.Priority.Normal),
                PatchSpec.Of(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, PatchKind.Postfix, typeof(GameUI), nameof(MouseCapturePostfix), HarmonyLib.Priority.Normal),
            }, null);

            // Windows live on a canvas that survives scene changes, so close them when the
            // session ends
            Session.Ended += HideAllWindows;

            // The Menu.Show prefix is applied as a separate "UIEscape" group, with its own list of
            // ZInput members to check.
            InitEscape();
        }

        /// <summary>
        /// Runs on Session.Ended. Windows stay registered and can be shown again in a later
        /// session; only their active flag is cleared.
        /// </summary>
        private static void HideAllWindows()
        {
            // Unity's == null is also true for destroyed objects, so entries whose window was
            // destroyed are dropped first and SetActive is never called on a dead object.
            Windows.RemoveAll(w => w == null);
            foreach (var window in Windows)
            {
                if (window.activeSelf)
                {
                    window.SetActive(false);
                }
            }
        }

        /// <summary>Fonts found so far, cleared whenever the inventory screen is rebuilt.</summary>
        private static readonly Dictionary<GameFont, TMP_FontAsset> Fonts = new Dictionary<GameFont, TMP_FontAsset>();

        /// <summary>
        /// Indexes loaded sprites by name through ListSprites, skipping null entries; AwakePostfix
        /// and ForgetSprites invalidate it.
        /// </summary>
        private static readonly LookupIndex<Sprite> Sprites = new LookupIndex<Sprite>(ListSprites, s => s != null);

        /// <summary>
        /// The inventory screen was rebuilt: forget cached sprites and fonts and tell listeners
        /// that the templates can be cloned.
        /// </summary>
        private static void AwakePostfix(InventoryGui __instance)
        {
            // Both caches are cleared before TemplatesReady is raised, so handlers that call Font
            // or Sprite look up the rebuilt screen's assets instead of stale ones.
            Sprites.Invalidate();
            Fonts.Clear();
            SafeEvents.Invoke(TemplatesReady, __instance, "GameUI.TemplatesReady");
        }

        private static void ShowPostfix(Container container)
        {
            SafeEvents.Invoke(InventoryShown, container, "GameUI.InventoryShown");
        }

        private static void HidePrefix()
        {
            _inventoryWasVisible = InventoryGui.IsVisible();
        }

        private static void HidePostfix()
        {
            if (!_inventoryWasVisible)
            {
                return;
            }
            _inventoryWasVisible = false;
            SafeEvents.Invoke(InventoryHidden, "GameUI.InventoryHidden");
        }

        /// <summary>
        /// The candidate asset names in order of preference; Font tries them first to last.
        /// </summary>
        private static readonly string[] NorseNames = { "Valheim-Norsebold", "Valheim-Norse", "Norsebold", "Norse" };
        private static readonly string[] AveriaNames = { "Valheim-AveriaSansLibre", "Valheim-AveriaSerifLibre", "AveriaSansLibre-Regular", "AveriaSerifLibre-Regular" };

        /// <summary>
        /// The font is resolved in this order: a cached asset that still exists; the first name in
        /// the family list that exactly matches, case-sensitively, a loaded TMP font; the font of
        /// any text under the inventory screen, including inactive text; and finally TMP's default.
        /// Because the outer loop runs over names, an earlier name wins even if a later one appears
        /// first among the assets. For example, if Norse is requested and both "Norse" and
        /// "Valheim-Norsebold" are loaded, the result is Valheim-Norsebold. Any value other than
        /// GameFont.Norse uses the Averia list.
        /// </summary>
        public static TMP_FontAsset Font(GameFont which)
        {
            TMP_FontAsset font;
            // The != null check also rejects a cached asset that has since been destroyed, which
            // then gets looked up afresh.
            if (Fonts.TryGetValue(which, out font) && font != null)
            {
                return font;
            }

            var names = which == GameFont.Norse ? NorseNames : AveriaNames;
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (var name in names)
            {
                foreach (var candidate in all)
                {
                    if (candidate != null && string.Equals(candidate.name, name, StringComparison.Ordinal))
                    {
                        font = candidate;
                        break;
                    }
                }
                if (font != null)
                {
                    break;
                }
            }

            // A fallback font is cached under the requested family like a named match. Later calls
            // therefore keep returning it until AwakePostfix clears Fonts, even if a named font
            // loads in the meantime.
            if (font == null && InventoryGui.instance != null)
            {
                var template = InventoryGui.instance.GetComponentInChildren<TMP_Text>(true);
                if (template != null)
                {
                    font = template.font;
                }
            }
            if (font == null)
            {
                font = TMP_Settings.defaultFontAsset;
            }
            if (font != null)
            {
                Fonts[which] = font; // cache only a usable asset; fall back again next time
            }
            return font;
        }

        /// <summary>
        /// Returns null when the index holds no sprite under that name.
        /// </summary>
        public static Sprite Sprite(string name)
        {
            Sprite sprite;
            return Sprites.TryGet(name, out sprite) ? sprite : null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only scene
        /// objects. The sequence is produced lazily through yield, so the scan happens only when
        /// the index enumerates it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Sprite>> ListSprites()
        {
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null)
                {
                    yield return new KeyValuePair<string, Sprite>(sprite.name, sprite);
                }
            }
        }

        /// <summary>
        /// Drops the sprite index from elsewhere in the assembly, the same way AwakePostfix does.
        /// </summary>
        internal static void ForgetSprites()
        {
            Sprites.Invalidate();
        }

        // ---------------------------------------------------------------
        // Parenting for custom windows

        private static Canvas _canvas;

        /// <summary>Parent for mod-owned windows, which nothing will tear down between scenes.</summary>
        public static Transform Canvas
        {
            // The canvas is built lazily on first access and kept in _canvas. DontDestroyOnLoad
            // keeps it across scene loads, and the sorting order of 1000 draws it above overlay
            // canvases with lower orders. The reference pixels per unit are copied from the
            // inventory's canvas scaler only if that screen exists at creation time. Because the
            // canvas is cached, a canvas made before the inventory screen keeps the default value.
            get
            {
                // Unity's null check means that if the canvas was destroyed, a new one is built
                // here on the next access.
                if (_canvas != null)
                {
                    return _canvas.transform;
                }

                var go = new GameObject("Obladex.Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(go);

                _canvas = go.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _canvas.sortingOrder = 1000;

                var scaler = go.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                var template = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInParent<CanvasScaler>() : null;
                if (template != null)
                {
                    scaler.referencePixelsPerUnit = template.referencePixelsPerUnit;
                }

                go.AddComponent<GuiScaler>();
                return _canvas.transform;
            }
        }

        // ---------------------------------------------------------------
        // Windows

        private static readonly List<GameObject> Windows = new List<GameObject>();

        /// <summary>
        /// A centred panel under the mod's own canvas, created inactive, optionally with a title,
        /// dragging, input blocking and closing on Escape. It is hidden when the session ends.
        /// </summary>
        public static RectTransform CreateWindow(string name, Vector2 size, string title = null, bool draggable = true, bool blockInput = true, bool closable = false)
        {
            // CreatePanel and CreateText need no templates, so a window can be made before
            // TemplatesReady; its background then falls back to the plain colour, and its title to
            // whatever font Font finds.
            var window = CreatePanel(Canvas, name, size);

            var rt = window;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            if (!string.IsNullOrEmpty(title))
            {
                var heading = CreateText(window, title, 26f, GameFont.Norse, TextAlignmentOptions.Center);
                var hrt = heading.rectTransform;
                hrt.anchorMin = new Vector2(0f, 1f);
                hrt.anchorMax = new Vector2(1f, 1f);
                hrt.pivot = new Vector2(0.5f, 1f);
                // With stretched horizontal anchors, a width delta of -40 leaves a 20-pixel margin
                // on each side. For example, a 600-pixel window gets a 560-pixel heading that is
                // 40 high and sits 12 pixels below the top edge.
                hrt.sizeDelta = new Vector2(-40f, 40f);
                hrt.anchoredPosition = new Vector2(0f, -12f);
                heading.color = new Color(1f, 0.63f, 0.24f);
            }

            if (draggable)
            {
                window.gameObject.AddComponent<DragWindow>();
            }

            if (blockInput)
            {
                BlockInputWhileActive(window.gameObject);
            }
            if (closable)
            {
                CloseOnEscape(window.gameObject);
            }
            // Registering the window here makes the session-end handler hide it. Because it is
            // created inactive, a blocking window does not block input until the caller activates
            // it.
            Windows.Add(window.gameObject);

            // The caller must call SetActive(true) to show the window.
            window.gameObject.SetActive(false);
            return window;
        }

        // ---------------------------------------------------------------
        // Primitives, cloned from the client's own controls so they match

        /// <summary>A bare panel with the game's own background behind it.</summary>
        public static RectTransform CreatePanel(Transform parent, string name, Vector2 size)
        {
            // Copies sprite, type, colour, material and pixel multiplier from the inventory's
            // player-panel image so the panel matches it. Without that screen it falls back to a
            // dark, slightly translucent colour. Only the size is set; the anchors stay at the
            // RectTransform defaults.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = size;

            var image = go.GetComponent<Image>();
            var template = Background();
            if (template != null)
            {
                image.sprite = template.sprite;
                image.type = template.type;
                image.color = template.color;
                image.material = template.material;
                image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
            }
            else
            {
                image.color = new Color(0.12f, 0.1f, 0.08f, 0.94f);
            }

            return rt;
        }

        /// <summary>
        /// Prefers a child named "Bkg" under the player panel and otherwise uses the panel's own
        /// Image. That Image can also be missing, and CreatePanel then uses its fallback colour.
        /// </summary>
        private static Image Background()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
            {
                return null;
            }
            var bg = gui.m_player.Find("Bkg");
            return bg != null ? bg.GetComponent<Image>() : gui.m_player.GetComponent<Image>();
        }

        /// <summary>Text in one of the game's fonts; text containing '$' tokens is localised.</summary>
        public static TextMeshProUGUI CreateText(Transform parent, string text, float size = 18f, GameFont font = GameFont.Averia, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            // The component is added while the object is inactive, which defers its Awake until
            // activation, so the chosen font is already assigned when it first initialises.
            var go = new GameObject("Text", typeof(RectTransform));
            go.SetActive(false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.font = Font(font);
            go.SetActive(true);
            go.transform.SetParent(parent, false);
            label.fontSize = size;
            label.alignment = align;
            label.color = Color.white;
            // Labels do not take raycasts, so they never swallow clicks meant for the control they
            // sit on.
            label.raycastTarget = false;
            // Text is localised only when it contains '$' and the game's localisation exists; null
            // becomes an empty string. For example, "Close" is kept verbatim, while "$menu_close"
            // goes through Localize.
            label.text = text == null || text.IndexOf('$') < 0 || global::Localization.instance == null ? (text ?? "") : global::Localization.instance.Localize(text);
            return label;
        }

        /// <summary>A copy of the game's own button, wired up and localised through the game's method.</summary>
        public static Button CreateButton(Transform parent, string text, Action onClick, Vector2? size = null)
        {
            // Clones the craft button so that its sprite, states and label match the game's own
            // button.
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_craftButton == null)
            {
                Log.Warn("CreateButton before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(gui.m_craftButton.gameObject, parent, false);
            go.name = "Button";

            // The cloned button brings its child gamepad controllers, whose button events would
            // fire the click too.
            foreach (var controller in go.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(controller);
            }

            var button = go.GetComponent<Button>();
            // Instantiate copies the craft button's click listeners. Replacing the event discards
            // them, so clicking runs only the given action.
            button.onClick = new Button.ButtonClickedEvent();
            if (onClick != null)
            {
                // Exceptions from the action are logged together with the button text instead of
                // escaping from Unity's event dispatch.
                button.onClick.AddListener(delegate
                {
                    try
                    {
                        onClick();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Button '" + text + "' failed: " + ex);
                    }
                });
            }
            // The clone takes whatever interactable state the craft button had at that moment, so
            // it is switched on here.
            button.interactable = true;

            // The first text component in the clone, including inactive ones, is taken to be the
            // label; it gets the same localisation rule as CreateText.
            var label = go.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text == null || text.IndexOf('$') < 0 || global::Localization.instance == null ? (text ?? "") : global::Localization.instance.Localize(text);
            }

            // Without a size, the clone keeps the craft button's size.
            if (size.HasValue)
            {
                ((RectTransform)go.transform).sizeDelta = size.Value;
            }
            return button;
        }

        /// <summary>
        /// A copy of the game's inventory grid slot. The caller keeps the GameObject and fills
        /// it with SetSlot.
        /// </summary>
        public static GameObject CreateItemSlot(Transform parent)
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null || gui.m_playerGrid.m_elementPrefab == null)
            {
                Log.Warn("CreateItemSlot before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(gui.m_playerGrid.m_elementPrefab, parent, false);
            go.name = "ItemSlot";
            // Activated explicitly, so the slot is visible even if the prefab is stored inactive.
            go.SetActive(true);
            return go;
        }

        /// <summary>Shows an item in a slot from CreateItemSlot (or an inventory grid element).</summary>
        public static void SetSlot(GameObject slot, ItemDrop.ItemData item)
        {
            // A null item clears the slot: the icon, amount, quality, durability bar, equipped
            // mark and no-teleport mark are hidden, and the tooltip is reset to empty strings. The
            // queued and food marks are always switched off. Each part is checked for null, so an
            // element that lacks some of them still works.
            var element = slot != null ? slot.GetComponent<InventoryElement>() : null;
            if (element == null)
            {
                return;
            }
            if (element.m_icon != null)
            {
                element.m_icon.enabled = item != null;
                if (item != null)
                {
                    element.m_icon.sprite = item.GetIcon();
                    element.m_icon.color = Color.white;
                }
            }
            if (element.m_amount != null)
            {
                // The amount is shown only for stackable items. For example, a stack of 7 with a
                // maximum of 50 reads "7/50", while an item with a maximum stack of 1 shows no
                // count.
                element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
                if (item != null)
                {
                    element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
                }
            }
            if (element.m_quality != null)
            {
                element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
                if (item != null)
                {
                    element.m_quality.text = item.m_quality.ToString();
                }
            }
            if (element.m_durability != null)
            {
                // The durability bar is shown only for items that use durability and are below
                // their maximum, so full-durability items show no bar.
                var damaged = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
                element.m_durability.gameObject.SetActive(damaged);
                if (damaged)
                {
                    element.m_durability.SetValue(item.GetDurabilityPercentage());
                }
            }
            if (element.m_equiped != null)
            {
                element.m_equiped.enabled = item != null && item.m_equipped;
            }
            if (element.m_queued != null)
            {
                element.m_queued.enabled = false;
            }
            if (element.m_noteleport != null)
            {
                element.m_noteleport.enabled = item != null && !item.m_shared.m_teleportable;
            }
            if (element.m_food != null)
            {
                element.m_food.enabled = false;
            }
            if (element.m_tooltip != null)
            {
                if (item != null)
                {
                    element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), null, default(Vector2));
                }
                else
                {
                    element.m_tooltip.Set("", "", null, default(Vector2));
                }
            }
        }

        /// <summary>Hovering shows the game's own tooltip.</summary>
        public static UITooltip AddTooltip(GameObject target, string topic, string text)
        {
            // An existing UITooltip on the target is reused, so calling this again only replaces
            // the topic and text. The tooltip prefab is copied from the first UITooltip under the
            // inventory screen, and only when none is set yet. Null topic or text become empty
            // strings.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            var tooltip = target.GetComponent<UITooltip>() ?? target.AddComponent<UITooltip>();
            if (tooltip.m_tooltipPrefab == null && InventoryGui.instance != null)
            {
                var template = InventoryGui.instance.GetComponentInChildren<UITooltip>(true);
                if (template != null)
                {
                    tooltip.m_tooltipPrefab = template.m_tooltipPrefab;
                }
            }
            tooltip.m_topic = topic ?? "";
            tooltip.m_text = text ?? "";
            return tooltip;
        }

        /// <summary>
        /// A clipped scroll list with a copy of the game's recipe list scroll bar. Returns the
        /// content panel; add one LayoutElement-driven child per row. The content has a
        /// VerticalLayoutGroup and ContentSizeFitter.
        /// </summary>
        public static RectTransform CreateScrollList(Transform parent, Vector2 size)
        {
            // Builds the hierarchy ScrollList, which holds a cloned Scrollbar and a masked
            // Viewport, and under the Viewport a Content panel. Only the Content panel is
            // returned, so callers reach the rest through its parents.
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_recipeListScroll == null)
            {
                Log.Warn("CreateScrollList before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }

            try
            {
                var scroll = new GameObject("ScrollList", typeof(RectTransform), typeof(ScrollRect));
                var srt = (RectTransform)scroll.transform;
                srt.SetParent(parent, false);
                srt.sizeDelta = size;

                var barGo = UnityEngine.Object.Instantiate(gui.m_recipeListScroll.gameObject, srt, false);
                barGo.name = "Scrollbar";
                // As with buttons, the cloned gamepad controllers are removed so that they cannot
                // drive the scroll bar.
                foreach (var controller in barGo.GetComponentsInChildren<UIGamePad>(true))
                {
                    UnityEngine.Object.Destroy(controller);
                }
                var brt = (RectTransform)barGo.transform;
                // The bar width comes from the clone's laid-out rect, then from its sizeDelta, and
                // otherwise defaults to 16. For example, if the rect is 0 wide but sizeDelta.x is
                // 10, the width is 10; if both are 0, it is 16.
                var width = brt.rect.width > 1f ? brt.rect.width : (brt.sizeDelta.x > 1f ? brt.sizeDelta.x : 16f);
                brt.anchorMin = new Vector2(1f, 0f);
                brt.anchorMax = new Vector2(1f, 1f);
                brt.pivot = new Vector2(1f, 0.5f);
                brt.anchoredPosition = Vector2.zero;
                brt.sizeDelta = new Vector2(width, 0f);
                var bar = barGo.GetComponent<Scrollbar>();
                // A fresh event drops the listeners copied from the recipe list, so moving this
                // bar does not scroll the game's list.
                bar.onValueChanged = new Scrollbar.ScrollEvent();
                bar.direction = Scrollbar.Direction.BottomToTop;
                bar.value = 1f; // scroll lists open at the top

                // RectMask2D clips the rows to the viewport, and the Image gives the list a faint
                // dark backdrop.
                var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
                var vrt = (RectTransform)viewportGo.transform;
                vrt.SetParent(srt, false);
                vrt.anchorMin = Vector2.zero;
                vrt.anchorMax = Vector2.one;
                vrt.pivot = new Vector2(0f, 1f);
                vrt.offsetMin = Vector2.zero;
                // The viewport stops width + 4 pixels short of the right edge, leaving room for
                // the bar. For example, with a 16-pixel bar, the rows end 20 pixels from the edge.
                vrt.offsetMax = new Vector2(-width - 4f, 0f);
                viewportGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.2f);

                var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
                var crt = (RectTransform)contentGo.transform;
                crt.SetParent(vrt, false);
                crt.anchorMin = new Vector2(0f, 1f);
                crt.anchorMax = new Vector2(1f, 1f);
                crt.pivot = new Vector2(0.5f, 1f);
                crt.anchoredPosition = Vector2.zero;
                crt.sizeDelta = Vector2.zero;
                // The group controls its children's sizes, stretching every row to the full width
                // and giving it its preferred height. Rows therefore need a LayoutElement or a
                // preferred height, or they collapse. The padding is 8 left and right and 6 top
                // and bottom, with 4 pixels between rows.
                var layout = contentGo.GetComponent<VerticalLayoutGroup>();
                layout.padding = new RectOffset(8, 8, 6, 6);
                layout.spacing = 4f;
                layout.childAlignment = TextAnchor.UpperLeft;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
                // The fitter grows the content's height to fit its rows; with the top anchor and
                // pivot, it grows downward from the top of the viewport.
                contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                var scrollRect = scroll.GetComponent<ScrollRect>();
                scrollRect.content = crt;
                scrollRect.viewport = vrt;
                scrollRect.horizontal = false;
                scrollRect.vertical = true;
                // Clamped movement stops the content at both ends, and the bar stays visible even
                // when every row fits.
                scrollRect.movementType = ScrollRect.MovementType.Clamped;
                scrollRect.scrollSensitivity = 40f;
                scrollRect.verticalScrollbar = bar;
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

                return crt;
            }
            catch (Exception ex)
            {
                Log.Error("CreateScrollList failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// The game's tick box with its label stripped, as a square box.
        /// </summary>
        public static Toggle CreateToggle(Transform parent, bool value, Action<bool> onChanged)
        {
            // Uses the default box size of 22 pixels.
            return CreateToggle(parent, value, onChanged, 22f);
        }

        public static Toggle CreateToggle(Transform parent, bool value, Action<bool> onChanged, float size)
        {
            // Clones the game's PvP tick box, removes its gamepad controllers and reduces it to a
            // bare square.
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_pvp == null)
            {
                Log.Warn("CreateToggle before the inventory screen exists; use GameUI.TemplatesReady.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(gui.m_pvp.gameObject, parent, false);
            go.name = "Toggle";
            go.SetActive(true);
            foreach (var controller in go.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(controller);
            }

            var toggle = go.GetComponent<Toggle>();
            FitToggle(toggle, size);

            // The event is replaced before isOn is set, so setting the starting value reaches
            // neither the game's PvP handler nor onChanged, which is added afterwards. Clearing
            // the group detaches the clone from any toggle group it came with.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.group = null;
            toggle.isOn = value;
            toggle.interactable = true;
            if (onChanged != null)
            {
                toggle.onValueChanged.AddListener(delegate(bool v)
                {
                    try
                    {
                        onChanged(v);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Toggle failed: " + ex);
                    }
                });
            }
            return toggle;
        }

        /// <summary>
        /// Reduce a cloned game checkbox to exactly a square box of size x size: hide its label,
        /// drop its size fitters and layout groups, and redraw its backdrop and mark from the
        /// box's own rectangle.
        /// </summary>
        private static void FitToggle(Toggle t, float size)
        {
            // A label that is the box itself, or an ancestor of the backdrop or the mark, cannot
            // be removed without taking those graphics with it. Such labels are emptied; every
            // other label is deactivated and destroyed. Deactivation hides it at once, because
            // Destroy only takes effect later in the frame. Transform.IsChildOf is also true for
            // the transform itself, so a label that is itself the backdrop is kept.
            var box = (RectTransform)t.transform;

            // Texts on the box or holding the backdrop or mark are only emptied; other labels go.
            var back = t.targetGraphic != null ? t.targetGraphic.rectTransform : null;
            var mark = t.graphic != null ? t.graphic.rectTransform : null;

            foreach (var label in t.GetComponentsInChildren<TMP_Text>(true))
            {
                var labelRt = label.transform;
                var keep = labelRt == box || (back != null && back.IsChildOf(labelRt)) || (mark != null && mark.IsChildOf(labelRt));
                if (keep)
                {
                    label.text = "";
                }
                else
                {
                    label.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(label.gameObject);
                }
            }
            // Only components on the toggle's root are touched. Fitters are destroyed and layout
            // groups disabled so that they cannot resize the box away from the square set below.
            foreach (var fitter in t.GetComponents<ContentSizeFitter>())
            {
                UnityEngine.Object.Destroy(fitter);
            }
            foreach (var group in t.GetComponents<LayoutGroup>())
            {
                group.enabled = false;
            }

            // The backdrop fills the box. The mark is inset by 12% of the size, rounded: a
            // 22-pixel box gives 2.64, rounded to 3, so the mark is 16×16; a 30-pixel box gives a
            // 4-pixel inset and a 22×22 mark.
            box.sizeDelta = new Vector2(size, size);
            if (back != null && back != box)
            {
                Fill(back, 0f);
            }
            if (mark != null && mark != box && mark != back)
            {
                Fill(mark, Mathf.Round(size * 0.12f));
            }
            if (t.targetGraphic != null)
            {
                // The backdrop receives raycasts so that clicks anywhere on the box reach the
                // toggle.
                t.targetGraphic.raycastTarget = true;
            }
        }

        /// <summary>
        /// Stretches r over its parent with an equal inset on every side, and resets the scale so
        /// that a scaled template graphic does not spill outside the box.
        /// </summary>
        private static void Fill(RectTransform r, float inset)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
            r.localScale = Vector3.one;
        }

        /// <summary>
        /// Looked up once, by reflection, as a public or non-public instance field. If the game's
        /// TextInput has no such field, this is null and CreateInputField returns null.
        /// </summary>
        private static readonly FieldInfo InputFieldMember = typeof(global::TextInput)
            .GetField("m_inputField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// A copy of the game's text input. onSubmit fires when editing ends with changed text
        /// rather than on every keystroke.
        /// </summary>
        public static TMP_InputField CreateInputField(Transform parent, string text, Action<string> onSubmit, Vector2? size = null)
        {
            // The template comes from the game's text dialog rather than the inventory screen, so
            // this helper depends on TextInput.instance existing. A failed reflection read is
            // treated like a missing dialog.
            var dialog = global::TextInput.instance;
            TMP_InputField template = null;
            if (dialog != null && InputFieldMember != null)
            {
                try
                {
                    template = InputFieldMember.GetValue(dialog) as TMP_InputField;
                }
                catch (Exception)
                {
                    template = null;
                }
            }
            if (template == null)
            {
                Log.Warn("CreateInputField before the game's text dialog exists; use GameUI.TemplatesReady.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = "InputField";
            go.SetActive(true);
            foreach (var controller in go.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(controller);
            }

            var field = go.GetComponent<TMP_InputField>();
            // Fresh events drop every listener copied from the dialog's field, so editing does not
            // drive the game's dialog. A character limit of 0 means TMP applies no limit.
            field.onSubmit = new TMP_InputField.SubmitEvent();
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.onSelect = new TMP_InputField.SelectionEvent();
            field.onDeselect = new TMP_InputField.SelectionEvent();
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.characterLimit = 0;
            field.interactable = true;
            field.text = text ?? "";

            // last is captured per field and starts at the initial text, so ending an edit without
            // a change never reports. For example, if the field starts as "abc", editing it back
            // to "abc" sends nothing, while ending with "abd" calls onSubmit("abd") and makes
            // "abd" the new baseline.
            var last = field.text;
            if (onSubmit != null)
            {
                // Editing can end without any change, so only report text that differs from
                // what was last reported.
                field.onEndEdit.AddListener(delegate(string v)
                {
                    if (string.Equals(v, last, StringComparison.Ordinal))
                    {
                        return;
                    }
                    last = v;
                    try
                    {
                        onSubmit(v);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Input field failed: " + ex);
                    }
                });
            }

            if (size.HasValue)
            {
                ((RectTransform)go.transform).sizeDelta = size.Value;
            }
            return field;
        }

        // ---------------------------------------------------------------
        // Input state
        //
        // While a blocking window is active the player takes no input and the mouse cursor
        // stays free. Escape closes the topmost registered window instead of opening the
        // game's menu.

        private static readonly HashSet<GameObject> Blockers = new HashSet<GameObject>();

        /// <summary>The player takes no input while this window is active.</summary>
        public static void BlockInputWhileActive(GameObject window)
        {
            // The set ignores duplicates. A registered window blocks only while it is active in
            // the hierarchy, so registering a hidden window has no effect until it is shown.
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            Blockers.Add(window);
        }

        /// <summary>
        /// Removing a window that was never registered does nothing.
        /// </summary>
        public static void StopBlocking(GameObject window)
        {
            Blockers.Remove(window);
        }

        /// <summary>True while any blocking window is active.</summary>
        public static bool IsBlockingInput
        {
            // Destroyed windows are pruned here. activeInHierarchy means a window under an
            // inactive parent does not block, even if its own flag is on.
            get
            {
                if (Blockers.Count == 0)
                {
                    return false;
                }
                Blockers.RemoveWhere(g => g == null);
                foreach (var blocker in Blockers)
                {
                    if (blocker.activeInHierarchy)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only ever turns true into false, so it never grants input that the game itself refused.
        /// </summary>
        private static void TakeInputPostfix(ref bool __result)
        {
            if (__result && IsBlockingInput)
            {
                __result = false;
            }
        }

        /// <summary>
        /// Runs after the camera's own capture logic, so any cursor lock it applied is undone and
        /// the cursor is shown while a blocking window is active.
        /// </summary>
        private static void MouseCapturePostfix()
        {
            if (!IsBlockingInput)
            {
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>Escape closes this window while it is the topmost open one.</summary>
        public static void CloseOnEscape(GameObject window)
        {
            // Repeated calls for the same window do not add duplicates. Escape only deactivates
            // the window; this is independent of input blocking.
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }
            if (!EscapeWindows.Contains(window))
            {
                EscapeWindows.Add(window);
            }
        }

        private static readonly List<GameObject> EscapeWindows = new List<GameObject>();

        /// <summary>
        /// Applies the Menu.Show prefix and lists the two ZInput methods that MenuShowPrefix calls,
        /// with their parameter types.
        /// </summary>
        private static void InitEscape()
        {
            MethodInfo getKeyDown;
            MethodInfo getButtonDown;
            Patches.Apply("UIEscape", new List<PatchSpec> { PatchSpec.Of(typeof(Menu), "Show", Type.EmptyTypes, PatchKind.Prefix, typeof(GameUI), nameof(MenuShowPrefix), HarmonyLib.Priority.Normal) }, new List<MemberInfoCheck>
            {
                MemberInfoCheck.Method(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) }, out getKeyDown),
                MemberInfoCheck.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, out getButtonDown),
            });
        }

        /// <summary>
        /// Returning true lets Menu.Show run; returning false skips it. The topmost window is the
        /// active one with the highest sibling index, which matches draw order for windows under
        /// the same parent. For example, with open windows at indices 2 and 5, Escape closes the
        /// one at 5, and a second Escape closes the one at 2. On a tie, the earlier registered
        /// window wins, because the comparison is strict.
        /// </summary>
        private static bool MenuShowPrefix()
        {
            if (EscapeWindows.Count == 0)
            {
                return true;
            }
            EscapeWindows.RemoveAll(w => w == null);

            GameObject top = null;
            foreach (var window in EscapeWindows)
            {
                if (window.activeInHierarchy &&
                    (top == null || window.transform.GetSiblingIndex() > top.transform.GetSiblingIndex()))
                {
                    top = window;
                }
            }
            if (top == null)
            {
                return true;
            }

            // Only Escape (or the gamepad menu button) closes our window; anything else that
            // opens the menu is let through.
            bool escape;
            try
            {
                // If the input query throws, the call is treated as not coming from Escape, and
                // the menu opens as usual.
                escape = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyMenu");
            }
            catch (Exception)
            {
                escape = false;
            }
            if (!escape)
            {
                return true;
            }
            // While the player is typing, Escape neither closes the window nor opens the menu.
            if (InputState.IsTyping)
            {
                return false;
            }
            // Only the topmost window is hidden, and the menu stays closed for this press.
            top.SetActive(false);
            return false;
        }
    }
}
