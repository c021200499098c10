/*
 * Stand-in for the game (a host program, not rebuilt): its console and chat, on-screen messages,
 * map pins, localisation, input and screens, with only the members the project calls.
 * Everything the game shows a user (console lines, chat lines, centre and top-left messages)
 * goes to GameOutput.Line, where a host prints it. Terminal.TryRunCommand parses a typed line
 * and runs the registered console command.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The one place everything the game shows a user arrives: kind is console, chat, center or topleft.</summary>
public static class GameOutput
{
    public static event Action<string, string> Line;

    internal static void Show(string kind, string text) => Line?.Invoke(kind, text);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyAdmin;
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command with every console under its name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
        {
            // This stub keeps only the name, description, cheat flag and admin flag from the
            // constructor. The network, server-only, secret, dev-build and tab-completion options
            // are accepted but dropped, though the game acts on them.
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            OnlyAdmin = onlyAdmin;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);

        /// <summary>
        /// Only the admin flag is tested here. IsCheat is stored but never checked, so a cheat
        /// command runs without cheats being enabled, unlike in the game.
        /// </summary>
        public bool IsValid(Terminal context) => !OnlyAdmin || (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    protected virtual string OutputKind => "console";

    public virtual void AddString(string text) => GameOutput.Show(OutputKind, text);

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        ConsoleCommand command;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out command))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (!skipAllowedCheck && !command.IsValid(this))
        {
            if (!silentFail) AddString("'" + args[0] + "' is not allowed here.");
            return;
        }
        command.RunAction(args);
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;
    private bool m_visible;

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public void Print(string text) => AddString(text);
}

public class Chat : Terminal
{
    private static Chat m_instance;
    public static Chat instance => m_instance;
    private bool m_focused;

    protected override string OutputKind => "chat";

    private void Awake() { m_instance = this; }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool HasFocus() => m_focused;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool localize = true)
    {
        // The icon and silent arguments are ignored. The text goes straight to GameOutput instead
        // of being drawn on the game's HUD.
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 0) text += " x" + amount;
        GameOutput.Show(type == MessageType.Center ? "center" : "topleft", text);
    }

    /// <summary>Shows the message on every peer, this one included.</summary>
    public void MessageAll(MessageType type, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)type, text);

    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    public static Minimap instance { get; private set; }

    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_hasGenerated;
    private bool m_largeOpen;
    private bool m_nameInput;

    private void Awake()
    {
        instance = this;
        GenerateWorldMap();
        // Neither call reads saved data in this stub. The map is only flagged as generated, and
        // loading just drops unsaved pins already in the list, whereas the game loads explored
        // areas and pins from the player's save.
        LoadMapData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    private void GenerateWorldMap() => m_hasGenerated = true;

    /// <summary>Loads the explored map and the saved pins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMapData() => m_pins.RemoveAll(p => !p.m_save);

    public static bool IsOpen() => instance != null && instance.m_largeOpen;

    public static bool InTextInput() => instance != null && instance.m_nameInput;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public List<PinData> GetPins() => new List<PinData>(m_pins);
}

public class Localization
{
    /// <summary>Whole lines already localised; emptied when the words change.</summary>
    private class Cache
    {
        private readonly Dictionary<string, string> m_items = new Dictionary<string, string>();
        public bool TryGet(string key, out string value) => m_items.TryGetValue(key, out value);
        public void Put(string key, string value) => m_items[key] = value;
        public void EvictAll() => m_items.Clear();
    }

    private static Localization m_instance;
    private static readonly Regex Word = new Regex(@"\$[A-Za-z0-9_]+");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly Cache m_cache = new Cache();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    private static void Initialize()
    {
        m_instance = new Localization();
        m_instance.SetupLanguage("English");
    }

    /// <summary>Makes the language current: its words replace the ones loaded before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // No translation file is read. The words are cleared and none are loaded, so after any
        // language change every $word localises as [word], and the result is always true. The game
        // loads the language's translations at this point.
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Replaces each $word with its translation; an unknown word shows as [word].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        string done;
        if (m_cache.TryGet(text, out done)) return done;
        done = Word.Replace(text, m =>
        {
            string key = m.Value.Substring(1);
            string word;
            return m_translations.TryGetValue(key, out word) ? word : "[" + key + "]";
        });
        m_cache.Put(text, done);
        return done;
    }
}

public class BuildHud
{
    public bool SearchFieldFocused { get; set; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public CanvasGroup m_loadingScreen;
    public BuildHud m_buildUi = new BuildHud();

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class UIGamePad : MonoBehaviour { }

public class GuiScaler : MonoBehaviour { }

public class GuiBar : MonoBehaviour
{
    private float m_value = 1f;
    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
    public float GetValue() => m_value;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public GuiBar m_durability;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public UITooltip m_tooltip;
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// <summary>The inventory screen; its controls are the templates mods copy.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public RectTransform m_player;
    public Button m_craftButton;
    public InventoryGrid m_playerGrid;
    public Scrollbar m_recipeListScroll;
    public Toggle m_pvp;
    private bool m_visible;
    private Container m_currentContainer;

    /// <summary>Builds the screen's controls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_player = (RectTransform)Child(transform, "Player", typeof(Image)).transform;
        Child(m_player, "Bkg", typeof(Image));

        var craft = Child(transform, "Craft", typeof(Image), typeof(Button));
        m_craftButton = craft.GetComponent<Button>();
        m_craftButton.targetGraphic = craft.GetComponent<Image>();
        Child(craft.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "$inventory_craftbutton";
        Child(craft.transform, "GamePad", typeof(UIGamePad));

        var grid = Child(transform, "PlayerGrid", typeof(InventoryGrid));
        m_playerGrid = grid.GetComponent<InventoryGrid>();
        var element = Child(grid.transform, "InventoryElement", typeof(InventoryElement), typeof(UITooltip));
        element.SetActive(false);
        var e = element.GetComponent<InventoryElement>();
        e.m_icon = Child(element.transform, "icon", typeof(Image)).GetComponent<Image>();
        e.m_amount = Child(element.transform, "amount", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        e.m_quality = Child(element.transform, "quality", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        e.m_durability = Child(element.transform, "durability", typeof(GuiBar)).GetComponent<GuiBar>();
        e.m_equiped = Child(element.transform, "equiped", typeof(Image)).GetComponent<Image>();
        e.m_queued = Child(element.transform, "queued", typeof(Image)).GetComponent<Image>();
        e.m_noteleport = Child(element.transform, "noteleport", typeof(Image)).GetComponent<Image>();
        e.m_food = Child(element.transform, "foodicon", typeof(Image)).GetComponent<Image>();
        e.m_tooltip = element.GetComponent<UITooltip>();
        e.m_tooltip.m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
        e.m_tooltip.m_tooltipPrefab.SetActive(false);
        m_playerGrid.m_elementPrefab = element;

        var scroll = Child(transform, "RecipeScroll", typeof(Image), typeof(Scrollbar));
        m_recipeListScroll = scroll.GetComponent<Scrollbar>();
        Child(scroll.transform, "GamePad", typeof(UIGamePad));

        var pvp = Child(transform, "PVP", typeof(Toggle));
        m_pvp = pvp.GetComponent<Toggle>();
        m_pvp.targetGraphic = Child(pvp.transform, "Background", typeof(Image)).GetComponent<Image>();
        m_pvp.graphic = Child(m_pvp.targetGraphic.transform, "Checkmark", typeof(Image)).GetComponent<Image>();
        Child(pvp.transform, "Label", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "$inventory_pvp";
    }

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var types = new List<Type> { typeof(RectTransform) };
        types.AddRange(components);
        var go = new GameObject(name, types.ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

/// <summary>The game's text dialog; its input field is a template mods copy.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    protected TMP_InputField m_inputField;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        var field = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
        field.transform.SetParent(transform, false);
        new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(field.transform, false);
        new GameObject("Placeholder", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(field.transform, false);
        m_inputField = field.GetComponent<TMP_InputField>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Escape opens the menu, as in the game.</summary>
    private void Update() { if (ZInput.GetKeyDown(KeyCode.Escape, true)) Show(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    public void Hide() => m_visible = false;
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance { get; private set; }
    private bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance { get; private set; }
    private bool m_visible;

    private void Awake() { instance = this; }

    public bool IsVisible() => m_visible;
}

public class PlayerCustomizaton : MonoBehaviour
{
    private static bool m_barberVisible;

    public static bool IsBarberGuiVisible() => m_barberVisible;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private bool m_freeFly;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateMouseCapture();

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    /// <summary>Locks and hides the cursor while the player plays, frees it while a screen is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool screenOpen = Menu.IsVisible() || InventoryGui.IsVisible() || Console.IsVisible() || Minimap.IsOpen();
        ZCursor.LockState = screenOpen || Player.m_localPlayer == null ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = ZCursor.LockState == CursorLockMode.None;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; } = true;
    public static void Show() => Visible = true;
}

/// <summary>The game's input: keys from the engine, named buttons bound to keys.</summary>
public static class ZInput
{
    /// <summary>
    /// Only these four buttons are bound, each to a fixed key, and any other name reads as not
    /// pressed. The game binds many more buttons and lets the player rebind them.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M }, { "Use", KeyCode.E }, { "Jump", KeyCode.Space }
    };

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetButton(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => m_buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);

    /// <summary>No gamepad is attached here.</summary>
    public static bool IsGamepadActive() => false;
}

/// <summary>The start screen; its connection-failed panel reports a refused join.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public GameObject m_connectionFailedPanel;

    private void Awake()
    {
        instance = this;
        m_connectionFailedPanel = new GameObject("ConnectionFailed", typeof(RectTransform));
        m_connectionFailedPanel.transform.SetParent(transform, false);
        m_connectionFailedPanel.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

namespace Splatform
{
    public struct Platform
    {
        private readonly string m_name;
        public Platform(string name) { m_name = name; }
        public bool IsValid => !string.IsNullOrEmpty(m_name);
        public override string ToString() => m_name ?? "";
    }

    public struct PlatformUserID
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID; }

        public bool IsValid => m_platform.IsValid && !string.IsNullOrEmpty(m_userID);

        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class UserInfo
    {
        public string Name;
        public PlatformUserID UserId;

        /// <summary>The user playing on this machine: its network id on the local platform.</summary>
        public static UserInfo GetLocalUser()
            => new UserInfo { Name = Environment.UserName, UserId = new PlatformUserID(new Platform("Local"), ZDOMan.GetSessionID().ToString()) };
    }
}
