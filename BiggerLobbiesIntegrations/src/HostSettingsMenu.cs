/*
 * Adds a tabbed host control screen and a friend picker to both the main menu and the in-game
 * pause menu, built by cloning the game's settings screen and reusing its rows as templates.
 * OnSceneLoaded starts a coroutine that retries injection until the menu objects exist; Build then
 * clones the screens, fills five pages, wires the tab bar and headers, and inserts a menu button.
 * One Ui object per menu holds every widget plus cached change keys, kept in _menu and _pause.
 * Update, run each frame, handles the hotkey, button visibility, deferred slider writes, status
 * expiry and a once-a-second refresh, and DropStale reinjects when a screen is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.State;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Il2CppSteamworks;
using MelonLoader;
using BiggerLobbies.Utils;
using Object = UnityEngine.Object;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Host settings with Schedule I's own menu screens: Back button on the left, a lower title,
/// settings rows in the same style. Two screens: the main menu's and one in the pause menu
/// while hosting. Picks friends by nickname, with a "Playing Schedule I" badge.
///
/// Built from a clone of the Settings screen. Every row is cloned from the game's own settings
/// labels, buttons and sliders, kept as templates in an inactive holder. A "Host settings"
/// button is added under the game's Settings button, and the panel grows to make room for it.
/// </summary>
public static class HostSettingsMenu
{
    /// <summary>
    /// Shared palette: Accent marks the chosen option of a choice row, tints input selections and
    /// colours finished buttons; Grey marks unchosen options; Playing and OnlineDot colour presence
    /// dots and names; Blocked marks bans and mismatches; Danger marks a pending confirm click and
    /// the length-less ban option.
    /// </summary>
    private static readonly Color Accent = new(0.281f, 0.527f, 0.755f, 1f);
    private static readonly Color Grey = new(0.439f, 0.439f, 0.439f, 1f);
    private static readonly Color Muted = new(0.70f, 0.70f, 0.70f, 1f);
    private static readonly Color Playing = new(0.44f, 0.84f, 0.38f, 1f);
    private static readonly Color OnlineDot = new(0.44f, 0.84f, 0.38f, 1f);
    private static readonly Color Blocked = new(0.86f, 0.36f, 0.32f, 1f);
    private static readonly Color Danger = new(0.7f, 0.22f, 0.2f, 1f);
    /// <summary>
    /// _keyEntry is the config entry Init creates; _key is the parsed key that Update polls each
    /// frame to open the pause-menu screen.
    /// </summary>
    private static MelonPreferences_Entry<string>? _keyEntry;
    /// <summary>
    /// Holds F6 until Init has read the config, and F6 again whenever the configured name can't be
    /// used.
    /// </summary>
    internal static Key _key = Key.F6;

    /// <summary>
    /// Every widget reference and per-menu state for one injected menu; one instance exists for the
    /// main menu and one for the pause menu. Fields marked null! are assigned while Build runs,
    /// before Update can see the object through _menu or _pause.
    /// </summary>
    private sealed class Ui
    {
        public bool InGame;
        /// <summary>
        /// Picker is cloned with Screen as its previous screen, so backing out of the picker lands
        /// on Screen rather than on the game's menu.
        /// </summary>
        public MenuScreen Screen = null!, Picker = null!;
        public RectTransform Layout = null!, PickerLayout = null!;
        public TextMeshProUGUI PickerTitle = null!;
        /// <summary>
        /// Templates copied from the game's settings rows into an inactive holder on Screen; the
        /// picker clone has no templates of its own and builds its rows from these same objects.
        /// </summary>
        public GameObject LabelT = null!, TextT = null!, ButtonT = null!, SliderT = null!;
        public float RowW;
        public GameObject? MenuButton;
        public RectTransform? Panel;
        /// <summary>
        /// PanelH0 and PanelY0 are the panel's height and y position recorded before ShowMenuButton
        /// first grows it; ButtonStep is one button height plus the panel's spacing. ShowMenuButton
        /// always sizes from these baselines.
        /// </summary>
        public float PanelH0, PanelY0, ButtonStep;
        /// <summary>
        /// Starts true; AddMenuButton sets it false right before calling ShowMenuButton(true), so
        /// that first call passes the no-change guard and actually grows the panel.
        /// </summary>
        public bool ButtonShown = true;
        public bool ScreenAwake, PickerAwake;                 // each screen is Awakened once
        /// <summary>
        /// Player count from the last RefreshLists, shown on the first tab's label by
        /// RefreshTabLabels.
        /// </summary>
        public int PlayerCount;
        public TextMeshProUGUI PickerStatus = null!, PrivacyHint = null!;
        /// <summary>
        /// Picker mode: true adds friends to the whitelist, false bans them. OpenPicker sets it
        /// before FillPicker reads it.
        /// </summary>
        public bool PickForWhitelist;
        /// <summary>
        /// SteamId whose Ban button is waiting for its second, confirming click; 0 means none. Open
        /// resets it so a half-finished confirm never survives a reopen.
        /// </summary>
        public ulong ConfirmBlacklist;
        /// <summary>
        /// Index into Pages and Tabs of the page on show; RelayoutNextFrame and FitHints read it.
        /// </summary>
        public int Tab;
        public TMP_InputField CrewName = null!, BanReason = null!;
        public TextMeshProUGUI DiscordHint = null!;
        public TMP_InputField Search = null!;
        public TextMeshProUGUI PickerCount = null!, NoMatch = null!;
        /// <summary>
        /// Set by FillPicker and read by FilterPicker to write the count line without counting
        /// again.
        /// </summary>
        public int FriendCount, OnlineCount;
        /// <summary>
        /// Fingerprint of the settings RefreshStatic last painted; button colours are only
        /// repainted when the freshly built key differs.
        /// </summary>
        public string LastStaticKey = "";
        /// <summary>
        /// Text objects paired with their UTC timestamps, so each refresh can rewrite the "ago"
        /// wording in place without rebuilding the rows.
        /// </summary>
        public readonly List<(TextMeshProUGUI text, DateTime utc)> DepartedWhen = new();
        public readonly List<(TextMeshProUGUI text, DateTime utc)> TakenWhen = new();
        /// <summary>
        /// Remaining-time text per banned SteamId, rewritten every refresh while the ban rows
        /// themselves stay.
        /// </summary>
        public readonly Dictionary<ulong, TextMeshProUGUI> BanLeft = new();
        public readonly List<(Button button, LobbyPrivacy.Mode mode)> PrivacyButtons = new();
        public Button WlOff = null!, WlOn = null!;
        public Slider Size = null!;
        public TextMeshProUGUI SizeValue = null!, SizeHint = null!, Status = null!;
        public TextMeshProUGUI PlayersHeading = null!, WhiteHeading = null!, BlackHeading = null!;
        public RectTransform Players = null!, White = null!, Black = null!;
        /// <summary>
        /// Per-list fingerprints; RefreshLists rebuilds a list only when its new key differs from
        /// the stored one or the refresh is forced.
        /// </summary>
        public string LastPlayersKey = "", LastWhiteKey = "", LastBlackKey = "";
        public readonly List<(Button button, TimeSpan? length)> BanLenButtons = new();
        public TextMeshProUGUI CrewsHeading = null!, DepartedHeading = null!;
        public RectTransform Departed = null!;
        public string LastDepartedKey = "", LastTakenKey = "";
        public TextMeshProUGUI TakenHeading = null!;
        public RectTransform TakenList = null!;
        public readonly List<Toggle> Tabs = new();
        public readonly List<GameObject> Pages = new();
        public readonly List<TextMeshProUGUI> TabLabels = new();
        public RectTransform CrewList = null!;
        public string LastCrewKey = "";
        /// <summary>
        /// Name of the crew whose Delete button is waiting for a confirming click; empty means
        /// none. It is part of the crew key so the row rebuilds with "Confirm".
        /// </summary>
        public string ConfirmDeleteCrew = "";
        public Button WorldOff = null!, WorldOn = null!, PlayersOff = null!, PlayersOn = null!;
        /// <summary>
        /// Off/On buttons with a getter per Discord setting. Entry 0 must be the rich-presence
        /// switch: RefreshStatic keeps only that row usable while rich presence is off.
        /// </summary>
        public readonly List<(Button off, Button on, Func<bool> get)> DiscordToggles = new();
        public Button BranchOff = null!, BranchOn = null!, BranchInvite = null!;
        public TextMeshProUGUI BranchHint = null!;
        /// <summary>
        /// Each hint with its row and the text it was last fitted to; FitHints compares the current
        /// text with that third item to find hints that need rewrapping.
        /// </summary>
        public readonly List<(TextMeshProUGUI text, RectTransform row, string full)> Hints = new();
        public Button LargeOff = null!, LargeOn = null!;
        public Slider LargeSize = null!;
        public TextMeshProUGUI LargeValue = null!, LargeHint = null!;
        public Slider WorldEvery = null!, PlayersEvery = null!;
        public TextMeshProUGUI WorldValue = null!, PlayersValue = null!, LastSave = null!;
        /// <summary>
        /// Ping text per network client id, filled when the player rows are rebuilt and rewritten
        /// every refresh.
        /// </summary>
        public readonly Dictionary<int, TextMeshProUGUI> PingTexts = new();
        /// <summary>
        /// Each friend row with the name the search box matches against; rows are hidden and shown,
        /// never rebuilt, while filtering.
        /// </summary>
        public readonly List<(GameObject row, string name)> PickerRows = new();
    }
    /// <summary>
    /// Null until InjectLoop succeeds, reset on scene load and by DropStale when the screens were
    /// destroyed.
    /// </summary>
    private static Ui? _menu, _pause;

    /// <summary>
    /// AvatarS also serves as the button and heading height, so changing one changes the other.
    /// </summary>
    private const float LabelX = 12f, ControlX = 200f, RowH = 36f, AvatarS = 28f, NameX = 52f;
    /// <summary>
    /// Unscaled time after which a pending lobby size may be applied; every slider step pushes it
    /// 0.6 s later.
    /// </summary>
    private static float _applySizeAt;

    /// <summary>
    /// Unscaled time of the next periodic refresh. Actions set it to 0 so the very next Update
    /// refreshes and shows their effect.
    /// </summary>
    private static float _nextRefresh;
    /// <summary>
    /// Length for new bans, shared by both menus. Null selects the option with no length, which
    /// RefreshStatic paints in Danger red.
    /// </summary>
    private static TimeSpan? _banLength;

    // A lobby size picked on a slider, applied once the drag ends; -1 when none is waiting.
    private static int _pendingSize = -1;

    // Slider drags save to disk on the first frame with no drag, so a drag doesn't write a
    // file update for every step.
    private static bool _prefsDirty;

    // The game's Circle and gradient sprites, found by name.
    private static Sprite? _circle, _fade;

    /// <summary>
    /// Unity's overloaded == is already true for destroyed objects; WasCollected adds Il2Cpp
    /// objects whose native side is gone.
    /// </summary>
    private static bool Gone(UnityEngine.Object? o) => o == null || o.WasCollected;

    private static float _nextSpriteSearch;
    /// <summary>
    /// Runs only while a sprite is missing and at most once every five seconds; callers always
    /// check Gone before using either sprite.
    /// </summary>
    private static void FindSprites()
    {
        if (!Gone(_circle) && !Gone(_fade)) return;
        if (Time.realtimeSinceStartup < _nextSpriteSearch) return;
        _nextSpriteSearch = Time.realtimeSinceStartup + 5f;     // this walks every Resources sprite; not every frame
        // A destroyed cached sprite is dropped so the scan can replace it, while one still alive
        // is kept and not searched for again.
        if (Gone(_circle)) _circle = null;
        if (Gone(_fade)) _fade = null;
        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (s == null) continue;
            if (_circle == null && s.name == "Circle") _circle = s;
            if (_fade == null && s.name == "Vertical gradient") _fade = s;
            // Stops scanning as soon as both sprites are found.
            if (_circle != null && _fade != null) break;
        }
    }

    // Set in Init from the config; falls back to F6 when the entry is blank or wrong.

    private const float HintRowH = 20f, HintPad = 4f, FooterH = 30f;
    /// <summary>
    /// Set by SetStatus; Update blanks the status lines once StatusSeconds have passed since then.
    /// </summary>
    private static float _statusAt;
    private const float StatusSeconds = 6f;
    private static float _nextStaleCheck;
    /// <summary>
    /// Reinjections started by DropStale; capped at five, and reset to 0 whenever a menu is found
    /// destroyed.
    /// </summary>
    private static int _reinjects;
    /// <summary>
    /// The lobby grid HideBigLobbyGrid switched off, remembered so it can be switched on again when
    /// the screens close.
    /// </summary>
    private static GameObject? _hiddenGrid;
    private static float _nextGridCheck;
    /// <summary>
    /// Page index follows this array throughout: 0 Players, 1 Access, 2 Lobby, 3 Saving, 4
    /// Experimental.
    /// </summary>
    private static int TabCount => TabNames.Length;
    private static readonly string[] TabNames = { "Players", "Access", "Lobby", "Saving", "Experimental" };

    /// <summary>A section heading in the game's settings label style, in its own row, with a
    /// spacer above it unless it is the first on its page.</summary>
    private static TextMeshProUGUI Section(Ui ui, Transform parent, string s, out RectTransform row, bool first = false)
    {
        // The spacer and the row are added in order to the page's layout group, so the heading
        // follows the 16 px gap; the first heading on a page passes first to skip it.
        if (!first) Spacer(ui, parent, 16);
        // Headings share AvatarS (28 px) with buttons, so a heading row can also hold a
        // right-aligned button, as the whitelist and ban sections do.
        row = Row(ui, parent, AvatarS);
        row.name = "Section " + s;

        var go = Object.Instantiate(ui.LabelT, row);            // same look as the game's settings labels
        go.name = "Heading";
        Place(go.GetComponent<RectTransform>(), 10, 360, AvatarS);
        var l = go.GetComponent<TextMeshProUGUI>();
        l.text = s;
        l.alignment = TextAlignmentOptions.MidlineLeft;
        return l;
    }

    /// <summary>Heading text with its count dimmer than the word next to it.</summary>
    private static string Heading(string name, int count) =>
        count > 0 ? $"{name}  <color=#8C8C8C>{count}</color>" : name;

    /// <summary>Back on the left, × on the right and the title moved down; then the status line:
    /// on the main screen's bottom strip opposite the credit, on the picker under its title.</summary>
    private static void Header(Ui ui, MenuScreen screen, Action back, bool main)
    {
        // Back sits at the top-left and × at the top-right, both 32 px down, so they share one
        // line with the lowered title.
        var t = screen.transform;
        // The x of 0 passed here is overwritten by the anchors set just below.
        var backBtn = Btn(ui, t, "Back", 0, 88, back);

        var backRt = backBtn.GetComponent<RectTransform>();
        backRt.anchorMin = backRt.anchorMax = new Vector2(0f, 1f);
        backRt.pivot = new Vector2(0f, 0.5f);
        backRt.anchoredPosition = new Vector2(20, -32);
        backRt.sizeDelta = new Vector2(88, AvatarS);

        // × calls CloseAll, which shuts both screens and resumes from pause in game; Back only
        // closes its own screen.
        var close = Btn(ui, t, "×", 0, RowH, () => CloseAll(ui));
        var closeRt = close.GetComponent<RectTransform>();
        closeRt.anchorMin = closeRt.anchorMax = new Vector2(1f, 1f);
        closeRt.pivot = new Vector2(1f, 0.5f);
        closeRt.anchoredPosition = new Vector2(-20, -32);
        closeRt.sizeDelta = new Vector2(RowH, AvatarS);
        var closeLabel = close.GetComponentInChildren<TextMeshProUGUI>(true);
        if (closeLabel != null) { closeLabel.fontSize = 22; closeLabel.fontStyle = FontStyles.Normal; }

        // Depends on CloneScreen having kept the Title child.
        var titleRt = t.Find("Title").GetComponent<RectTransform>();
        titleRt.anchoredPosition = new Vector2(titleRt.anchoredPosition.x, -28);

        var go = Object.Instantiate(ui.TextT, t);
        go.name = "Status";
        var rt = go.GetComponent<RectTransform>();
        // Only the main screen with a real tab bar (at least four toggles) gets the bottom strip
        // that CloneScreen left free; the picker, and a main screen without the bar, put the
        // status under the title.
        if (main && ui.Tabs.Count >= 4)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-24, 15);      // same row as the credit
            rt.sizeDelta = new Vector2(400, HintRowH);

            // Credit on the screen's bottom strip, opposite the status.
            var credit = Object.Instantiate(ui.TextT, t);
            credit.name = "Credit";
            var creditRt = credit.GetComponent<RectTransform>();
            creditRt.anchorMin = creditRt.anchorMax = new Vector2(0f, 0f);
            creditRt.pivot = new Vector2(0f, 0.5f);
            creditRt.anchoredPosition = new Vector2(24, 15);
            creditRt.sizeDelta = new Vector2(280, HintRowH);
            var creditText = credit.GetComponent<TextMeshProUGUI>();
            creditText.text = "BiggerLobbies V2.2.0 by Veldenex";
            creditText.fontSize = 12f; creditText.color = Muted; creditText.richText = false; creditText.alignment = TextAlignmentOptions.MidlineLeft;
            creditText.enableWordWrapping = false; creditText.raycastTarget = false;
        }
        else
        {
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0, -56);       // below the title
            rt.sizeDelta = new Vector2(-280, 18);
        }
        var status = go.GetComponent<TextMeshProUGUI>();
        status.text = "";
        status.fontSize = 12f;
        status.color = Muted;
        status.richText = false;
        status.alignment = main && ui.Tabs.Count >= 4 ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.Center;
        status.enableWordWrapping = false;
        status.overflowMode = TextOverflowModes.Ellipsis;
        status.raycastTarget = false;
        // SetStatus writes only ui.Status; the picker's line is written directly by FillPicker.
        if (main) ui.Status = status; else ui.PickerStatus = status;
    }

    /// <summary>
    /// Must run before Update relies on _key; the entry is created with F6 as its default.
    /// </summary>
    public static void Init(MelonPreferences_Category cat)
    {
        _keyEntry = cat.CreateEntry("HostPanelKey", "F6", "Host settings key",
            "Key that opens Host settings while you host a save. The same screen is in the pause menu and the main menu.");
        // The name is trimmed and matched ignoring case, so " f7 " works. A blank or missing value
        // fails to parse, Key.None is refused, and a numeric string that parses to a value not
        // defined in Key is caught by IsDefined; all of these fall back to F6.
        if (!(System.Enum.TryParse<Key>(_keyEntry.Value?.Trim(), ignoreCase: true, out _key) && _key != Key.None) || !System.Enum.IsDefined(typeof(Key), _key))
        {
            MelonLogger.Warning($"HostPanelKey '{_keyEntry.Value}' isn't a key name; using F6");
            _key = Key.F6;
        }
    }

    // --- inject ---

    public static void OnSceneLoaded(string scene)
    {
        // Index 0 of _injecting guards the main menu and 1 the pause menu, so a scene load while
        // an injection is still retrying doesn't start a second coroutine for the same menu.
        if (scene == "Menu" && !_injecting[0])
        {
            _menu = null; _injecting[0] = true;
            MelonCoroutines.Start(InjectWhenReady(false));
        }
        else if (IsGameScene(scene) && !_injecting[1])
        {
            // The pause Ui of an earlier game scene is dropped before the new one is built.
            _pause = null;
            Whitelist.WarnIfEmpty();
            _injecting[1] = true;
            MelonCoroutines.Start(InjectWhenReady(true));
        }
    }
    /// <summary>
    /// Set when an injection coroutine starts and cleared in InjectWhenReady's finally block.
    /// </summary>
    private static readonly bool[] _injecting = new bool[2];

    // Main is your farm, Tutorial is the intro scene before it: same pause menu.
    private static bool IsGameScene(string scene) => scene == "Main" || scene == "Tutorial";

    /// <summary>
    /// Wraps InjectLoop so the guard flag is cleared however the loop ends: success, giving up
    /// after its tries, or an error.
    /// </summary>
    private static IEnumerator InjectWhenReady(bool inGame)
    {
        try
        {
            // Forwards each wait from the inner loop to the coroutine runner.
            foreach (var _ in InjectLoop(inGame)) yield return _;
        }
        finally { _injecting[inGame ? 1 : 0] = false; }
    }

    private static IEnumerable<object> InjectLoop(bool inGame)
    {
        // Up to 120 tries half a second apart, about one minute of real time, before giving up
        // silently.
        for (int i = 0; i < 120; i++)
        {
            // Real-time waiting keeps counting while the game is paused with a zero time scale.
            yield return new WaitForSecondsRealtime(0.5f);
            Ui ui;
            // A thrown exception ends the attempts, since a broken layout would fail the same way
            // on every try; a null result only means the menu isn't loaded yet.
            try { ui = inGame ? InjectPause() : InjectMainMenu(); }
            catch (Exception e) { MelonLogger.Error($"Couldn't add Host settings to the {(inGame ? "pause" : "main")} menu: {e}"); yield break; }
            if (ui == null) continue;
            if (inGame) _pause = ui; else _menu = ui;
            Log.Info("Host settings added to the " + (inGame ? "pause" : "main") + " menu");
            yield break;
        }
    }

    /// <summary>
    /// Searches inactive screens too; the Home screen must already have its Bank/Panel button
    /// column and the Settings screen its SettingsScreen script, otherwise null is returned and
    /// InjectLoop tries again.
    /// </summary>
    private static Ui? InjectMainMenu()
    {
        MenuScreen? home = null;
        GameObject? settings = null;
        foreach (var m in Object.FindObjectsOfType<MenuScreen>(true))
        {
            if (m.name == "Home" && m.transform.Find("Bank/Panel") != null) home = m;
            if (m.name == "Settings" && m.GetComponent<SettingsScreen>() != null) settings = m.gameObject;
        }
        if (home == null || settings == null) return null;
        return Build(home, settings, home.transform.Find("Bank/Panel"), false);
    }

    /// <summary>
    /// Needs the pause menu singleton plus its Menu screen, in-game settings screen and button
    /// panel; any of them missing returns null for another try.
    /// </summary>
    private static Ui? InjectPause()
    {
        var pause = Singleton<PauseMenu>.Instance;
        if (pause == null || pause.Container == null) return null;
        var menu = pause.Container.Find("Menu")?.GetComponent<MenuScreen>();
        var settings = pause.Container.Find("SettingsScreen_Ingame")?.gameObject;
        var panel = pause.Container.Find("Menu/Bank/Panel");
        if (menu == null || settings == null || panel == null) return null;
        return Build(menu, settings, panel, true);
    }

    /// <summary>Clones the settings screen twice (Host settings and the friend picker), builds
    /// the pages and tabs, and adds the menu button.</summary>
    private static Ui Build(MenuScreen home, GameObject settings, Transform panel, bool inGame)
    {
        // Clears copies left in this hierarchy by an earlier build, and shrinks the panel back,
        // before anything new is added.
        RemoveOld(settings.transform.parent, panel);     // leftovers from an earlier visit

        var ui = new Ui { InGame = inGame };
        // Order matters: this clone keeps the templates and fills ui.Tabs, which every later step
        // here uses; the picker is cloned with Screen as its previous screen.
        ui.Screen = CloneScreen(settings, home, "Host settings", ui, true);
        ui.Picker = CloneScreen(settings, ui.Screen, "Add from friends", ui, false);
        ui.PickerTitle = ui.Picker.transform.Find("Title").GetComponent<TextMeshProUGUI>();
        // Pages must exist before SetupTabs, which activates and switches them.
        BuildMain(ui);
        SetupTabs(ui);
        Header(ui, ui.Screen, () => ui.Screen.Close(), true);
        Header(ui, ui.Picker, () => ui.Picker.Close(), false);
        // Screens built inside an inactive parent are skipped here and awakened later by Open.
        ActivateOnce(ui, false);                 // Awake both screens once
        ActivateOnce(ui, true);
        // The menu button comes last, once everything it opens is in place.
        AddMenuButton(ui, panel);
        return ui;
    }

    /// <summary>Activates a screen long enough to Awake, then deactivates it again unless it is
    /// open. Skipped while its parent is inactive; a later call tries again.</summary>
    private static void ActivateOnce(Ui ui, bool picker)
    {
        // Each screen is awakened once; the flags in Ui record it.
        if (picker ? ui.PickerAwake : ui.ScreenAwake) return;
        var screen = picker ? ui.Picker : ui.Screen;
        var parent = screen.transform.parent;
        // An object under an inactive parent never becomes active in the hierarchy, so Awake
        // couldn't run; the flag stays false and Open retries.
        if (parent != null && !parent.gameObject.activeInHierarchy) return;   // its parent turns it on
        screen.gameObject.SetActive(true);                   // Awake builds its references
        // A screen the game already opened stays visible.
        if (!screen.IsOpen) screen.gameObject.SetActive(false);
        if (picker) ui.PickerAwake = true; else ui.ScreenAwake = true;
    }

    private static MenuScreen CloneScreen(GameObject settings, MenuScreen previous, string title, Ui ui, bool keepTemplates)
    {
        // The source is cloned while inactive, so the copy starts inactive and none of its scripts
        // wake during the copy; the source's own active state is restored at once.
        bool wasActive = settings.activeSelf;
        settings.SetActive(false);
        var go = Object.Instantiate(settings, settings.transform.parent);
        settings.SetActive(wasActive);
        go.name = "BiggerLobbies " + title;

        var srcSettings = go.GetComponent<SettingsScreen>();
        // The game's exit-input priority is carried over to the MenuScreen added further down.
        int prio = srcSettings != null ? srcSettings.ExitInputPriority : 0;
        var srcToggles = new List<Toggle>();
        // Only the main clone harvests the category toggles that become the tab bar.
        if (keepTemplates && srcSettings != null && srcSettings.Categories != null)
            for (int i = 0; i < srcSettings.Categories.Length; i++)
                if (srcSettings.Categories[i]?.Toggle is { } t) srcToggles.Add(t);
        // The tab bar is used only when there are at least four category toggles; their shared
        // parent is the row that must survive the cleanup below.
        Transform? srcToggleRow = srcToggles.Count >= 4 ? srcToggles[0].transform.parent : null;
        // The settings logic is removed at once so it never drives the clone.
        if (srcSettings != null) Object.DestroyImmediate(srcSettings);

        var copiedTransform = go.GetComponent<RectTransform>();
        // A fixed 760 x 580 size for both screens.
        copiedTransform.sizeDelta = new Vector2(760f, 580f);
        // Keeps Background, Title, Content and the child holding the toggle row. Children are
        // visited from last to first because DestroyImmediate shifts the indices of the ones after
        // it.
        for (int i = go.transform.childCount - 1; i >= 0; i--)
        {
            var child = go.transform.GetChild(i);
            if (child.name == "Background" || child.name == "Title") continue;
            if (child.name == "Content") continue;
            if (srcToggleRow != null && srcToggleRow.IsChildOf(child)) continue;   // holds the category toggles
            Object.DestroyImmediate(child.gameObject);
        }
        var copiedTitle = go.transform.Find("Title").GetComponent<TextMeshProUGUI>();
        copiedTitle.text = title;

        var content = go.transform.Find("Content");
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            var child = content.GetChild(i);
            if (child.name != "Controls") Object.DestroyImmediate(child.gameObject);
        }
        if (keepTemplates)     // clear of the bottom strip
        {
            var contentRt = content.GetComponent<RectTransform>();
            // Raises the bottom of Content by FooterH (30 px) so the scroll view ends above the
            // strip that holds the status and credit.
            contentRt.offsetMin = new Vector2(contentRt.offsetMin.x, contentRt.offsetMin.y + FooterH);
        }

        var controls = content.Find("Controls");
        controls.gameObject.SetActive(true);
        // A fixed path into the game's settings hierarchy; if it changed, the exception reaches
        // InjectLoop, which logs it and stops.
        var layout = controls.Find("ControlsPanel/Scroll View/Viewport/Vertical Layout").GetComponent<RectTransform>();
        var vlg = layout.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            vlg.spacing = 4f;
            // The 20 px side padding is the 40 that RowW subtracts below.
            vlg.padding = new RectOffset(20, 20, 16, 40);
            vlg.childAlignment = TextAnchor.UpperLeft;
        }
        if (srcToggleRow != null)
        {
            // Toggles beyond the five tabs are destroyed; with seven categories, the last two go.
            for (int i = srcToggles.Count - 1; i >= TabCount; i--) Object.DestroyImmediate(srcToggles[i].gameObject);
            for (int i = 0; i < Math.Min(TabCount, srcToggles.Count); i++) ui.Tabs.Add(srcToggles[i]);
            // The bar needs at least four toggles to be used, so with exactly four the last one is
            // copied once to make five.
            while (ui.Tabs.Count < TabCount)                         // fewer categories than tabs: copy the last one
            {
                var last = ui.Tabs[ui.Tabs.Count - 1];
                var dup = Object.Instantiate(last.gameObject, last.transform.parent);
                dup.transform.SetAsLastSibling();
                ui.Tabs.Add(dup.GetComponent<Toggle>());
            }
        }

        if (keepTemplates)
        {
            // The holder stays inactive so templates never show; Keep activates each copy inside
            // it, so clones made from them later start active.
            var holder = new GameObject("Templates");
            holder.SetActive(false);
            holder.transform.SetParent(go.transform, false);
            ui.LabelT = Keep(layout.Find("SettingsLabel"), holder);
            ui.TextT = Keep(layout.Find("SettingsSlider/Label"), holder);
            ui.ButtonT = Keep(layout.Find("BindingLabel/RestoreDefault"), holder);
            ui.SliderT = Keep(layout.Find("SettingsSlider"), holder);
        }
        // The layout is emptied only after the templates were copied out of it.
        for (int i = layout.childCount - 1; i >= 0; i--) Object.DestroyImmediate(layout.GetChild(i).gameObject);

        // Runs after the holder was attached, so the templates lose the game's scripts and
        // listeners too.
        Strip(go);

        // The new MenuScreen takes over opening, closing and going back, using the CanvasGroup and
        // MonoState left on the clone.
        var screen = go.AddComponent<MenuScreen>();
        screen.Group = go.GetComponent<CanvasGroup>();
        screen.State = go.GetComponent<MonoState>();
        screen.PreviousScreen = previous;
        screen.ExitInputPriority = prio;
        if (keepTemplates) ui.Layout = layout; else ui.PickerLayout = layout;

        // All content is `width - 40` wide (20 padding each side); 680 when it can't be measured.
        float w = layout.parent.GetComponent<RectTransform>().rect.width - 40f;
        ui.RowW = (float.IsNaN(w) || w < 400) ? 680 : w;
        return screen;
    }

    /// <summary>One instance of the game's settings row (SettingsLabel / SettingsSlider /
    /// BindingLabel), kept in an inactive holder on the cloned screen.</summary>
    private static GameObject Keep(Transform? t, GameObject holder)
    {
        // Caught by InjectLoop, which logs the message and stops trying.
        if (t == null) throw new Exception("settings screen layout changed; a template is missing");
        var g = Object.Instantiate(t.gameObject, holder.transform);
        g.SetActive(true);
        return g;
    }

    /// <summary>
    /// Game scripts kept by Strip, matched by type name only.
    /// </summary>
    private static readonly HashSet<string> KeepScripts = new() { "MenuScreen", "MonoState", "ButtonSound", "AudioSourceController", "CanvasGroupFader" };

    private static void Strip(GameObject go)
    {
        // Includes inactive children and walks backwards, destroying as it goes.
        var mbs = go.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = mbs.Length - 1; i >= 0; i--)
        {
            var mb = mbs[i];
            if (mb == null) continue;
            var (ns, typeName) = Shim.TypeOf(mb);
            // Only the game's own scripts are removed, in either its plain or Il2Cpp namespace;
            // Unity UI, TextMeshPro and the names listed in KeepScripts stay.
            if ((ns.StartsWith("ScheduleOne") || ns.StartsWith("Il2CppScheduleOne"))
                && !KeepScripts.Contains(typeName)) Object.DestroyImmediate(mb);
        }
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            if (t.name == "Selected Frame" || t.name == "SelectedFrame") t.gameObject.SetActive(false);
        // Fresh events drop every listener copied from the game's settings, so no cloned button or
        // slider still changes a game setting.
        foreach (var b in go.GetComponentsInChildren<Button>(true)) b.onClick = new Button.ButtonClickedEvent();
        foreach (var s in go.GetComponentsInChildren<Slider>(true)) s.onValueChanged = new Slider.SliderEvent();
    }

    private static void RemoveOld(Transform? screens, Transform panel)
    {
        // The step is measured from the game's Settings button to undo the growth ShowMenuButton
        // applied earlier; only leftover buttons that were active count, since a hidden one had
        // already given its space back.
        int onPanel = 0;
        float step = 0;
        var settingsButton = panel.Find("Settings");
        if (settingsButton != null)
        {
            var vlg = panel.GetComponent<VerticalLayoutGroup>();
            step = settingsButton.GetComponent<RectTransform>().rect.height + (vlg != null ? vlg.spacing : 2f);
        }
        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            var child = panel.GetChild(i);
            if (child.name != "HostSettings") continue;
            if (child.gameObject.activeSelf) onPanel++;
            Object.DestroyImmediate(child.gameObject);
        }
        for (int i = screens.childCount - 1; i >= 0; i--)
        {
            var child = screens.GetChild(i);
            if (child.name.StartsWith("BiggerLobbies ")) Object.DestroyImmediate(child.gameObject);
        }
        if (onPanel > 0 && step > 0)
        {
            var rt = panel.GetComponent<RectTransform>();
            float shrink = step * onPanel;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y - shrink);                // back to the size without our button
            // For example, with pivot y 0.5 and one button step of 42 px, the height drops by 42
            // and y rises by 21, so the top edge stays put.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y + (1f - rt.pivot.y) * shrink);   // and this position, top fixed
            Log.Info($"Removed {onPanel} leftover Host settings button(s) from an earlier visit to this menu");
        }
    }

    /// <summary>A copy of the game's Settings button, placed right after it, that opens Host
    /// settings. The panel grows by one button step to make room for it.</summary>
    private static void AddMenuButton(Ui ui, Transform panel)
    {
        // Without the game's Settings button there is nothing to copy, and the screen is reachable
        // only through the key.
        var settingsButton = panel.Find("Settings");
        if (settingsButton == null) { MelonLogger.Warning("No Settings button to copy; Host settings is only on the " + _key + " key"); return; }

        // Copies the game's button to keep its look, then places it right after the original.
        var go = Object.Instantiate(settingsButton.gameObject, panel);
        go.name = "HostSettings";
        go.transform.SetSiblingIndex(settingsButton.GetSiblingIndex() + 1);
        foreach (var t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (t.text == "Settings") t.text = "Host settings";

        var btn = go.GetComponent<Button>();
        // A fresh click event, so the copy opens Host settings and no longer the game's Settings
        // screen.
        btn.onClick = new Button.ButtonClickedEvent();
        btn.onClick.AddListener((UnityAction)new Action(() => Open(ui)));

        // Click and submit entries copied from the original would also fire the game's action, so
        // they are removed; entries of other types stay.
        var trig = go.GetComponent<EventTrigger>();
        if (trig != null)
            for (int i = trig.triggers.Count - 1; i >= 0; i--)
            {
                var t = trig.triggers[i].eventID;
                if (t == EventTriggerType.PointerClick || t == EventTriggerType.Submit) trig.triggers.RemoveAt(i);
            }

        ui.Panel = panel.GetComponent<RectTransform>();
        var buttonRt = settingsButton.GetComponent<RectTransform>();
        var vlg = panel.GetComponent<VerticalLayoutGroup>();
        // For example, a 40 px button with 2 px spacing gives a step of 42; without a layout group
        // the spacing counts as 2.
        ui.ButtonStep = buttonRt.rect.height + (vlg != null ? vlg.spacing : 2f);
        ui.PanelH0 = ui.Panel.sizeDelta.y;
        ui.PanelY0 = ui.Panel.anchoredPosition.y;
        ui.MenuButton = go;
        // Marked hidden so the next call's no-change guard lets it grow the panel.
        ui.ButtonShown = false;
        ShowMenuButton(ui, true);    // show the button and size the panel for it
    }

    /// <summary>Shows or hides our button, growing or shrinking the panel by one button step and
    /// moving it so its top edge stays where it was.</summary>
    private static void ShowMenuButton(Ui ui, bool show)
    {
        if (ui.MenuButton == null || ui.Panel == null || ui.ButtonShown == show) return;
        ui.ButtonShown = show;
        ui.MenuButton.SetActive(show);
        // Sizes come from the recorded baselines rather than from the current size, so repeated
        // show and hide calls can't drift. With pivot y 0.5 and a 42 px step, showing gives height
        // H0 + 42 and y Y0 - 21, keeping the top edge in place.
        float step = show ? ui.ButtonStep : 0f;
        ui.Panel.sizeDelta = new Vector2(ui.Panel.sizeDelta.x, ui.PanelH0 + step);
        ui.Panel.anchoredPosition = new Vector2(ui.Panel.anchoredPosition.x, ui.PanelY0 - (1f - ui.Panel.pivot.y) * step);
    }

    /// <summary>
    /// Rows anchor top-left at RowW width; layout groups here don't control child size, so this
    /// size is what they stack.
    /// </summary>
    private static RectTransform Row(Ui ui, Transform parent, float h)
    {
        var go = new GameObject("Row");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.sizeDelta = new Vector2(ui.RowW, h);
        return rt;
    }

    /// <summary>An auto-sizing container that stacks its rows, 4 px apart. <paramref name="card"/>
    /// packs the rows tightly over a faint background, 4 px padding above and below.</summary>
    private static RectTransform Box(Ui ui, Transform parent, bool card = false)
    {
        // A card's background carries LayoutElement.ignoreLayout, so the group doesn't stack it as
        // a row; Clear and Stripe skip it by its name "Bg".
        var go = new GameObject(card ? "Card" : "Box");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.sizeDelta = new Vector2(ui.RowW, 0);
        if (card)                                             // background over the whole card
        {
            var bgGo = new GameObject("Bg");
            var bg = bgGo.AddComponent<RectTransform>();
            bg.SetParent(rt, false);
            bg.anchorMin = Vector2.zero; bg.anchorMax = Vector2.one;
            bg.offsetMin = Vector2.zero; bg.offsetMax = Vector2.zero;
            bgGo.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = bgGo.AddComponent<Image>();
            var src = ui.ButtonT.GetComponent<Image>();
            if (src != null) { img.sprite = src.sprite; img.type = src.type; img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier; }
            img.color = new Color(1f, 1f, 1f, 0.035f);
            img.raycastTarget = false;
        }
        var vlg = go.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = card ? 0 : 4;
        vlg.childControlWidth = vlg.childControlHeight = false;
        if (card) vlg.padding = new RectOffset(0, 0, 4, 4);
        vlg.childForceExpandWidth = vlg.childForceExpandHeight = false;
        var fit = go.AddComponent<ContentSizeFitter>();
        // The box's height follows its rows' preferred heights, so adding or removing rows resizes
        // it after a layout rebuild.
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        return rt;
    }

    /// <summary>
    /// Anchors at the left-middle of the row, so x is measured from the row's left edge and the
    /// item is centred vertically.
    /// </summary>
    private static void Place(RectTransform rt, float x, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0, 0.5f);
        rt.pivot = new Vector2(0, 0.5f);
        rt.anchoredPosition = new Vector2(x, 0);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>
    /// Text is FooterH (30 px) high, centred in its row; plain turns rich text off for strings such
    /// as player names, so angle brackets in them show as typed.
    /// </summary>
    private static TextMeshProUGUI Text(Ui ui, Transform row, string s, float x, float w, Color? color = null, float size = 14f, bool plain = false)
    {
        var go = Object.Instantiate(ui.TextT, row);
        go.name = "Text";
        var t = go.GetComponent<TextMeshProUGUI>();
        Place(go.GetComponent<RectTransform>(), x, w, FooterH);
        t.richText = !plain;               // tags below are authored: <color=#8C8C8C>2</color> for a grey count
        t.text = s;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.MidlineLeft;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        if (color.HasValue) t.color = color.Value;
        return t;
    }

    /// <summary>
    /// Buttons are AvatarS (28 px) high; the listener wraps onClick so a failing action is logged
    /// under its label instead of escaping the click handler. RightBtn places x at RowW - fromRight
    /// - w, so with 680 px rows a 140 px button flush right starts at 540.
    /// </summary>
    private static Button Btn(Ui ui, Transform row, string label, float x, float w, Action onClick)
    {
        var go = Object.Instantiate(ui.ButtonT, row);
        go.name = "Button " + label;
        Place(go.GetComponent<RectTransform>(), x, w, AvatarS);
        var text = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null) { text.text = label; text.enableWordWrapping = false; text.fontSize = 14f; }
        var b = go.GetComponent<Button>();
        b.onClick = new Button.ButtonClickedEvent();
        b.onClick.AddListener((UnityAction)new Action(() =>
        {
            try { onClick(); } catch (Exception e) { MelonLogger.Error($"Host settings button '{label}' failed: {e}"); }
        }));
        return b;
    }

    /// <summary>A button placed <paramref name="fromRight"/> px in from the row's right edge.</summary>
    private static Button RightBtn(Ui ui, Transform row, string label, float fromRight, float w, Action onClick)
        => Btn(ui, row, label, ui.RowW - fromRight - w, w, onClick);

    /// <summary>
    /// Searches inactive children too, matching how Btn finds the label.
    /// </summary>
    private static void SetLabel(Button b, string s)
    {
        var t = b.GetComponentInChildren<TextMeshProUGUI>(true);
        if (t != null) t.text = s;
    }

    /// <summary>
    /// The selected colour is set to match, so a button keeps the colour of its state after it has
    /// been clicked and stays selected.
    /// </summary>
    private static void Highlight(Button b, bool on)
    {
        var c = b.colors;
        c.normalColor = on ? Accent : Grey;
        c.selectedColor = c.normalColor;
        b.colors = c;
    }

    // Solid orange for a chosen setting that carries a risk.
    private static readonly Color Warn = new(0.85f, 0.58f, 0.18f, 1f);

    /// <summary>
    /// Same as Highlight but orange when chosen, for options that carry a risk.
    /// </summary>
    private static void HighlightRisky(Button b, bool on)
    {
        var c = b.colors;
        c.normalColor = on ? Warn : Grey;
        c.selectedColor = c.normalColor;
        b.colors = c;
    }

    /// <summary>Marks a button as done: a new label, the accent colour while disabled, and no
    /// more clicks.</summary>
    private static void Done(Button b, string label)
    {
        // The disabled colour becomes Accent so the finished button still reads as chosen rather
        // than greyed out.
        SetLabel(b, label);
        var c = b.colors; c.disabledColor = Accent; b.colors = c;
        b.interactable = false;
    }

    /// <summary>
    /// An empty row whose only job is height in the stack.
    /// </summary>
    private static void Spacer(Ui ui, Transform parent, float h) { Row(ui, parent, h).name = "Spacer"; }

    /// <summary>A muted row of explanatory text starting at <paramref name="x"/> (the control
    /// column by default), wrapping onto more lines when it needs them.</summary>
    private static TextMeshProUGUI Hint(Ui ui, Transform parent, string s, float x = ControlX)
    {
        // Registers the hint in ui.Hints so FitHints rewraps it when its text is changed later.
        var row = Row(ui, parent, HintRowH);
        row.name = "Hint";
        var t = Text(ui, row, s, x, ui.RowW - x, Muted, 12f);
        WrapFit(t, row, HintRowH, HintPad);                        // grows into a second line when it wraps
        ui.Hints.Add((t, row, s));                                 // can change later, wraps again
        return t;
    }

    /// <summary>Wraps a label onto more lines when there isn't room for one: enables word wrap,
    /// measures the text at the label's own width, and sizes <paramref name="row"/> to fit.
    /// False when the height didn't change, so callers can skip a relayout.</summary>
    private static bool WrapFit(TextMeshProUGUI t, RectTransform row, float minRowH, float pad)
    {
        // Wrapping is switched on, then the preferred height is measured at the label's own width.
        t.enableWordWrapping = true;
        t.overflowMode = TextOverflowModes.Overflow;
        var rt = t.rectTransform;
        float width = rt.sizeDelta.x;
        // Example: a one-line hint of about 15 px makes a row of max(20, 15 + 4) = 20, unchanged;
        // a two-line one of 31.2 px makes max(20, 32 + 4) = 36.
        float h = string.IsNullOrEmpty(t.text) ? 0f : t.GetPreferredValues(t.text, width, 0).y;
        rt.sizeDelta = new Vector2(width, Mathf.Max(h, 18));               // at least 18 px high
        float rowH = Mathf.Max(minRowH, Mathf.Ceil(h) + pad);
        // The near-equality test keeps float noise from reporting a change that would trigger a
        // relayout.
        if (Mathf.Approximately(row.sizeDelta.y, rowH)) return false;
        row.sizeDelta = new Vector2(row.sizeDelta.x, rowH);
        return true;
    }

    /// <summary>Wraps a departed player's save comparison line: the row grows by the extra
    /// height, vertically centred items move up by half of it, and the line is resized to
    /// its full height.</summary>
    private static void WrapCompareLine(RectTransform row, TextMeshProUGUI line)
    {
        // Failures only log a warning; the line then stays on one line.
        try
        {
            var lineRt = line.rectTransform;
            float width = lineRt.sizeDelta.x;
            // One line's height is measured before wrapping is switched on, as the base the extra
            // height is counted from.
            float single = line.GetPreferredValues("A", width, 0).y;   // one line's height
            line.enableWordWrapping = true;
            line.overflowMode = TextOverflowModes.Overflow;
            float full = line.GetPreferredValues(line.text, width, 0).y;
            // Example: single 14 and full 42 give extra 28, so a 70 px row becomes 98; with
            // nothing extra the row is left alone.
            float extra = Mathf.Ceil(Mathf.Max(0, full - single));
            if (extra <= 0) return;

            var y0 = row.sizeDelta.y;
            row.sizeDelta = new Vector2(row.sizeDelta.x, y0 + extra);
            for (int i = 0; i < row.childCount; i++)
            {
                var ch = row.GetChild(i).GetComponent<RectTransform>();
                if (ch == null || ch == lineRt) continue;
                // Only items anchored at the vertical centre move.
                if (Mathf.Approximately(ch.anchorMin.y, 0.5f) && Mathf.Approximately(ch.anchorMax.y, 0.5f))
                    ch.anchoredPosition += new Vector2(0, extra / 2f);
            }
            // The row grows from its top, pulling centred items down by half the growth, which the
            // loop above undid for the others. This keeps the line's top fixed and lets it grow
            // downward: at y -24 with single 14 and extra 28, oldTop is -3, and a full height of
            // 42 places the centre back at -24.
            float oldTop = lineRt.anchoredPosition.y + single / 2f + extra / 2f;
            lineRt.sizeDelta = new Vector2(width, full);
            lineRt.anchoredPosition = new Vector2(lineRt.anchoredPosition.x, oldTop - full / 2f);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Couldn't wrap the save comparison line: " + e.Message);
        }
    }

    /// <summary>Rewraps the hints whose text changed since they were last fitted, then lays the
    /// current page out again if any row changed height.</summary>
    private static void FitHints(Ui ui)
    {
        // Only hints whose text differs from what they were fitted to are measured again.
        bool any = false;
        for (int i = 0; i < ui.Hints.Count; i++)
        {
            var (t, row, full) = ui.Hints[i];
            if (t == null || t.WasCollected || t.text == full) continue;
            any |= WrapFit(t, row, HintRowH, HintPad);
            // Stores the fitted text so the hint is skipped until it changes again.
            ui.Hints[i] = (t, row, t.text);
        }
        // Only the page on show is laid out again.
        if (any) RelayoutPage(ui, ui.Tab);
    }

    // --- build ---

    private static void SetupTabs(Ui ui)
    {
        // Without the game's tab bar, every page is shown stacked as one long page; ShowTab keeps
        // them all active in the same case.
        if (ui.Tabs.Count < TabCount)     // the game's bar is missing: show all pages at once
        {
            foreach (var p in ui.Pages) p.SetActive(true);
            MelonLogger.Warning("Host settings: the game's tab bar wasn't found; showing one long page");
            return;
        }
        for (int i = 0; i < TabCount; i++)
        {
            // A copy per pass, because a for loop shares its variable with every lambda that
            // captures it.
            int idx = i;
            var tab = ui.Tabs[i];
            tab.gameObject.name = "Tab " + TabNames[i];
            tab.gameObject.SetActive(true);
            tab.interactable = true;
            var label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = TabNames[i];
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
            }
            ui.TabLabels.Add(label);
            // The copied toggle's listeners are replaced; only the switch-on event acts, so the
            // off event from the previous tab doesn't change the page.
            tab.onValueChanged = new Toggle.ToggleEvent();
            tab.onValueChanged.AddListener((UnityAction<bool>)new Action<bool>((bool on) => { if (on) ShowTab(ui, idx); }));
            if (Log.Verbose)
            {
                var rt = tab.GetComponent<RectTransform>();
                Log.Info($"[diag] tab {i} '{TabNames[i]}': active={tab.gameObject.activeInHierarchy} interactable={tab.interactable} group={tab.group != null} pos={rt.anchoredPosition} size={rt.rect.size} parent={tab.transform.parent?.name}");
            }
        }
        // Starts on the first page; Open then switches to the page it opens on.
        ShowTab(ui, 0);
    }

    /// <summary>Shows page i, sets the tab bar to match, lays the page out now and again on the
    /// next frame, and scrolls back to the top.</summary>
    private static void ShowTab(Ui ui, int i)
    {
        ui.Tab = i;
        // With a short tab bar every page stays active.
        for (int p = 0; p < ui.Pages.Count; p++) ui.Pages[p].SetActive(ui.Tabs.Count < TabCount || p == i);
        // Sets the toggles without events, so doing this doesn't call ShowTab again through their
        // listeners.
        for (int t = 0; t < ui.Tabs.Count; t++) ui.Tabs[t].SetIsOnWithoutNotify(t == i);
        RelayoutPage(ui, i);                                    // lay the page out now
        MelonCoroutines.Start(RelayoutNextFrame(ui, i));        // and once more on the next frame
        // Switching pages must show the top again, not where the last one was scrolled to.
        var scroll = ui.Layout.GetComponentInParent<ScrollRect>();
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>Rebuilds page i's layouts now, innermost groups first, then the page and the
    /// scroll content, instead of waiting for Unity's own layout pass.</summary>
    private static void RelayoutPage(Ui ui, int i)
    {
        // Errors in the rebuild are ignored.
        try
        {
            if (i < 0 || i >= ui.Pages.Count) return;
            var page = ui.Pages[i].GetComponent<RectTransform>();
            var groups = page.GetComponentsInChildren<LayoutGroup>(true);
            // GetComponentsInChildren lists parents before their children, so walking backwards
            // rebuilds the deepest groups first and each parent then sees its children's final
            // sizes.
            for (int g = groups.Length - 1; g >= 0; g--)
            {
                var rt = groups[g].GetComponent<RectTransform>();
                if (rt != null && rt != page) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(page);
            LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
        }
        catch { }
    }
    /// <summary>
    /// Runs one frame later as a second pass; it does nothing if another tab was shown in between.
    /// </summary>
    private static IEnumerator RelayoutNextFrame(Ui ui, int i)
    {
        yield return null;
        if (ui.Tab == i) RelayoutPage(ui, i);   // nothing if another tab was shown since
    }

    /// <summary>
    /// Without the game's tab bar there are no tab labels to update; otherwise the first tab reads,
    /// for example, "Players 3".
    /// </summary>
    private static void RefreshTabLabels(Ui ui)
    {
        if (ui.TabLabels.Count < 4) return;      // no bar to count on
        int n = ui.PlayerCount;
        if (ui.TabLabels[0] != null) ui.TabLabels[0].text = n > 0 ? $"Players {n}" : "Players";
    }

    /// <summary>A small avatar at x, for crew members and taken-items rows.</summary>
    private static void MiniAvatar(Transform row, ulong steamId, float x)
    {
        // 24 px square; crew rows put them 20 px apart, so neighbours overlap by 4 px.
        var go = new GameObject("Mini");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(row, false);
        Place(rt, x, 24f, 24f);
        var img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        Avatars.Show(img, steamId);
    }

    /// <summary>
    /// The 28 px avatar sits at LabelX, and names start at NameX, leaving a 12 px gap.
    /// </summary>
    private static void Avatar(Transform row, ulong steamId, Color? dot)
    {
        var go = new GameObject("Avatar");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(row, false);
        Place(rt, LabelX, AvatarS, AvatarS);
        var img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        Avatars.Show(img, steamId);
        FindSprites();
        // No dot is drawn when none is wanted or the circle sprite is still missing.
        if (dot == null || Gone(_circle)) return;                       // one sweep caches both

        // A dot with a dark ring in the avatar's corner, so the state reads at a glance.
        foreach (var (px, color) in new[] { (16f, new Color(0.10f, 0.10f, 0.10f, 1f)), (11f, dot.Value) })
        {
            var d = new GameObject("Dot");
            var dr = d.AddComponent<RectTransform>();
            dr.SetParent(rt, false);
            dr.anchorMin = dr.anchorMax = new Vector2(1, 0);             // bottom-right corner
            dr.pivot = new Vector2(0.5f, 0.5f);
            dr.anchoredPosition = new Vector2(-3, 3);
            dr.sizeDelta = new Vector2(px, px);
            var di = d.AddComponent<Image>();
            di.sprite = _circle;
            di.color = color;
            di.raycastTarget = false;
        }
    }

    /// <summary>Banned, playing right now, Steam online, or neither (no dot).</summary>
    private static Color? DotFor(ulong id)
    {
        // A ban outranks presence; friends in any state other than playing or online get no dot.
        if (BanList.IsBanned(id)) return Blocked;
        return Friends.StateOf(id) switch { Friends.Presence.Playing => Playing, Friends.Presence.Online => OnlineDot, _ => null };
    }

    /// <summary>A dark gradient over the bottom of the scroll view.</summary>
    private static void BottomFade(Transform layout)
    {
        // Drawn only when the gradient sprite was found.
        if (Gone(_fade)) return;
        // layout's parent is the viewport and its grandparent the scroll view, so the fade is
        // fixed over the view and doesn't scroll with the content.
        var view = layout.parent?.parent;
        if (view == null) return;
        var go = new GameObject("Fade");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(view, false);
        rt.anchorMin = new Vector2(0, 0);
        rt.anchorMax = new Vector2(1, 0);
        rt.pivot = new Vector2(0.5f, 0);
        rt.anchoredPosition = new Vector2(-6, 0);
        // The width and offset together cover from the left edge to 12 px short of the right edge,
        // 40 px high.
        rt.sizeDelta = new Vector2(-12, 40);
        var img = go.AddComponent<Image>();
        img.sprite = _fade;
        img.color = new Color(0.08f, 0.08f, 0.08f, 0.9f);
        img.raycastTarget = false;
    }

    /// <summary>Closes the picker and the screen; in game, resumes from the pause menu too.</summary>
    private static void CloseAll(Ui ui)
    {
        // Each step is tried on its own, so a failure closing the picker doesn't keep the screen
        // open or the game paused.
        try { if (ui.Picker.IsOpen) ui.Picker.Close(); } catch { }
        try { if (ui.Screen.IsOpen) ui.Screen.Close(); } catch { }
        if (ui.InGame)
        {
            try
            {
                var pm = Singleton<PauseMenu>.Instance;
                // Resumes only if the game is paused.
                if (pm != null && pm.IsPaused) pm.Resume();
            }
            catch { }
        }
    }

    /// <summary>
    /// Every mode other than Private and Open gets the friends text.
    /// </summary>
    private static string PrivacyHint(LobbyPrivacy.Mode m) => m switch
    {
        LobbyPrivacy.Mode.Private => "Only people you invite can join",
        LobbyPrivacy.Mode.Open => "Listed in Steam's lobby search for anyone to find",
        _ => "Steam friends can use Join Game, and anyone you invite can join",
    };

    /// <summary>Builds the five pages: Players, Access (whitelist, crews, bans), Lobby (privacy,
    /// size, Discord), Saving and Experimental.</summary>
    private static void BuildMain(Ui ui)
    {
        // Sprites are searched first, because BottomFade and the avatar dots need them.
        FindSprites();
        var layout = ui.Layout;
        // One auto-sizing box per tab, in TabNames order, so page indexes match the tabs. Pages
        // are filled out of order below: content always lands in its page by index, and within a
        // page, sections built later appear lower.
        for (int i = 0; i < TabCount; i++)
        {
            var page = Box(ui, layout);
            page.name = "Page " + TabNames[i];
            ui.Pages.Add(page.gameObject);
        }

        // Lobby
        var tabPage = ui.Pages[2].transform;
        Section(ui, tabPage, "Lobby", out _, true);
        Spacer(ui, tabPage, 0);
        var privacy = Row(ui, tabPage, RowH);
        Text(ui, privacy, "Who can join", LabelX, 180);
        float x = ControlX;
        // One 120 px button per privacy mode, 128 px apart; foreach gives each lambda its own
        // mode.
        foreach (LobbyPrivacy.Mode mode in Enum.GetValues(typeof(LobbyPrivacy.Mode)))
        {
            var b = Btn(ui, privacy, LobbyPrivacy.Label(mode), x, 120, () => { SetStatus(ui, LobbyPrivacy.Set(mode)); RefreshStatic(ui); });
            ui.PrivacyButtons.Add((b, mode));
            x += 128;
        }
        ui.PrivacyHint = Hint(ui, tabPage, "");
        // The normal slider's range is Min to NormalMax; larger sizes belong to the Experimental
        // tab.
        ui.Size = SizeSlider(ui, tabPage, "Lobby size", LobbySize.Min, LobbySize.NormalMax, out ui.SizeValue);
        ui.SizeHint = Hint(ui, tabPage, "");

        Section(ui, tabPage, "Discord", out _);
        Hint(ui, tabPage, "Shown under 'Playing Schedule I' on your Discord profile while the game runs", LabelX);
        Spacer(ui, tabPage, 4);
        DiscordRow(ui, tabPage, "Rich presence", () => DiscordPresence.Enabled, v => DiscordPresence.Enabled = v);
        ui.DiscordHint = Hint(ui, tabPage, "");
        DiscordRow(ui, tabPage, "Player count", () => DiscordPresence.ShowPlayers, v => DiscordPresence.ShowPlayers = v);
        DiscordRow(ui, tabPage, "Lobby type", () => DiscordPresence.ShowLobbyType, v => DiscordPresence.ShowLobbyType = v);
        DiscordRow(ui, tabPage, "Save name", () => DiscordPresence.ShowSaveName, v => DiscordPresence.ShowSaveName = v);

        // Access: whitelist and crews
        tabPage = ui.Pages[1].transform;
        ui.WhiteHeading = Section(ui, tabPage, "Whitelist", out var whiteRow, true);
        RightBtn(ui, whiteRow, "Add friends", 0, 140, () => OpenPicker(ui, true));
        Spacer(ui, tabPage, 0);
        var wl = Row(ui, tabPage, RowH);
        Text(ui, wl, "Only listed players", LabelX, 180);
        // The reset of _nextRefresh makes the whitelist list refresh on the next frame.
        ui.WlOff = Btn(ui, wl, "Off", ControlX, 120, () =>
        {
            Whitelist.SetEnabled(false, true);
            SetStatus(ui, "Whitelist off");
            RefreshStatic(ui);
            _nextRefresh = 0;
        });
        ui.WlOn = Btn(ui, wl, "On", ControlX + 128, 120, () =>
        {
            Whitelist.SetEnabled(true, true);
            SetStatus(ui, Whitelist.Players.Count == 0 ? "Whitelist on. Add players, or nobody else can join" : "Whitelist on. Players not on the list were removed");
            RefreshStatic(ui);
            _nextRefresh = 0;
        });
        Hint(ui, tabPage, "Starts empty each game. Bans always win");
        Spacer(ui, tabPage, 4);
        ui.White = Box(ui, tabPage, true);

        ui.CrewsHeading = Section(ui, tabPage, "Saved crews", out _);
        Spacer(ui, tabPage, 0);
        var save = Row(ui, tabPage, RowH);
        Text(ui, save, "Save whitelist as", LabelX, 180);
        // The box spans from ControlX to 152 px short of the right edge, leaving room for the 140
        // px button; with 680 px rows it is 328 wide.
        ui.CrewName = InputBox(ui, save, ControlX, ui.RowW - ControlX - 152, "Crew name", 24);
        RightBtn(ui, save, "Save crew", 0, 140, () =>
        {
            // The name box is emptied after each save attempt, and the crew list refreshes on the
            // next frame.
            SetStatus(ui, Crews.SaveCurrent(ui.CrewName?.text ?? ""));
            if (ui.CrewName != null) ui.CrewName.text = "";
            _nextRefresh = 0;
        });
        Hint(ui, tabPage, "Loading a crew replaces the whitelist with it and turns the whitelist on");
        Spacer(ui, tabPage, 4);
        ui.CrewList = Box(ui, tabPage, true);

        // Players
        tabPage = ui.Pages[0].transform;
        ui.PlayersHeading = Section(ui, tabPage, "In the game", out _, true);
        // The Players page holds three cards in order: players here, players who left with items,
        // and items taken.
        Hint(ui, tabPage, "Kick lets them rejoin. Ban keeps them out for the ban length set on Access. Players with BiggerLobbies are told why", LabelX);
        Spacer(ui, tabPage, 4);
        ui.Players = Box(ui, tabPage, true);
        ui.DepartedHeading = Section(ui, tabPage, "Left the game", out _);
        Hint(ui, tabPage, "Saved players who aren't here and still carry items. Take items moves their items and cash to you", LabelX);
        Spacer(ui, tabPage, 4);
        ui.Departed = Box(ui, tabPage, true);
        ui.TakenHeading = Section(ui, tabPage, "Taken items", out _);
        Hint(ui, tabPage, "What you took in this save. Give back returns what you still carry to their empty slots. Originals are backed up in UserData/BiggerLobbies/Taken", LabelX);
        Spacer(ui, tabPage, 4);
        ui.TakenList = Box(ui, tabPage, true);

        // Access: bans
        tabPage = ui.Pages[1].transform;
        // Built after the crews, so the ban section appears below them on the Access page.
        ui.BlackHeading = Section(ui, tabPage, "Banned", out var banRow);
        RightBtn(ui, banRow, "Ban friends", 0, 140, () => OpenPicker(ui, false));
        Spacer(ui, tabPage, 0);
        var len = Row(ui, tabPage, RowH);
        Text(ui, len, "Ban length", LabelX, 180);
        x = ControlX;
        // One 100 px button per length option, 108 px apart.
        foreach (var (label, length) in BanLength.Options)
        {
            var b = Btn(ui, len, label, x, 100, () =>
            {
                _banLength = length;
                SetStatus(ui, "New bans: " + label.ToLowerInvariant());
                RefreshStatic(ui);
            });
            ui.BanLenButtons.Add((b, length));
            x += 108;
        }
        var reason = Row(ui, tabPage, RowH);
        Text(ui, reason, "Ban reason", LabelX, 180);
        // The reason is limited to 40 characters; PeekReason reads it at ban time.
        ui.BanReason = InputBox(ui, reason, ControlX, ui.RowW - ControlX, "Reason (optional)", 40);
        Hint(ui, tabPage, "Used for the next ban, then the reason clears. Players with BiggerLobbies see it. Bans are saved between games and end on their own");
        Spacer(ui, tabPage, 4);
        ui.Black = Box(ui, tabPage, true);

        // Saving
        tabPage = ui.Pages[3].transform;
        Section(ui, tabPage, "Autosave", out _, true);
        Spacer(ui, tabPage, 0);
        var world = Row(ui, tabPage, RowH);
        Text(ui, world, "World saves", LabelX, 180);
        ui.WorldOff = Btn(ui, world, "Off", ControlX, 120, () =>
        {
            AutoSave.WorldEnabled = false;
            // The on/off buttons save preferences at once; slider drags below only mark them dirty
            // and Update saves when the drag ends.
            MelonPreferences.Save();
            SetStatus(ui, "World autosave off");
            RefreshStatic(ui);
        });
        ui.WorldOn = Btn(ui, world, "On", ControlX + 128, 120, () =>
        {
            AutoSave.WorldEnabled = true;
            MelonPreferences.Save();
            SetStatus(ui, "World autosave on");
            RefreshStatic(ui);
        });
        // Writes the minutes live on each step; the text matches the format RefreshStatic uses.
        ui.WorldEvery = SliderRow(ui, tabPage, "Every", 1, 60, AutoSave.WorldMinutes, out ui.WorldValue, v =>
        {
            AutoSave.WorldMinutes = v;
            ui.WorldValue.text = $"{v} min";
            _prefsDirty = true;
        });
        var playerSaves = Row(ui, tabPage, RowH);
        Text(ui, playerSaves, "Player saves", LabelX, 180);
        ui.PlayersOff = Btn(ui, playerSaves, "Off", ControlX, 120, () =>
        {
            AutoSave.PlayersEnabled = false;
            MelonPreferences.Save();
            SetStatus(ui, "Player saves off");
            RefreshStatic(ui);
        });
        ui.PlayersOn = Btn(ui, playerSaves, "On", ControlX + 128, 120, () =>
        {
            AutoSave.PlayersEnabled = true;
            MelonPreferences.Save();
            SetStatus(ui, "Player saves on");
            RefreshStatic(ui);
        });
        // Player saves take seconds, 10 to 300.
        ui.PlayersEvery = SliderRow(ui, tabPage, "Every", 10, 300, AutoSave.PlayerSeconds, out ui.PlayersValue, v =>
        {
            AutoSave.PlayerSeconds = v;
            ui.PlayersValue.text = $"{v} s";
            _prefsDirty = true;
        });
        var saveAll = Row(ui, tabPage, RowH);
        Text(ui, saveAll, "Save everything", LabelX, 180);
        // Refreshes on the next frame so the last-save hint updates.
        Btn(ui, saveAll, "Save now", ControlX, 248, () => { SetStatus(ui, AutoSave.SaveNow()); _nextRefresh = 0; });
        ui.LastSave = Hint(ui, tabPage, "");

        // Experimental
        tabPage = ui.Pages[4].transform;
        Section(ui, tabPage, "Large lobbies", out _, true);
        Hint(ui, tabPage, "Host more than 250 players, up to 748. Once your lobby is full, the invite button sends new players to an extra lobby that leads into the same game. Untested at this size: your connection and PC set the real limit. Turns off Other branches", LabelX);
        Spacer(ui, tabPage, 0);
        var large = Row(ui, tabPage, RowH);
        Text(ui, large, "Enable large lobbies", LabelX, 180);
        ui.LargeOff = Btn(ui, large, "Off", ControlX, 120, () => { SetStatus(ui, LobbySize.SetLarge(false)); RefreshStatic(ui); });
        ui.LargeOn = Btn(ui, large, "On", ControlX + 128, 120, () => { SetStatus(ui, LobbySize.SetLarge(true)); RefreshStatic(ui); });
        // The large slider runs from NormalMax to LargeMax and is usable only while large lobbies
        // are on.
        ui.LargeSize = SizeSlider(ui, tabPage, "Large lobby size", LobbySize.NormalMax, LobbySize.LargeMax, out ui.LargeValue);
        ui.LargeHint = Hint(ui, tabPage, "");

        Section(ui, tabPage, "Other branches", out var branchRow);
        ui.BranchInvite = RightBtn(ui, branchRow, "Invite (other branch)", 0, 220, () => SetStatus(ui, CrossBranchLobby.OpenInvite()));
        Hint(ui, tabPage, "Let friends on " + CrossBranchLobby.OtherBranchName() + " join your game, without the mod. Invite them with the button, or they use Join Game twice: the first try shows Version Mismatch, the second within 15 s gets in. Back up your save first", LabelX);
        Spacer(ui, tabPage, 0);
        var branch = Row(ui, tabPage, RowH);
        Text(ui, branch, "Accept other branches", LabelX, 180);
        ui.BranchOff = Btn(ui, branch, "Off", ControlX, 120, () => { SetStatus(ui, CrossBranchLobby.SetEnabled(false)); RefreshStatic(ui); });
        ui.BranchOn = Btn(ui, branch, "On", ControlX + 128, 120, () => { SetStatus(ui, CrossBranchLobby.SetEnabled(true)); RefreshStatic(ui); });
        ui.BranchHint = Hint(ui, tabPage, "");

        BottomFade(layout);
        // Paints the starting state of every button, hint and slider.
        RefreshStatic(ui);
    }

    /// <summary>A lobby size slider. Dragging only records the size; Update applies it shortly
    /// after the drag ends.</summary>
    private static Slider SizeSlider(Ui ui, Transform parent, string text, int min, int max, out TextMeshProUGUI value)
    {
        // Both lobby size sliders come from here and share _pendingSize, so whichever was moved
        // last wins.
        var go = Object.Instantiate(ui.SliderT, parent);
        go.name = text.Replace(" ", "");
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.sizeDelta = new Vector2(ui.RowW, RowH);
        var l = go.transform.Find("Label").GetComponent<TextMeshProUGUI>();
        l.text = text;
        Place(l.GetComponent<RectTransform>(), LabelX, 180, FooterH);
        var s = go.GetComponentInChildren<Slider>(true);
        Place(s.GetComponent<RectTransform>(), ControlX, 376, 20f);
        var val = s.transform.Find("Value").GetComponent<TextMeshProUGUI>();
        var vRt = val.GetComponent<RectTransform>();
        vRt.anchorMin = vRt.anchorMax = new Vector2(1f, 0.5f);
        vRt.pivot = new Vector2(0f, 0.5f);
        vRt.anchoredPosition = new Vector2(16f, 0f);
        vRt.sizeDelta = new Vector2(48f, FooterH);
        val.alignment = TextAlignmentOptions.MidlineLeft;
        s.onValueChanged = new Slider.SliderEvent();
        s.wholeNumbers = true;
        s.minValue = min;
        s.maxValue = max;
        // The start value is clamped into the slider's range; a 300-player lobby shows NormalMax
        // on the normal slider.
        s.SetValueWithoutNotify(Math.Clamp(LobbySize.MaxPlayers, min, max));
        s.onValueChanged.AddListener((UnityAction<float>)new Action<float>(f =>
        {
            _pendingSize = Mathf.RoundToInt(f);
            // Each step pushes the apply time 0.6 s later, so the size is applied only after the
            // slider settles.
            _applySizeAt = Time.unscaledTime + 0.6f;
            val.text = _pendingSize.ToString();
        }));
        value = val;
        return s;
    }

    /// <summary>
    /// Registers the pair in DiscordToggles, whose order RefreshStatic relies on.
    /// </summary>
    private static void DiscordRow(Ui ui, Transform parent, string label, Func<bool> get, Action<bool> set)
    {
        var row = Row(ui, parent, RowH);
        Text(ui, row, label, LabelX, 180);
        var off = Btn(ui, row, "Off", ControlX, 120, () =>
        {
            set(false);
            SetStatus(ui, "Discord: " + label.ToLowerInvariant() + " off");
            RefreshStatic(ui);
        });
        var on = Btn(ui, row, "On", ControlX + 128, 120, () =>
        {
            set(true);
            SetStatus(ui, "Discord: " + label.ToLowerInvariant() + " on");
            RefreshStatic(ui);
        });
        ui.DiscordToggles.Add((off, on, get));
    }

    /// <summary>
    /// A null message shows as empty; the time stamp restarts the six-second clearing clock shared
    /// by both menus.
    /// </summary>
    private static void SetStatus(Ui ui, string s)
    {
        if (ui.Status != null) ui.Status.text = s ?? "";
        _statusAt = Time.unscaledTime;
    }

    /// <summary>Brings buttons, hints, sliders and values in line with the settings. Button
    /// colours are only repainted when a setting changed.</summary>
    private static void RefreshStatic(Ui ui)
    {
        // Everything read here goes into the key below, so a change to any of them repaints all
        // the buttons.
        var mode = LobbyPrivacy.Current;
        bool wl = Whitelist.Enabled;
        bool world = AutoSave.WorldEnabled;
        bool players = AutoSave.PlayersEnabled;
        bool discord = DiscordPresence.Enabled;
        bool connected = DiscordPresence.Status == "Connected";
        bool saveName = DiscordPresence.ShowSaveName;
        var toggles = new bool[ui.DiscordToggles.Count];
        for (int i = 0; i < toggles.Length; i++) toggles[i] = ui.DiscordToggles[i].get();
        bool branch = CrossBranchLobby.Enabled;
        bool large = LobbySize.LargeLobbies;
        // A null ban length adds nothing between its separators, which keeps it distinct from
        // every set length.
        string key = $"{mode}|{_banLength?.Ticks}|{wl}|{world}|{players}|{discord}|{connected}|{saveName}|{string.Join(",", toggles)}|{branch}|{large}";
        if (key != ui.LastStaticKey)
        {
            ui.LastStaticKey = key;
            // Open is the one privacy mode that uses the orange risky highlight.
            foreach (var (b, m) in ui.PrivacyButtons)
                if (m == LobbyPrivacy.Mode.Open) HighlightRisky(b, mode == m); else Highlight(b, mode == m);
            foreach (var (b, length) in ui.BanLenButtons)
            {
                bool chosen = length == _banLength;
                var colors = b.colors;
                colors.normalColor = chosen ? (length.HasValue ? Accent : Danger) : Grey;   // permanent shows red
                colors.selectedColor = colors.normalColor;
                b.colors = colors;
            }
            if (ui.PrivacyHint != null) ui.PrivacyHint.text = PrivacyHint(mode);
            Highlight(ui.WlOff, !wl);
            Highlight(ui.WlOn, wl);
            Highlight(ui.WorldOff, !world);
            Highlight(ui.WorldOn, world);
            for (int i = 0; i < toggles.Length; i++)
            {
                var (off, on, _) = ui.DiscordToggles[i];
                Highlight(off, !toggles[i]);
                Highlight(on, toggles[i]);
                // Rows after the first only matter with rich presence on, so they are disabled
                // while it is off.
                bool usable = discord || i == 0;      // the rest only matter with rich presence on
                off.interactable = usable;
                on.interactable = usable;
            }
            if (ui.DiscordHint != null)
                ui.DiscordHint.text = !discord ? "Nothing is sent to Discord"
                    : connected ? (saveName ? "Connected. Your organisation's name is visible to anyone who can see your profile" : "Connected")
                    : "Discord isn't running on this PC. It connects when it starts";
            Highlight(ui.PlayersOff, !players);
            Highlight(ui.PlayersOn, players);
            // Large lobbies turn off other branches, so Off is lit and On is locked while they are
            // on.
            Highlight(ui.BranchOff, !branch | large);
            HighlightRisky(ui.BranchOn, branch && !large);
            ui.BranchOn.interactable = !large;
            ui.BranchInvite.interactable = branch && !large;
            Highlight(ui.LargeOff, !large);
            HighlightRisky(ui.LargeOn, large);
            ui.LargeSize.interactable = large;
        }
        // Status texts from other parts are rewritten on every call, not only on a key change.
        ui.BranchHint.text = CrossBranchLobby.StatusLine();
        ui.LargeHint.text = CrossBranchLobby.LargeStatusLine();
        // While a dragged timer value is still unsaved, the sliders aren't snapped back; their
        // texts below still follow the current settings.
        if (!_prefsDirty)      // not under a drag that hasn't been saved yet
        {
            ui.WorldEvery.SetValueWithoutNotify(AutoSave.WorldMinutes);
            ui.PlayersEvery.SetValueWithoutNotify(AutoSave.PlayerSeconds);
        }
        ui.WorldValue.text = $"{AutoSave.WorldMinutes} min";
        ui.PlayersValue.text = $"{AutoSave.PlayerSeconds} s";
        var since = AutoSave.SecondsSinceLastSave();
        ui.LastSave.text = !since.HasValue ? "Saves run while you host a save"
            : since.Value < 60f ? "Last save under a minute ago"
            : $"Last save {Mathf.FloorToInt(since.Value / 60f)} min ago";
        // A pending size shows where the user dropped the slider, so nothing here overwrites it
        // until Update applies it.
        if (_pendingSize < 0)
        {
            ui.Size.SetValueWithoutNotify(LobbySize.MaxPlayers);
            // The normal slider locks while a size above NormalMax is in use.
            ui.Size.interactable = LobbySize.MaxPlayers <= LobbySize.NormalMax;
            ui.SizeValue.text = LobbySize.MaxPlayers.ToString();
            // The large slider never shows less than NormalMax, its own minimum.
            ui.LargeSize.SetValueWithoutNotify(Math.Max(LobbySize.NormalMax, LobbySize.MaxPlayers));
            ui.LargeValue.text = LobbySize.MaxPlayers > LobbySize.NormalMax ? LobbySize.MaxPlayers.ToString() : LobbySize.NormalMax.ToString();
        }
        int members = HostLobby.MemberCount();
        // Three cases: a large size set elsewhere, a live lobby that is hosted now, or no lobby
        // yet.
        ui.SizeHint.text = LobbySize.MaxPlayers > LobbySize.NormalMax ? $"Lobby size is {LobbySize.MaxPlayers}, set on the Experimental tab. This slider goes up to 250"
            : HostLobby.TryGet(out _) ? $"Applies now. Lowest is {LobbySize.LiveMin} with {members} in the lobby"
            : "Applies to the next lobby you host";
        // Runs last, after hints such as these got their new text, so only they are measured
        // again.
        FitHints(ui);
    }

    /// <summary>Removes a box's rows, keeping a card's background. They are switched off first
    /// so the layout drops them this frame.</summary>
    private static void Clear(Transform box)
    {
        // Walks backwards while destroying; the card background stays.
        for (int i = box.childCount - 1; i >= 0; i--)
        {
            var go = box.GetChild(i).gameObject;
            if (go.name == "Bg") continue;
            // Destroy acts at the end of the frame, so the row is switched off first and the
            // layout rebuild this frame leaves it out.
            go.SetActive(false);
            Object.Destroy(go);
        }
    }

    /// <summary>
    /// A single muted line shown in place of an empty list.
    /// </summary>
    private static void Empty(Ui ui, Transform box, string s)
    {
        var row = Row(ui, box, RowH);
        Text(ui, row, s, LabelX, ui.RowW - LabelX, Muted, 13f);
    }

    /// <summary>
    /// Rebuilds the box, then its page, then the scroll content, so heights travel up in one call;
    /// errors are ignored.
    /// </summary>
    private static void Relayout(Ui ui, RectTransform box)
    {
        try
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(box);
            if (box.parent is RectTransform parent) LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
        }
        catch { }
    }

    /// <summary>A faint background on every second visible row.</summary>
    private static void Stripe(Transform box)
    {
        // Counts only visible rows and skips the background.
        int n = 0;
        for (int i = 0; i < box.childCount; i++)
        {
            var row = box.GetChild(i);
            if (!row.gameObject.activeSelf || row.name == "Bg") continue;
            // The first, third and later odd rows stay plain; rows 2, 4 and so on get the stripe
            // unless they already have an image. With rows A, B, C, D, only B and D are striped.
            if (n++ % 2 == 0 || row.GetComponent<Image>() != null) continue;
            var img = row.gameObject.AddComponent<Image>();
            img.color = new Color(1f, 1f, 1f, 0.025f);
            img.raycastTarget = false;
        }
    }

    /// <summary>
    /// For example, 90 minutes gives "1 h ago", 47.9 hours "47 h ago", 50 hours "2 days ago".
    /// </summary>
    private static string TakenAgo(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        if (age.TotalMinutes < 1) return "Just now";
        if (age.TotalMinutes < 60) return $"{Math.Floor(age.TotalMinutes)} min ago";
        if (age.TotalHours < 48) return $"{Math.Floor(age.TotalHours)} h ago";
        return $"{Math.Floor(age.TotalDays)} days ago";
    }

    /// <summary>
    /// Same steps as TakenAgo with "Left" in front: 5 minutes reads "Left 5 min ago".
    /// </summary>
    private static string Ago(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        if (age.TotalMinutes < 1) return "Left just now";
        if (age.TotalMinutes < 60) return $"Left {Math.Floor(age.TotalMinutes)} min ago";
        if (age.TotalHours < 48) return $"Left {Math.Floor(age.TotalHours)} h ago";
        return $"Left {Math.Floor(age.TotalDays)} days ago";
    }

    /// <summary>An item slot: its icon with the quantity in the corner, or the item's name when
    /// it has no icon.</summary>
    private static void ItemChip(Ui ui, Transform row, DepartedPlayers.Slot slot, float x)
    {
        // A 30 px square on the button sprite, darkened; departed rows place them 34 px apart.
        var go = new GameObject("Item");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(row, false);
        Place(rt, x, FooterH, FooterH);
        var bg = go.AddComponent<Image>();
        var src = ui.ButtonT.GetComponent<Image>();
        if (src != null) { bg.sprite = src.sprite; bg.type = src.type; bg.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier; }
        bg.color = new Color(0f, 0f, 0f, 0.35f);
        bg.raycastTarget = false;

        var icon = DepartedPlayers.Icon(slot.Item);
        if (icon != null)
        {
            var iGo = new GameObject("Icon");
            var iRt = iGo.AddComponent<RectTransform>();
            iRt.SetParent(rt, false);
            iRt.anchorMin = Vector2.zero; iRt.anchorMax = Vector2.one;
            iRt.offsetMin = new Vector2(3, 3); iRt.offsetMax = new Vector2(-3, -3);
            var img = iGo.AddComponent<Image>();
            img.sprite = icon;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        var qGo = Object.Instantiate(ui.TextT, rt);
        qGo.name = "Qty";
        var qRt = qGo.GetComponent<RectTransform>();
        qRt.anchorMin = qRt.anchorMax = new Vector2(1, 0);
        qRt.pivot = new Vector2(1, 0);
        qRt.anchoredPosition = new Vector2(-1, -1);
        qRt.sizeDelta = new Vector2(FooterH, 14);
        var q = qGo.GetComponent<TextMeshProUGUI>();
        // Without an icon the chip shows the item's name, small and centred; with one it shows
        // only a quantity above 1.
        q.text = icon == null ? DepartedPlayers.SafeName(slot.Item, slot.Id) : slot.Quantity > 1 ? slot.Quantity.ToString() : "";
        q.fontSize = icon == null ? 8 : 11;
        q.richText = false;
        q.alignment = icon == null ? TextAlignmentOptions.Center : TextAlignmentOptions.BottomRight;
        q.enableWordWrapping = false;
        q.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// <summary>Rebuilds each list whose contents changed (all of them when forced), then updates
    /// pings, times and ban countdowns in place.</summary>
    private static void RefreshLists(Ui ui, bool force)
    {
        // Saved crews
        var crews = Showcase.On ? new List<Crews.Crew>() : new List<Crews.Crew>(Crews.All);
        // In showcase mode the real crews are replaced by what Showcase adds; otherwise a copy is
        // taken so the list can be extended.
        Showcase.AddCrews(crews);
        ui.CrewsHeading.text = Heading("Saved crews", crews.Count);
        // The key holds each crew's name and size plus the crew waiting for a delete confirm, so
        // clicking Delete rebuilds its row with "Confirm".
        string crewKey = string.Join("|", crews.Select(cr => cr.Name + ":" + cr.Members.Count.ToString())) + "|" + ui.ConfirmDeleteCrew;
        if (force || crewKey != ui.LastCrewKey)
        {
            ui.LastCrewKey = crewKey;
            Clear(ui.CrewList);
            if (crews.Count == 0) Empty(ui, ui.CrewList, "No crews yet. Fill the whitelist, then save it here");
            foreach (var crew in crews)
            {
                // Showcase crews get buttons that only report they do nothing.
                bool showcase = crew.Members.Count > 0 && Showcase.IsFake(crew.Members[0].SteamId);
                var row = Row(ui, ui.CrewList, RowH);
                Text(ui, row, crew.Name, LabelX, 180, plain: true);
                // Up to four faces; the names start after them, so with three faces they begin at
                // 200 + 60 + 12 = 272.
                int faces = Math.Min(4, crew.Members.Count);
                for (int i = 0; i < faces; i++) MiniAvatar(row, crew.Members[i].SteamId, ControlX + i * 20);
                // The first two names, with a count of the rest: five members read "A, B +3". A
                // blank name shows the SteamId.
                string names = string.Join(", ", crew.Members.Take(2).Select(m => m.Name.Length > 0 ? m.Name : m.SteamId.ToString()));
                if (crew.Members.Count > 2) names += $" +{crew.Members.Count - 2}";
                float nx = ControlX + faces * 20 + LabelX;
                Text(ui, row, names, nx, ui.RowW - nx - 220, Muted, 13f, true);
                RightBtn(ui, row, "Load", 108, 100, () =>
                {
                    if (showcase) { SetStatus(ui, Showcase.Inert(crew.Name)); return; }
                    SetStatus(ui, Crews.Load(crew.Name));
                    ui.ConfirmDeleteCrew = ""; RefreshStatic(ui); _nextRefresh = 0;
                });
                bool confirm = ui.ConfirmDeleteCrew == crew.Name;
                // Two clicks: the first records the crew and relabels the button, the second
                // deletes.
                var del = RightBtn(ui, row, confirm ? "Confirm" : "Delete", 0, 100, () =>
                {
                    if (showcase) { SetStatus(ui, Showcase.Inert(crew.Name)); return; }
                    if (ui.ConfirmDeleteCrew == crew.Name) { Crews.Delete(crew.Name); ui.ConfirmDeleteCrew = ""; SetStatus(ui, "Deleted " + crew.Name); }
                    else { ui.ConfirmDeleteCrew = crew.Name; SetStatus(ui, "Click Confirm to delete " + crew.Name); }
                    _nextRefresh = 0;
                });
                if (confirm)
                {
                    var colors = del.colors;
                    colors.normalColor = Danger;
                    colors.selectedColor = Danger;
                    del.colors = colors;
                }
            }
            Stripe(ui.CrewList);
            Relayout(ui, ui.CrewList);
        }

        // Players in the game
        var players = HostPlayers.List();
        // The count feeds both the heading and the first tab's label.
        ui.PlayerCount = players.Count;
        ui.PlayersHeading.text = Heading("In the game", players.Count);
        // The key covers each player's id, name and handshake details, the pending ban confirm and
        // whether this side is the server.
        string playersKey = string.Join("|", players.ConvertAll(pl => $"{pl.ClientId}:{pl.SteamId}:{pl.Name}:{HelloKey(pl.SteamId)}")) + "|" + ui.ConfirmBlacklist + InstanceFinder.IsServer;
        if (force || playersKey != ui.LastPlayersKey)
        {
            ui.LastPlayersKey = playersKey;
            Clear(ui.Players);
            ui.PingTexts.Clear();
            if (players.Count == 0) Empty(ui, ui.Players, InstanceFinder.IsServer ? "Nobody else is here yet" : "Players appear here while you host");
            foreach (var p in players)
            {
                ModHandshake.Hello? hello = null;
                // Showcase handshakes are checked first; players without a SteamId get none.
                if (p.SteamId != 0 && (Showcase.TryHello(p.SteamId, out var h) || ModHandshake.TryGet(p.SteamId, out h))) hello = h;
                string mods = hello == null ? "" : ModsLine(hello);
                // Rows with a mod difference line are 48 px high instead of 36.
                var row = Row(ui, ui.Players, mods.Length > 0 ? 48 : RowH);
                Avatar(row, p.SteamId, Playing);
                // The name's width leaves 324 px on the right for ping and buttons, and 72 more
                // when a version is shown.
                var nameText = Text(ui, row, p.Name, NameX, ui.RowW - NameX - 324 - (hello != null ? 72 : 0), plain: true);
                if (mods.Length > 0)       // name moves up, the mod differences go under it
                {
                    nameText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, 8);
                    var line = Text(ui, row, mods, NameX, ui.RowW - NameX - 324, Muted, 11f, true);
                    line.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, -10);
                }
                if (hello != null)
                {
                    // A version older than this one is shown in red.
                    bool older = ModHandshake.CompareToMine(hello.Version) < 0;
                    var ver = Text(ui, row, "v" + hello.Version, ui.RowW - 308 - 72, 64, older ? Blocked : Muted, 12f, true);
                    ver.alignment = TextAlignmentOptions.MidlineRight;
                }
                var ping = Text(ui, row, "", ui.RowW - 308, 72, Muted, 13f);
                ping.alignment = TextAlignmentOptions.MidlineRight;
                // PingTexts was emptied above, so only players in this rebuild have entries.
                ui.PingTexts[p.ClientId] = ping;
                RightBtn(ui, row, "Kick", 128, 100, () =>
                {
                    SetStatus(ui, HostPlayers.Kick(p, false));
                    _nextRefresh = 0;
                });
                // Only a nonzero SteamId can be waiting for a confirm.
                bool confirm = ui.ConfirmBlacklist != 0 && ui.ConfirmBlacklist == p.SteamId;
                var ban = RightBtn(ui, row, confirm ? "Confirm" : "Ban", 0, 120, () =>
                {
                    if (ui.ConfirmBlacklist == p.SteamId)
                    {
                        ui.ConfirmBlacklist = 0;
                        // The reason is cleared only if the ban took effect, so it stays for
                        // another try when the ban failed.
                        SetStatus(ui, HostPlayers.Kick(p, true, _banLength, PeekReason(ui)));
                        if (BanList.IsBanned(p.SteamId)) ClearReason(ui);
                    }
                    else
                    {
                        ui.ConfirmBlacklist = p.SteamId;
                        SetStatus(ui, $"Click Confirm to ban {p.Name} ({BanLength.Label(_banLength).ToLowerInvariant()}{ReasonNote(ui)})");
                    }
                    _nextRefresh = 0;
                });
                if (confirm)
                {
                    var colors = ban.colors;
                    colors.normalColor = Danger;
                    colors.selectedColor = Danger;
                    ban.colors = colors;
                }
                // Without a SteamId there is nothing to ban, so only Kick works.
                ban.interactable = p.SteamId != 0;
            }
            Stripe(ui.Players);
            Relayout(ui, ui.Players);
        }

        // Players who left with items
        var departed = Showcase.On ? new List<DepartedPlayers.Info>() : new List<DepartedPlayers.Info>(DepartedPlayers.List());
        // Real departed players are swapped for showcase ones in showcase mode.
        Showcase.AddDeparted(departed);
        ui.DepartedHeading.text = Heading("Left the game", departed.Count);
        // The key covers cash to the dollar, every item id with its quantity and the comparison
        // line, so any change in what someone carries rebuilds the list.
        string departedKey = string.Join("|", departed.Select(g =>
            $"{g.SteamId}:{g.Cash:0}:{string.Join(",", g.Items.Select(s => s.Id + s.Quantity.ToString()))}:{(g.Compare == null ? "" : DepartedPlayers.CompareLine(g.Compare))}")) + InstanceFinder.IsServer;
        if (force || departedKey != ui.LastDepartedKey)
        {
            ui.LastDepartedKey = departedKey;
            Clear(ui.Departed);
            ui.DepartedWhen.Clear();
            if (departed.Count == 0) Empty(ui, ui.Departed, InstanceFinder.IsServer ? "Nobody has left with anything, and every save matches what they left with" : "Players who leave with items appear here while you host");
            foreach (var who in departed)
            {
                bool compare = who.Compare != null;
                TextMeshProUGUI? compareLine = null;
                // Rows with a comparison line are 70 px, others 48.
                var row = Row(ui, ui.Departed, compare ? 70 : 48);
                Avatar(row, who.SteamId, null);
                var nameText = Text(ui, row, who.Name, NameX, 150, plain: true);
                nameText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, compare ? 16 : 8);
                var when = Text(ui, row, Ago(who.SavedUtc), NameX, 150, Muted, 11f);
                ui.DepartedWhen.Add((when, who.SavedUtc));
                when.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, compare ? -2 : -10);
                if (compare)
                {
                    compareLine = Text(ui, row, DepartedPlayers.CompareLine(who.Compare), NameX, ui.RowW - NameX - LabelX, who.Compare.Matches ? Muted : Blocked, 11f, true);
                    compareLine.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, -24);
                }
                // Up to six chips from x 210, 34 px apart, then a "+N" count and the cash; with
                // eight items the chips end at 414, "+2" sits at 416 and the cash at 458.
                float ix = 210;
                int chips = Math.Min(6, who.Items.Count);
                for (int i = 0; i < chips; i++)
                {
                    ItemChip(ui, row, who.Items[i], ix);
                    ix += 34;
                }
                if (who.Items.Count > chips)
                {
                    Text(ui, row, $"+{who.Items.Count - chips}", ix + 2, RowH, Muted, 12f);
                    ix += 40;
                }
                if (who.Cash >= 0.01f) Text(ui, row, $"${who.Cash:N0}", ix + 4, ui.RowW - ix - 150, Playing, 13f);
                RightBtn(ui, row, "Take items", 0, 130, () =>
                {
                    if (Showcase.IsFake(who.SteamId)) { SetStatus(ui, Showcase.Inert(who.Name)); return; }
                    SetStatus(ui, DepartedPlayers.Take(who.SteamId));
                    DepartedPlayers.Invalidate();            // a second click must see what the first write changed
                    _nextRefresh = 0;                        // show the change now
                });
                // Runs after every child is placed, since it moves the centred ones.
                if (compareLine != null) WrapCompareLine(row, compareLine);
            }
            Stripe(ui.Departed);
            Relayout(ui, ui.Departed);
        }

        // Items taken in this save
        var taken = Showcase.On ? new List<DepartedPlayers.Taken>() : new List<DepartedPlayers.Taken>(DepartedPlayers.History(8));
        // Up to eight of the latest records, swapped for showcase ones in showcase mode.
        Showcase.AddTaken(taken);
        ui.TakenHeading.text = Heading("Taken items", taken.Count);
        // Time stamps plus the returned flag, so giving items back rebuilds the row with
        // "Returned".
        string takenKey = string.Join("|", taken.Select(t => $"{t.Utc.Ticks}:{t.Record?.AllReturned}"));
        if (force || takenKey != ui.LastTakenKey)
        {
            ui.LastTakenKey = takenKey;
            Clear(ui.TakenList);
            ui.TakenWhen.Clear();
            if (taken.Count == 0) Empty(ui, ui.TakenList, "Nothing taken in this save");
            foreach (var entry in taken)
            {
                var row = Row(ui, ui.TakenList, RowH);
                MiniAvatar(row, entry.SteamId, LabelX);
                // A blank name or one made only of digits is looked up by SteamId instead.
                string name = entry.Name.Length <= 0 || entry.Name.All(char.IsDigit) ? DepartedPlayers.NameOf(entry.SteamId) : entry.Name;
                Text(ui, row, name, 40, 150, plain: true);
                // 120 px are reserved for the Give back button when the record allows one.
                float give = entry.Record != null ? 120 : 0;
                var summary = Text(ui, row, entry.Summary, 198, ui.RowW - LabelX - 186 - 112 - give, Muted, 13f, true);
                // The summary may wrap, growing the row from 36 px with 12 px padding.
                WrapFit(summary, row, RowH, 12f);
                var when = Text(ui, row, TakenAgo(entry.Utc), ui.RowW - 104 - give, 96, Muted, 12f);
                when.alignment = TextAlignmentOptions.MidlineRight;
                ui.TakenWhen.Add((when, entry.Utc));
                if (entry.Record == null) continue;
                var back = RightBtn(ui, row, "Give back", 0, 112, () =>
                {
                    if (Showcase.IsFake(entry.SteamId)) { SetStatus(ui, Showcase.Inert(entry.Name)); return; }
                    // GiveBack gets a callback that shows a later message and forces another
                    // refresh.
                    SetStatus(ui, DepartedPlayers.GiveBack(entry, msg => { SetStatus(ui, msg); DepartedPlayers.Invalidate(); _nextRefresh = 0; }));
                    _nextRefresh = 0;
                });
                if (entry.Record.AllReturned)
                {
                    SetLabel(back, "Returned");
                    back.interactable = false;
                }
            }
            Stripe(ui.TakenList);
            Relayout(ui, ui.TakenList);
        }

        // Pings, times and ban countdowns are rewritten every refresh, even when their rows
        // weren't rebuilt; a negative ping shows blank.
        foreach (var p in players)
            if (ui.PingTexts.TryGetValue(p.ClientId, out var pingText) && pingText != null) pingText.text = p.Ping >= 0 ? $"{p.Ping} ms" : "";
        foreach (var (t, utc) in ui.DepartedWhen) SetAgo(t, Ago(utc));
        foreach (var (t, utc) in ui.TakenWhen) SetAgo(t, TakenAgo(utc));

        // Whitelist
        var white = Showcase.On ? new List<BanList.Entry>() : new List<BanList.Entry>(Whitelist.Players);
        // The whitelist is copied, or replaced with showcase entries in showcase mode.
        Showcase.AddWhitelist(white);
        bool wlOn = Whitelist.Enabled;
        ui.WhiteHeading.text = Heading("Whitelist", white.Count);
        // The key includes the on/off state and every entry's presence, so dots and name colours
        // follow friends as they come online.
        string whiteKey = string.Join("|", ListKey(white)) + wlOn + "|" + string.Join(",", PresenceKey(white));
        if (force || whiteKey != ui.LastWhiteKey)
        {
            ui.LastWhiteKey = whiteKey;
            Clear(ui.White);
            if (white.Count == 0) Empty(ui, ui.White, wlOn ? "Nobody else can join until you add someone" : "Nobody added");
            foreach (var e in white)
            {
                ulong id = e.SteamId;
                string name = e.Name.Length > 0 ? e.Name : e.SteamId.ToString();
                var row = Row(ui, ui.White, RowH);
                Avatar(row, id, DotFor(id));
                var nameText = Text(ui, row, name, NameX, ui.RowW - NameX - 120, plain: true);
                var state = Friends.StateOf(id);
                if (state == Friends.Presence.Playing) nameText.color = Playing;
                else if (state == Friends.Presence.Offline) nameText.color = Muted;
                RightBtn(ui, row, "Remove", 0, 100, () =>
                {
                    if (Showcase.IsFake(id)) { SetStatus(ui, Showcase.Inert(name)); return; }
                    Whitelist.Remove(id); SetStatus(ui, "Removed " + name + " from the whitelist"); _nextRefresh = 0;
                });
            }
            Stripe(ui.White);
            Relayout(ui, ui.White);
        }

        // Bans
        var bans = Showcase.On ? new List<BanList.Entry>() : new List<BanList.Entry>(BanList.Bans);
        // Bans are copied, or replaced with showcase entries in showcase mode.
        Showcase.AddBans(bans);
        ui.BlackHeading.text = Heading("Banned", bans.Count);
        string banKey = string.Join("|", BanKey(bans));
        if (force || banKey != ui.LastBlackKey)
        {
            ui.LastBlackKey = banKey;
            Clear(ui.Black);
            ui.BanLeft.Clear();
            if (bans.Count == 0) Empty(ui, ui.Black, "Nobody banned");
            foreach (var e in bans)
            {
                ulong id = e.SteamId;
                string name = e.Name.Length > 0 ? e.Name : DepartedPlayers.NameOf(e.SteamId);
                var row = Row(ui, ui.Black, RowH);
                Avatar(row, id, Blocked);
                bool hasReason = e.Reason.Length > 0;
                // Names get 170 px when a reason follows them, otherwise 312.
                Text(ui, row, name, NameX, hasReason ? 170 : 312, plain: true);
                if (hasReason) Text(ui, row, e.Reason, 228, 190, Muted, 12f, true);
                // Permanent bans show their remaining text in red.
                ui.BanLeft[id] = Text(ui, row, BanList.Remaining(e), 424, 150, e.Permanent ? Blocked : Muted, 13f);
                RightBtn(ui, row, "Unban", 0, 100, () =>
                {
                    if (Showcase.IsFake(id)) { SetStatus(ui, Showcase.Inert(name)); return; }
                    BanList.Unban(id); SetStatus(ui, "Unbanned " + name); _nextRefresh = 0;
                });
            }
            Stripe(ui.Black);
            Relayout(ui, ui.Black);
        }
        // Rewrites each countdown in place between rebuilds.
        foreach (var e in bans)
            if (ui.BanLeft.TryGetValue(e.SteamId, out var left)) SetAgo(left, BanList.Remaining(e));
    }

    /// <summary>
    /// Writes only changed text, and skips texts whose object is gone.
    /// </summary>
    private static void SetAgo(TextMeshProUGUI t, string s)
    {
        if (t != null && !t.WasCollected && t.text != s) t.text = s;
    }

    /// <summary>
    /// One number per entry, from its presence state.
    /// </summary>
    private static IEnumerable<string> PresenceKey(IReadOnlyList<BanList.Entry> list)
    {
        foreach (var e in list) yield return ((int)Friends.StateOf(e.SteamId)).ToString();
    }

    /// <summary>
    /// Id, permanence and reason, so a new reason or a changed length rebuilds the list.
    /// </summary>
    private static IEnumerable<string> BanKey(IReadOnlyList<BanList.Entry> list)
    {
        foreach (var e in list) yield return e.SteamId + ":" + e.Permanent + ":" + e.Reason;
    }

    /// <summary>
    /// Empty for players without an id or handshake; otherwise version and mod lists, so a changed
    /// handshake rebuilds the player rows.
    /// </summary>
    private static string HelloKey(ulong id) =>
        id != 0 && ModHandshake.TryGet(id, out var h) ? $"{h.Version}/{string.Join(",", h.Missing)}/{string.Join(",", h.Extra)}" : "";

    /// <summary>
    /// For example, one missing mod A and no extras gives "missing: A"; both parts join with "; ".
    /// </summary>
    private static string ModsLine(ModHandshake.Hello h)
    {
        var parts = new List<string>();
        if (h.Missing.Count > 0) parts.Add("missing: " + string.Join(", ", h.Missing));
        if (h.Extra.Count > 0) parts.Add("extra: " + string.Join(", ", h.Extra));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Reads the reason without clearing it; ClearReason runs only after a ban succeeds.
    /// </summary>
    private static string PeekReason(Ui ui) => BanList.CleanReason(ui.BanReason?.text);

    private static void ClearReason(Ui ui)
    {
        if (ui.BanReason != null) ui.BanReason.text = "";
    }

    /// <summary>
    /// Returns, for example, ": spamming" for a non-empty reason, or nothing.
    /// </summary>
    private static string ReasonNote(Ui ui)
    {
        string reason = BanList.CleanReason(ui.BanReason?.text);
        return reason.Length > 0 ? ": " + reason : "";
    }

    /// <summary>
    /// SteamIds only; names don't affect the whitelist key.
    /// </summary>
    private static IEnumerable<string> ListKey(IReadOnlyList<BanList.Entry> list)
    {
        foreach (var e in list) yield return e.SteamId.ToString();
    }

    /// <summary>
    /// The mode must be set before FillPicker, which reads it for every row.
    /// </summary>
    private static void OpenPicker(Ui ui, bool whitelist)
    {
        ui.PickForWhitelist = whitelist;
        ui.PickerTitle.text = whitelist ? "Add to whitelist" : "Ban friends";
        FillPicker(ui);
        // An empty filter shows every row and writes the online count line.
        FilterPicker(ui, "");
        ActivateOnce(ui, true);
        ui.Picker.Open();
        // Focuses the search box so typing filters at once; failures are ignored.
        try { ui.Search?.ActivateInputField(); } catch { }
    }

    /// <summary>A friend-picker row: avatar, Steam name, and Add/Ban. Friends in this game or
    /// online carry a presence dot on the avatar; offline ones get a muted name.
    /// Clicking adds to the whitelist or ban list and turns into a greyed "Added"/"Banned".
    /// Search narrows the rows, which are built once, by name, without a rebuild.</summary>
    private static void FillPicker(Ui ui)
    {
        // Friend rows are rebuilt on each open, so the picker shows the current list, bans and
        // presence.
        FindSprites();
        var layout = ui.PickerLayout;
        Clear(layout);

        var friends = Friends.List();
        int online = friends.FindAll(f => f.Online).Count;
        if (ui.PickerStatus != null)
            ui.PickerStatus.text = ui.PickForWhitelist ? "Who can join this session"
                : "Ban length: " + BanLength.Label(_banLength).ToLowerInvariant() + (ReasonNote(ui).Length > 0 ? ". Reason" + ReasonNote(ui) : "");

        var searchRow = Row(ui, layout, 40f);
        searchRow.name = "Search";
        ui.Search = SearchBox(ui, searchRow);
        ui.PickerRows.Clear();
        ui.FriendCount = friends.Count; ui.OnlineCount = online;
        var countRow = Row(ui, layout, 24f);
        ui.PickerCount = Text(ui, countRow, "", LabelX, ui.RowW - LabelX, Muted, 12f);
        var missRow = Row(ui, layout, AvatarS);
        ui.NoMatch = Text(ui, missRow, "", LabelX, ui.RowW - LabelX, Muted, 13f);
        // The no-match line stays hidden until a search finds nothing.
        missRow.gameObject.SetActive(false);

        foreach (var f in friends)
        {
            var row = Row(ui, layout, RowH);
            ui.PickerRows.Add((row.gameObject, f.Name ?? ""));
            // The ban picker has no "already added" state.
            bool already = ui.PickForWhitelist ? Whitelist.Contains(f.SteamId) : false;
            bool banned = BanList.IsBanned(f.SteamId);

            Avatar(row, f.SteamId, banned ? Blocked
                : f.InThisGame ? Playing
                : f.Online ? OnlineDot : null);
            var nameText = Text(ui, row, f.Name ?? "", NameX, 300, plain: true);
            if (f.InThisGame) nameText.color = Playing;                               // name picks up the accent
            else if (!f.Online && !banned) nameText.color = Muted;
            if (f.InThisGame) Text(ui, row, "Playing Schedule I", 360, 180, Playing, 12f);

            Button? b = null;
            // b is assigned before any click can run the lambda, which reads it through the
            // closure; a successful add or ban turns the button into a finished one.
            b = RightBtn(ui, row, ui.PickForWhitelist ? "Add" : "Ban", 0, 100,
                () => { if (ui.PickForWhitelist ? Whitelist.Add(f.SteamId, f.Name ?? "") : AddBlack(ui, f)) Done(b!, ui.PickForWhitelist ? "Added" : "Banned"); _nextRefresh = 0; });
            if (ui.PickForWhitelist)
            {
                // A banned friend can't be added to the whitelist; the button is locked with
                // "Banned".
                if (banned) { SetLabel(b, "Banned"); b.interactable = false; }   // can't whitelist someone you ban
                else if (already) Done(b, "Added");
            }
            else if (banned) Done(b, "Banned");
        }
    }

    /// <summary>Hides rows that don't contain the query (all rows when it's empty), and updates
    /// the overview underneath: the whole list, then the match count with a no-match line.</summary>
    private static void FilterPicker(Ui ui, string q)
    {
        // A null query counts as empty; leading and trailing spaces are ignored.
        q = (q ?? "").Trim();
        int shown = 0;
        foreach (var (row, name) in ui.PickerRows)
        {
            // Matches anywhere in the name ignoring case, so "ann" finds "Joanna".
            bool show = q.Length == 0 || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            if (row != null && row.activeSelf != show) row.SetActive(show);
            if (show) shown++;
        }
        // Three outcomes: no friends at all, the online count when nothing is typed, or the match
        // count, blank when none match.
        if (ui.PickerCount != null)
            ui.PickerCount.text = ui.FriendCount == 0 ? "No Steam friends found"
                : q.Length == 0 ? $"{ui.OnlineCount} of {ui.FriendCount} friends online"
                : shown == 0 ? "" : $"{shown} of {ui.FriendCount} friends match";
        if (ui.NoMatch != null)
        {
            ui.NoMatch.text = "No friends called \"" + q + "\"";
            // Shown only when something was typed and nothing matched.
            ui.NoMatch.transform.parent.gameObject.SetActive(q.Length > 0 && shown == 0);
        }
    }

    /// <summary>A slider row in the game's settings style: label, whole-number slider and its
    /// value to the right. <paramref name="onChange"/> gets each new value.</summary>
    private static Slider SliderRow(Ui ui, Transform parent, string label, int min, int max, int value, out TextMeshProUGUI valueText, Action<int> onChange)
    {
        // Like SizeSlider, but the value is applied through onChange at once and its text box is
        // 72 px wide for units.
        var go = Object.Instantiate(ui.SliderT, parent);
        go.name = "Slider " + label;
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.sizeDelta = new Vector2(ui.RowW, RowH);
        var l = go.transform.Find("Label").GetComponent<TextMeshProUGUI>();
        l.text = label;
        Place(l.GetComponent<RectTransform>(), LabelX, 180, FooterH);
        var s = go.GetComponentInChildren<Slider>(true);
        Place(s.GetComponent<RectTransform>(), ControlX, 376, 20f);
        var val = s.transform.Find("Value").GetComponent<TextMeshProUGUI>();
        var vRt = val.GetComponent<RectTransform>();
        vRt.anchorMin = vRt.anchorMax = new Vector2(1f, 0.5f);
        vRt.pivot = new Vector2(0f, 0.5f);
        vRt.anchoredPosition = new Vector2(16f, 0f);
        vRt.sizeDelta = new Vector2(72f, FooterH);
        val.alignment = TextAlignmentOptions.MidlineLeft;
        s.onValueChanged = new Slider.SliderEvent();
        s.wholeNumbers = true;
        s.minValue = min;
        s.maxValue = max;
        // The start value is set without firing onChange.
        s.SetValueWithoutNotify(value);
        s.onValueChanged.AddListener((UnityAction<float>)new Action<float>(v =>
        {
            // Whole-number sliders give exact floats; rounding guards anyway, and exceptions from
            // onChange are ignored.
            try { onChange(Mathf.RoundToInt(v)); } catch { }
        }));
        valueText = val;
        return s;
    }

    /// <summary>The picker's search box; typing filters the friend rows.</summary>
    private static TMP_InputField SearchBox(Ui ui, Transform row)
    {
        // Spans the row from LabelX, with a 32-character limit.
        var box = InputBox(ui, row, LabelX, ui.RowW - LabelX, "Search friends", 32);
        box.onValueChanged.AddListener((UnityAction<string>)new Action<string>(q => FilterPicker(ui, q)));
        return box;
    }

    /// <summary>A text box: a dark translucent box with the game's button sprite, one line,
    /// with a placeholder shown while it is empty. The text area is inset and masked so the
    /// text scrolls inside the box instead of spilling out.</summary>
    private static TMP_InputField InputBox(Ui ui, Transform row, float x, float w, string hint, int limit)
    {
        // 32 px high on the button sprite, darkened.
        var go = new GameObject("InputBox");
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(row, false);
        Place(rt, x, w, 32f);
        var bg = go.AddComponent<Image>();
        var src = ui.ButtonT.GetComponent<Image>();
        if (src != null) { bg.sprite = src.sprite; bg.type = src.type; bg.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier; }
        bg.color = new Color(0.07f, 0.07f, 0.07f, 0.85f);

        var textArea = new GameObject("Text Area").AddComponent<RectTransform>();     // inset, masked: no overflow
        textArea.SetParent(rt, false);
        textArea.anchorMin = Vector2.zero; textArea.anchorMax = Vector2.one;
        // The text area is inset 12 px on the sides and 4 px top and bottom; RectMask2D clips what
        // falls outside it.
        textArea.offsetMin = new Vector2(LabelX, 4); textArea.offsetMax = new Vector2(-12, -4);
        textArea.gameObject.AddComponent<RectMask2D>();

        // Builds a full-size text layer inside the text area from the text template.
        TextMeshProUGUI Layer(string name, string text, Color col)
        {
            var lGo = Object.Instantiate(ui.TextT, textArea);
            lGo.name = name;
            var lRt = lGo.GetComponent<RectTransform>();
            lRt.anchorMin = Vector2.zero; lRt.anchorMax = Vector2.one; lRt.offsetMin = Vector2.zero; lRt.offsetMax = Vector2.zero; lRt.pivot = new Vector2(0.5f, 0.5f);
            var l = lGo.GetComponent<TextMeshProUGUI>();
            l.text = text; l.fontSize = 14f; l.color = col; l.richText = false;
            l.alignment = TextAlignmentOptions.MidlineLeft; l.enableWordWrapping = false; l.overflowMode = TextOverflowModes.Overflow;
            return l;
        }

        // Placeholder first so it renders behind the text.
        var placeholder = Layer("Placeholder", hint, Muted);
        var txt = Layer("Text", "", Color.white);

        var f = go.AddComponent<TMP_InputField>();
        // The input field drives the text layer, shows the placeholder while empty and scrolls
        // within the masked text area.
        f.textViewport = textArea; f.textComponent = txt; f.placeholder = placeholder; f.fontAsset = txt.font;
        f.pointSize = 14f; f.caretColor = Color.white; f.customCaretColor = true;
        f.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.45f);
        // Typing stops at the limit.
        f.characterLimit = limit;
        f.richText = false;
        return f;
    }

    // --- actions ---

    private static bool AddBlack(Ui ui, Friends.Friend f)
    {
        // On failure the status explains why and the reason stays for the next try; on success it
        // is cleared.
        if (!BanList.Ban(f.SteamId, f.Name, _banLength, PeekReason(ui)))
        {
            SetStatus(ui, "Couldn't ban " + f.Name + ": no valid Steam ID, or it's your own");
            return false;
        }
        ClearReason(ui);      // a reason is used for one ban only
        return true;
    }

    // --- tour: lets the showcase open the screens, page through the tabs and close them again ---

    internal static int TourTabCount => TabNames.Length;
    /// <summary>
    /// Indexes TabNames directly, so i must be between 0 and TourTabCount - 1.
    /// </summary>
    internal static string TourTabName(int i) => TabNames[i];

    /// <summary>Opens the screen, pausing first in game as the game's own button does. False
    /// while the screen hasn't been built yet.</summary>
    internal static bool TourOpen(bool inGame)
    {
        // Null until that menu's screen has been built.
        var ui = inGame ? _pause : _menu;
        if (ui == null) return false;
        if (inGame)
        {
            var pm = Singleton<PauseMenu>.Instance;
            if (pm != null && !pm.IsPaused) pm.Pause();   // our Open doesn't pause
        }
        Open(ui);
        return true;
    }

    internal static void TourTab(bool inGame, int i)
    {
        var ui = inGame ? _pause : _menu;
        // Forces a full refresh so the page shows current data at once.
        if (ui != null) { ShowTab(ui, i); RefreshStatic(ui); RefreshLists(ui, true); }
    }

    internal static bool TourScrollBottom(bool inGame)
    {
        var ui = inGame ? _pause : _menu;
        var scroll = ui != null ? ui.Layout.GetComponentInParent<ScrollRect>() : null;
        if (scroll == null || scroll.content == null || scroll.viewport == null)
            return false;                                 // not built yet
        // A 4 px tolerance treats a page that barely overflows as fitting.
        if (scroll.content.rect.height <= scroll.viewport.rect.height + 4f) return false;   // one screenful, nothing to scroll to
        scroll.verticalNormalizedPosition = 0f;
        return true;
    }

    internal static void TourClose(bool inGame)
    {
        var ui = inGame ? _pause : _menu;
        // Closing also resumes the game when the pause menu copy is closed.
        if (ui != null) CloseAll(ui);
    }

    private static void Open(Ui ui)
    {
        // Pending confirm clicks are dropped so no half-finished ban or delete carries over.
        ui.ConfirmBlacklist = 0;
        ui.ConfirmDeleteCrew = "";
        ShowTab(ui, ui.InGame ? 0 : 2);    // the pause menu opens on Players, the main menu on Lobby
        RefreshStatic(ui);
        // Forced, so every list is rebuilt on open even if its key hasn't changed.
        RefreshLists(ui, true);
        // On the main menu, with no hosted lobby, the status explains that the settings apply when
        // hosting.
        SetStatus(ui, ui.InGame || HostLobby.TryGet(out _) ? "" : "These apply when you host a save");
        ActivateOnce(ui, false);    // in case the first try was skipped
        ActivateOnce(ui, true);
        // Opened last, after everything is filled.
        ui.Screen.Open();
    }

    public static void Update()
    {
        // Avatars and stale screens are handled before any reference to the screens is used.
        Avatars.Update();
        DropStale();
        try
        {
            // Only while hosting, and not while one of the screens is already open.
            var kb = Keyboard.current;
            // The key opens only the pause copy, only on the server, and only while neither screen
            // is already open; errors from the input system are ignored.
            if (kb != null && kb[_key].wasPressedThisFrame && _pause != null && InstanceFinder.IsServer && Visible() == null)
            {
                var pm = Singleton<PauseMenu>.Instance;
                if (pm != null && !pm.IsPaused) pm.Pause();    // pause first, as the game's own button does
                Open(_pause);
            }
        }
        catch { }
        // The pause menu button shows only while hosting, and the main menu one hides while in
        // someone else's lobby.
        if (_pause != null) ShowMenuButton(_pause, SafeIsServer());
        if (_menu != null) ShowMenuButton(_menu, !InOthersLobby());

        var ui = Visible();
        // Big lobby grids hide while a screen is open.
        HideBigLobbyGrid(ui != null);
        bool dragging = false;
        // A held left mouse button while a screen is open counts as a drag still in progress.
        try { dragging = ui != null && Mouse.current != null && Mouse.current.leftButton.isPressed; } catch { }
        // The size applies once the drag ends and its deadline has passed, or at once when no
        // screen is open. A last step at 9.9 s sets 10.5 s; it applies on the first frame after
        // that with the button up.
        if (_pendingSize >= 0 && (ui == null || (!dragging && Time.unscaledTime >= _applySizeAt)))
        {
            // Applied once the drag has ended, or at once when the screen is closed.
            var msg = LobbySize.SetLive(_pendingSize);
            // Cleared before the loop, so a failure in showing the message can't apply it again.
            _pendingSize = -1;
            foreach (var u in new[] { _pause, _menu })
                if (u != null) { try { SetStatus(u, msg); RefreshStatic(u); } catch { } }
        }
        // Deferred slider changes are saved on the first frame without a drag.
        if (_prefsDirty && !dragging) { _prefsDirty = false; MelonPreferences.Save(); }
        // Clears both menus' status after six seconds.
        if (Time.unscaledTime - _statusAt > StatusSeconds)          // clear the status once it's shown a while
            foreach (var u in new[] { _pause, _menu })
                if (u?.Status != null && u.Status.text.Length > 0) u.Status.text = "";
        if (ui == null) return;
        // Keeps both size labels at the dropped value until it is applied.
        if (_pendingSize >= 0)      // keep the slider where the user dropped it until it applies
        {
            ui.SizeValue.text = _pendingSize.ToString();
            ui.LargeValue.text = _pendingSize.ToString();
        }
        if (Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + 1f;
            // Refreshes only while the main screen is open; the picker alone doesn't trigger it.
            if (ui.Screen.IsOpen)
            {
                RefreshStatic(ui);
                RefreshLists(ui, false);
                RefreshTabLabels(ui);
            }
        }
    }

    private static void DropStale()
    {
        // A destroyed menu is dropped and the reinjection count starts over.
        if (_pause != null && IsGone(_pause)) { _pause = null; _reinjects = 0; }
        if (_menu != null && IsGone(_menu)) { _menu = null; _reinjects = 0; }
        // Returns when both menus exist, before the ten-second mark, or after five reinjections.
        if (_pause != null && _menu != null || Time.unscaledTime < _nextStaleCheck || _reinjects >= 5) return;
        _nextStaleCheck = Time.unscaledTime + 10f;      // checked every ten seconds
        try
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            bool game = IsGameScene(scene);
            // Skips when this scene's menu exists, when the scene is neither a game scene nor
            // Menu, or when an injection is already running.
            if ((game ? _pause : _menu) != null || !(game || scene == "Menu") || _injecting[game ? 1 : 0]) return;
            _reinjects++;               // at most five tries
            _injecting[game ? 1 : 0] = true;
            MelonCoroutines.Start(InjectWhenReady(game));
        }
        catch { }
    }

    /// <summary>A destroyed screen (a save load rebuilt the main menu) shows up as a
    /// destroyed object even though this C# reference is still set.</summary>
    private static bool IsGone(Ui ui)
    {
        // Any error while checking counts as destroyed.
        try { return ui.Screen == null || ui.Screen.WasCollected || ui.Picker == null || ui.Picker.WasCollected; }
        catch { return true; }
    }

    /// <summary>
    /// The pause menu's copy is checked first; a screen with its picker open counts as visible.
    /// </summary>
    private static Ui? Visible()
    {
        foreach (var ui in new[] { _pause, _menu })
        {
            if (ui == null) continue;
            try { if (ui.Screen != null && (ui.Screen.IsOpen || ui.Picker.IsOpen)) return ui; } catch { }
        }
        return null;
    }

    /// <summary>Hides the lobby member grid while Host settings is open when it holds more than
    /// 41 active entries, and shows it again once the screen closes. Checked once a second.</summary>
    private static void HideBigLobbyGrid(bool screenOpen)
    {
        // The grid is shown again as soon as the screen closes, and checked at once on the next
        // open.
        try
        {
            if (!screenOpen)
            {
                if (_hiddenGrid != null)
                {
                    if (!_hiddenGrid.WasCollected) _hiddenGrid.SetActive(true);
                    _hiddenGrid = null;
                }
                _nextGridCheck = 0f;      // look again on the next open
                return;
            }
            if (_hiddenGrid != null || Time.unscaledTime < _nextGridCheck) return;
            _nextGridCheck = Time.unscaledTime + 1f;
            var grid = LobbySize.Grid;
            if (grid == null || grid.WasCollected || !grid.gameObject.activeInHierarchy) return;
            int active = 0;
            var tr = grid.transform;
            // Counts only children that are themselves active.
            for (int i = 0; i < tr.childCount; i++) if (tr.GetChild(i).gameObject.activeSelf) active++;
            if (active <= 41) return;
            _hiddenGrid = grid.gameObject;
            _hiddenGrid.SetActive(false);
        }
        catch { }
    }

    /// <summary>True when we're in a Steam lobby that isn't the one we host.</summary>
    private static bool InOthersLobby()
    {
        // Any error counts as not being in another lobby.
        try
        {
            var svc = HostLobby.Service();
            return svc != null && svc.IsInLobby && !HostLobby.TryGet(out _);      // not our lobby
        }
        catch { }
        return false;
    }

    /// <summary>IsServer, treated as false when it throws.</summary>
    private static bool SafeIsServer()
    {
        // Update uses this for the pause button, so a throw just hides it.
        try { return InstanceFinder.IsServer; } catch { return false; }
    }
}
