/*
 * Builds host settings screens out of copies of the game's own Settings screen. For each menu it
 * makes two copies: the main screen with five tab pages and a friend picker. The game's scripts
 * are stripped from both copies, and a few widgets are kept as templates for every row.
 * OnSceneLoaded starts a retrying coroutine that injects into the main menu or the pause menu.
 * Build then wires the copies, the tabs, the headers and a button under the game's Settings
 * button. Update runs every frame: it handles the hotkey, applies a dragged lobby size once the
 * mouse is released, and refreshes the open screen once a second. RefreshStatic recolours the
 * toggle buttons and RefreshLists rebuilds a list box, each only when its key string changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BiggerLobbies.Utils;
using FishNet;
using MelonLoader;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.UI;
using ScheduleOne.UI.MainMenu;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Host settings inside the game, built from copies of the game's own Settings screen so it
    /// looks and reacts like the vanilla menus.
    ///
    /// One screen serves the pause menu while you play and the main menu when the game opens,
    /// told apart by which scene is loaded. A "Host settings" button is added under the game's
    /// Settings button, and a key opens the screen while hosting.
    /// </summary>
    public static class HostSettingsMenu
    {
        /// <summary>
        /// The preference behind _key. Init reads it once, so a changed value only takes effect on
        /// the next Init.
        /// </summary>
        private static MelonPreferences_Entry<string> _keyEntry;
        internal static Key _key = Key.F6;

        /// <summary>One flag per menu (main, pause) while its injection coroutine runs.</summary>
        private static readonly bool[] _injecting = new bool[2];

        private static Ui _menu;
        private static Ui _pause;
        /// <summary>
        /// -1 means no dragged size is waiting. The SizeSlider listener sets it, and Update hands
        /// it to LobbySize.SetLive and resets it to -1. While it is 0 or more, RefreshStatic leaves
        /// both size sliders where the user put them.
        /// </summary>
        private static int _pendingSize = -1;
        /// <summary>When a dragged lobby size is applied, once the mouse button is released.</summary>
        private static float _applySizeAt;

        /// <summary>
        /// Unscaled time of the next once-a-second refresh in Update. Click handlers set it to 0 so
        /// the lists are redone on the next frame rather than up to a second later.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// Row geometry shared by every builder. Labels start at LabelX and controls at ControlX.
        /// RowH is the standard row height, and AvatarS is both the avatar size and the button
        /// height. NameX puts text just past the avatar: 12 + 28 + 12 = 52.
        /// </summary>
        private const float LabelX = 12f;
        private const float ControlX = 200f;
        private const float RowH = 36f;
        private const float AvatarS = 28f;
        private const float NameX = 52f;
        /// <summary>
        /// Playing and OnlineDot hold the same value; they are kept apart only by where they are
        /// used.
        /// </summary>
        private static readonly Color Accent = new Color(0.281f, 0.527f, 0.755f);
        private static readonly Color Grey = new Color(0.439f, 0.439f, 0.439f);
        private static readonly Color Muted = new Color(0.7f, 0.7f, 0.7f);
        private static readonly Color Playing = new Color(0.44f, 0.84f, 0.38f);
        private static readonly Color OnlineDot = new Color(0.44f, 0.84f, 0.38f);
        private static readonly Color Blocked = new Color(0.86f, 0.36f, 0.32f);

        /// <summary>
        /// Used for armed Confirm buttons, for the privacy-unrelated ban length button whose length
        /// is null when it is selected, and nowhere as a normal state colour.
        /// </summary>
        private static readonly Color Danger = new Color(0.7f, 0.22f, 0.2f); // matches the game's Join Game error red

        /// <summary>
        /// Length used for every new ban, both from the Players tab and from the picker. It starts
        /// null, and a ban length button is highlighted when its value equals this one.
        /// </summary>
        private static TimeSpan? _banLength;
        /// <summary>
        /// Set by the autosave interval sliders while they are dragged. Update saves the
        /// preferences once the mouse is up, and RefreshStatic stops pushing stored values into
        /// those sliders while this is set, so a drag is not undone.
        /// </summary>
        private static bool _prefsDirty;

        /// <summary>
        /// The game's "Circle" and "Vertical gradient" sprites, looked up by name in FindSprites.
        /// Without the circle, avatars get no presence dots; without the gradient, no bottom fade
        /// is drawn.
        /// </summary>
        private static Sprite _circle, _fade;
        private static float _nextSpriteSearch;

        /// <summary>
        /// HintRowH is the smallest hint row and HintPad the padding added under wrapped hint text.
        /// FooterH is the strip reserved at the bottom of the content for the status and credit,
        /// and also the default height of every Text.
        /// </summary>
        private const float HintRowH = 20f;
        private const float HintPad = 4f;
        private const float FooterH = 30f;
        private const float StatusSeconds = 6f;

        /// <summary>
        /// Time of the last SetStatus. It is shared by both menus, so a new status on one screen
        /// also delays the clearing of the other.
        /// </summary>
        private static float _statusAt;
        /// <summary>
        /// DropStale looks for a missing screen at most every ten seconds and starts at most five
        /// reinjections. The counter is reset to 0 whenever a held screen turns out to be
        /// destroyed.
        /// </summary>
        private static float _nextStaleCheck;
        private static int _reinjects;
        /// <summary>
        /// The lobby grid that HideBigLobbyGrid turned off, remembered so the same object is turned
        /// back on when the screen closes.
        /// </summary>
        private static GameObject _hiddenGrid;
        private static float _nextGridCheck;

        /// <summary>Game scripts left on the copied screens; every other ScheduleOne script is removed.</summary>
        private static readonly HashSet<string> KeepScripts = new HashSet<string>
        {
            "MenuScreen", "MonoState", "ButtonSound", "AudioSourceController", "CanvasGroupFader"
        };

        /// <summary>
        /// Page indexes follow TabNames: 0 Players, 1 Access, 2 Lobby, 3 Saving, 4 Experimental.
        /// BuildMain and Open address the pages by these numbers.
        /// </summary>
        private const int TabCount = 5;
        private static readonly string[] TabNames = { "Players", "Access", "Lobby", "Saving", "Experimental" };

        /// <summary>
        /// Must run before any key check in Update, since _key is only read from the preference
        /// here.
        /// </summary>
        public static void Init(MelonPreferences_Category cat)
        {
            _keyEntry = cat.CreateEntry("HostPanelKey", "F6", "Host settings key",
                "Key that opens Host settings while you host a save. The same screen is in the pause menu and the main menu.");
            // The text is trimmed and matched without regard to case, so " f7 " gives F7. Key.None
            // is refused, and so is a number string that parses to a value outside the enum, such
            // as "9999". Anything refused falls back to F6.
            if (!(Enum.TryParse(_keyEntry.Value?.Trim(), true, out _key) && _key != Key.None) || !Enum.IsDefined(typeof(Key), _key))
            {
                MelonLogger.Warning("HostPanelKey '" + _keyEntry.Value + "' isn't a key name; using F6");
                _key = Key.F6;
            }
        }

        /// <summary>
        /// Scene "Menu" injects into the main menu, using slot 0 of _injecting. "Main" and
        /// "Tutorial" inject into the pause menu, using slot 1. Any other scene does nothing. The
        /// old Ui for that menu is dropped first because its screens belonged to the scene that was
        /// unloaded.
        /// </summary>
        public static void OnSceneLoaded(string scene)
        {
            if (scene == "Menu" && !_injecting[0])
            {
                _menu = null;
                _injecting[0] = true;
                MelonCoroutines.Start(InjectWhenReady(false));
            }
            else if (IsGameScene(scene) && !_injecting[1])
            {
                // Cleared before the coroutine starts, so Update never uses a pause Ui from the
                // previous game scene.
                _pause = null;
                Whitelist.WarnIfEmpty();
                _injecting[1] = true;
                MelonCoroutines.Start(InjectWhenReady(true));
            }
        }

        /// <summary>
        /// The scenes where the pause menu exists and Host settings goes into it; DropStale uses
        /// the same test.
        /// </summary>
        private static bool IsGameScene(string scene) => scene == "Main" || scene == "Tutorial";

        /// <summary>
        /// C# allows no yield return inside a try that has a catch, so the retry loop with its
        /// catch is a separate iterator. This wrapper only adds the finally that frees the
        /// _injecting slot.
        /// </summary>
        private static IEnumerator InjectWhenReady(bool inGame)
        {
            try
            {
                foreach (var step in InjectLoop(inGame)) yield return step;
            }
            finally
            {
                // Runs when the loop succeeds, gives up or throws. That lets a later scene load or
                // DropStale start another attempt for this menu.
                _injecting[inGame ? 1 : 0] = false;
            }
        }

        /// <summary>
        /// Tries up to 120 times, once every half second of real time: about a minute. Real time is
        /// used so a paused game with a time scale of 0 does not stall the wait.
        /// </summary>
        private static IEnumerable<object> InjectLoop(bool inGame)
        {
            for (int i = 0; i < 120; i++)
            {
                // The wait comes before the first try, so injection never runs on the same frame
                // as the scene load.
                yield return new WaitForSecondsRealtime(0.5f);
                Ui ui;
                try
                {
                    ui = inGame ? InjectPause() : InjectMainMenu();
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Couldn't add Host settings to the {(inGame ? "pause" : "main")} menu: {e}");
                    yield break;
                }
                // Null means the game's screens are not there yet, so it tries again. An exception
                // ends the attempts instead, since a changed layout would fail every time.
                if (ui == null) continue;
                if (inGame) _pause = ui; else _menu = ui;
                Log.Info("Host settings added to the " + (inGame ? "pause" : "main") + " menu");
                yield break;
            }
        }

        /// <summary>
        /// Searches every MenuScreen, inactive ones included, for "Home" with a Bank/Panel child
        /// that holds its buttons, and for "Settings" with a SettingsScreen component. It returns
        /// null until both are found.
        /// </summary>
        private static Ui InjectMainMenu()
        {
            MenuScreen home = null;
            GameObject settings = null;
            foreach (var screen in UnityEngine.Object.FindObjectsOfType<MenuScreen>(true))
            {
                // If several screens match, the last one found wins.
                if (screen.name == "Home" && screen.transform.Find("Bank/Panel") != null) home = screen;
                if (screen.name == "Settings" && screen.GetComponent<SettingsScreen>() != null) settings = screen.gameObject;
            }
            if (home == null || settings == null) return null;
            return Build(home, settings, home.transform.Find("Bank/Panel"), false);
        }

        /// <summary>
        /// In game, the pieces are found by fixed paths under the pause menu's Container. Any one
        /// of them missing returns null, which makes InjectLoop try again.
        /// </summary>
        private static Ui InjectPause()
        {
            var pause = PauseMenu.Instance;
            if (pause == null || pause.Container == null) return null;
            // The main menu screen, which becomes the PreviousScreen of the host screen so Back
            // returns to it.
            var home = pause.Container.Find("Menu")?.GetComponent<MenuScreen>();
            var settings = pause.Container.Find("SettingsScreen_Ingame")?.gameObject;
            var panel = pause.Container.Find("Menu/Bank/Panel");
            if (home == null || settings == null || panel == null) return null;
            return Build(home, settings, panel, true);
        }

        /// <summary>
        /// The order matters. RemoveOld clears leftovers from an earlier injection into the same
        /// hierarchy. The main copy must be cloned first because it fills the templates that
        /// BuildMain uses. SetupTabs needs the pages from BuildMain. Header needs the tab count to
        /// place the status text.
        /// </summary>
        private static Ui Build(MenuScreen home, GameObject settings, Transform panel, bool inGame)
        {
            // Uses the Settings screen's parent, where the copies are placed, and the button
            // panel, where the menu button goes.
            RemoveOld(settings.transform.parent, panel);
            var ui = new Ui { InGame = inGame };
            ui.Screen = CloneScreen(settings, home, "Host settings", ui, true);
            // The picker gets the main screen as PreviousScreen, so its Back returns to Host
            // settings. It keeps no templates and so gets no tabs.
            ui.Picker = CloneScreen(settings, ui.Screen, "Add from friends", ui, false);
            ui.PickerTitle = ui.Picker.transform.Find("Title").GetComponent<TextMeshProUGUI>();
            BuildMain(ui);
            // Runs before Header, which checks ui.Tabs.Count to choose between footer and title
            // placement for the status.
            SetupTabs(ui);
            Header(ui, ui.Screen, () => ui.Screen.Close(), true);
            Header(ui, ui.Picker, () => ui.Picker.Close(), false);
            // Both copies are woken now if their parent is active. Otherwise Open and OpenPicker
            // wake them later.
            ActivateOnce(ui, false);
            ActivateOnce(ui, true);
            // Added last, so a failure in any earlier step leaves no button that opens a
            // half-built screen.
            AddMenuButton(ui, panel);
            return ui;
        }

        /// <summary>Turns a copied screen on once and back off, so its components wake before first use.</summary>
        private static void ActivateOnce(Ui ui, bool picker)
        {
            // Each copy is woken only once per Ui.
            if (picker ? ui.PickerAwake : ui.ScreenAwake) return;
            var screen = picker ? ui.Picker : ui.Screen;
            var parent = screen.transform.parent;
            // While the parent is inactive, turning the copy on would not wake its components. The
            // flag stays false, so a later call can still do it.
            if (parent != null && !parent.gameObject.activeInHierarchy) return;
            screen.gameObject.SetActive(true);
            // A screen that is already open is left on; any other is turned off again.
            if (!screen.IsOpen) screen.gameObject.SetActive(false);
            if (picker) ui.PickerAwake = true; else ui.ScreenAwake = true;
        }

        /// <summary>Copies the game's Settings screen, empties it and keeps its parts as templates.</summary>
        private static MenuScreen CloneScreen(GameObject settings, MenuScreen previous, string title, Ui ui, bool keepTemplates)
        {
            // The source is switched off before copying, so the copy is created inactive and none
            // of its scripts wake while the game's own components are still on it. The source's
            // own state is then restored.
            bool wasActive = settings.activeSelf;
            settings.SetActive(false);
            var go = UnityEngine.Object.Instantiate(settings, settings.transform.parent);
            settings.SetActive(wasActive);
            go.name = "BiggerLobbies " + title;

            var source = go.GetComponent<SettingsScreen>();
            // Read before SettingsScreen is destroyed, then given to the new MenuScreen.
            int exitPriority = source != null ? source.ExitInputPriority : 0;
            var toggles = new List<Toggle>();
            // Only the main copy collects the category toggles; the picker's tabBar stays null, so
            // it keeps no tab bar.
            if (keepTemplates && source != null && source.Categories != null)
            {
                foreach (var category in source.Categories)
                {
                    var toggle = category?.Toggle;
                    if (toggle != null) toggles.Add(toggle);
                }
            }
            // With fewer than four categories, no tab bar is used and SetupTabs falls back to one
            // long page.
            var tabBar = toggles.Count >= 4 ? toggles[0].transform.parent : null;
            // DestroyImmediate, so Strip and GetComponent calls further down no longer see it.
            if (source != null) UnityEngine.Object.DestroyImmediate(source);

            // Every copy is 760 by 580, whatever size the game's screen was.
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(760f, 580f);
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var child = go.transform.GetChild(i);
                // Background, Title and Content stay, along with whichever child contains the tab
                // bar. The loops run backwards because destroying a child shifts the indexes of
                // later ones.
                if (child.name == "Background" || child.name == "Title" || child.name == "Content") continue;
                if (tabBar != null && tabBar.IsChildOf(child)) continue;
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            go.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;

            var content = go.transform.Find("Content");
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i);
                if (child.name != "Controls") UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            // Raises the bottom of Content by FooterH (30) on the main copy, leaving a strip for
            // the status and credit texts that Header adds.
            if (keepTemplates)
            {
                var contentRt = content.GetComponent<RectTransform>();
                contentRt.offsetMin = new Vector2(contentRt.offsetMin.x, contentRt.offsetMin.y + FooterH);
            }
            var controls = content.Find("Controls");
            controls.gameObject.SetActive(true);
            // A missing path throws here. InjectLoop catches it, logs it and stops trying.
            var layout = controls.Find("ControlsPanel/Scroll View/Viewport/Vertical Layout").GetComponent<RectTransform>();
            var vlg = layout.GetComponent<VerticalLayoutGroup>();
            if (vlg != null)
            {
                vlg.spacing = 4f;
                vlg.padding = new RectOffset(20, 20, 16, 40);
                vlg.childAlignment = TextAnchor.UpperLeft;
            }

            // Keeps exactly TabCount toggles. With seven categories, indexes 6 and 5 are
            // destroyed. With four, the fourth is copied once and placed last.
            if (tabBar != null)
            {
                for (int i = toggles.Count - 1; i >= TabCount; i--) UnityEngine.Object.DestroyImmediate(toggles[i].gameObject);
                for (int i = 0; i < Math.Min(TabCount, toggles.Count); i++) ui.Tabs.Add(toggles[i]);
                // Copies are made from the previous last tab and inherit its toggle group and
                // look; SetupTabs relabels and rewires every tab.
                while (ui.Tabs.Count < TabCount)
                {
                    var last = ui.Tabs[ui.Tabs.Count - 1];
                    var copy = UnityEngine.Object.Instantiate(last.gameObject, last.transform.parent);
                    copy.transform.SetAsLastSibling();
                    ui.Tabs.Add(copy.GetComponent<Toggle>());
                }
            }

            if (keepTemplates)
            {
                // Templates are copied into an inactive holder before the layout is emptied. They
                // never render, but they remain available for Instantiate.
                var holder = new GameObject("Templates");
                holder.SetActive(false);
                holder.transform.SetParent(go.transform, false);
                // Missing templates make Keep throw, which aborts this injection.
                ui.LabelT = Keep(layout.Find("SettingsLabel"), holder);
                ui.TextT = Keep(layout.Find("SettingsSlider/Label"), holder);
                ui.ButtonT = Keep(layout.Find("BindingLabel/RestoreDefault"), holder);
                ui.SliderT = Keep(layout.Find("SettingsSlider"), holder);
            }
            // The layout is emptied last, after the templates were taken from it.
            for (int i = layout.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(layout.GetChild(i).gameObject);

            // Strip runs before the MenuScreen is added, so the new component is never the one it
            // removes.
            Strip(go);
            var screen = go.AddComponent<MenuScreen>();
            // Reuses the copy's own CanvasGroup and MonoState, which Strip keeps.
            screen.Group = go.GetComponent<CanvasGroup>();
            screen.State = go.GetComponent<ScheduleOne.State.MonoState>();
            screen.PreviousScreen = previous;
            screen.ExitInputPriority = exitPriority;

            if (keepTemplates) ui.Layout = layout; else ui.PickerLayout = layout;
            // Usable row width is the viewport width minus the layout's 20 + 20 side padding. NaN
            // or less than 400 is replaced with 680. Each CloneScreen call overwrites RowW, so the
            // picker's value is the one that stays.
            float width = layout.parent.GetComponent<RectTransform>().rect.width - 40f;
            ui.RowW = float.IsNaN(width) || width < 400f ? 680f : width;
            return screen;
        }

        private static GameObject Keep(Transform t, GameObject holder)
        {
            // The message is logged by InjectLoop, which then stops retrying.
            if (t == null) throw new Exception("settings screen layout changed; a template is missing");
            var copy = UnityEngine.Object.Instantiate(t.gameObject, holder.transform);
            copy.SetActive(true);
            return copy;
        }

        /// <summary>Removes the game's behaviour from a copied screen, keeping only its look and sounds.</summary>
        private static void Strip(GameObject go)
        {
            // Collected once and walked backwards. Entries destroyed meanwhile show as null and
            // are skipped.
            var scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = scripts.Length - 1; i >= 0; i--)
            {
                var script = scripts[i];
                if (script == null) continue;
                var (ns, typeName) = Shim.TypeOf(script);
                // Only game scripts are removed, plain or Il2Cpp-prefixed. Unity UI and
                // TextMeshPro components keep the look, and KeepScripts keeps screen state, sounds
                // and fading.
                if (!ns.StartsWith("ScheduleOne") && !ns.StartsWith("Il2CppScheduleOne")) continue;
                if (KeepScripts.Contains(typeName)) continue;
                UnityEngine.Object.DestroyImmediate(script);
            }
            // Selection frames copied from the Settings screen would otherwise stay lit on the new
            // rows.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t.name == "Selected Frame" || t.name == "SelectedFrame") t.gameObject.SetActive(false);
            // New event objects drop every listener the copies carried, persistent ones included,
            // so old clicks and slider moves reach nothing.
            foreach (var b in go.GetComponentsInChildren<Button>(true)) b.onClick = new Button.ButtonClickedEvent();
            foreach (var s in go.GetComponentsInChildren<Slider>(true)) s.onValueChanged = new Slider.SliderEvent();
        }

        /// <summary>Removes buttons and screens left from an earlier visit to the same menu.</summary>
        private static void RemoveOld(Transform screens, Transform panel)
        {
            // step is one button's height plus the panel's spacing, or 2 when there is no layout
            // group. It matches the step ShowMenuButton adds.
            int removed = 0;
            float step = 0f;
            var settingsButton = panel.Find("Settings");
            if (settingsButton != null)
            {
                var vlg = panel.GetComponent<VerticalLayoutGroup>();
                // No Settings button means step stays 0 and the panel is not resized.
                step = settingsButton.GetComponent<RectTransform>().rect.height + (vlg != null ? vlg.spacing : 2f);
            }
            for (int i = panel.childCount - 1; i >= 0; i--)
            {
                var child = panel.GetChild(i);
                if (child.name != "HostSettings") continue;
                // Only leftover buttons that were visible had grown the panel, so only those are
                // counted for shrinking.
                if (child.gameObject.activeSelf) removed++;
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            for (int i = screens.childCount - 1; i >= 0; i--)
            {
                var child = screens.GetChild(i);
                // Removes both copies left from an earlier Build; their names carry this prefix
                // from CloneScreen.
                if (child.name.StartsWith("BiggerLobbies ")) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            // Undoes ShowMenuButton's growth. With step 40, one leftover and a pivot of 0.5, the
            // height loses 40 and the panel moves up 20, so its top edge stays where it was.
            if (removed > 0 && step > 0f)
            {
                var panelRt = panel.GetComponent<RectTransform>();
                float shrink = step * removed;
                panelRt.sizeDelta = new Vector2(panelRt.sizeDelta.x, panelRt.sizeDelta.y - shrink);
                panelRt.anchoredPosition = new Vector2(panelRt.anchoredPosition.x, panelRt.anchoredPosition.y + (1f - panelRt.pivot.y) * shrink);
                Log.Info($"Removed {removed} leftover Host settings button(s) from an earlier visit to this menu");
            }
        }

        private static void AddMenuButton(Ui ui, Transform panel)
        {
            // Without a Settings button there is nothing to copy, so the screen is still built and
            // only the hotkey opens it.
            var settingsButton = panel.Find("Settings");
            if (settingsButton == null)
            {
                MelonLogger.Warning("No Settings button to copy; Host settings is only on the " + _key + " key");
                return;
            }
            // Placed directly under the Settings button; the panel's layout group positions it.
            var copy = UnityEngine.Object.Instantiate(settingsButton.gameObject, panel);
            copy.name = "HostSettings";
            copy.transform.SetSiblingIndex(settingsButton.GetSiblingIndex() + 1);
            foreach (var t in copy.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.text == "Settings") t.text = "Host settings";
            var button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Open(ui));
            // Only click and submit entries are removed, so nothing but the new onClick responds.
            // Other entries, such as hover sounds, stay.
            var trigger = copy.GetComponent<EventTrigger>();
            if (trigger != null)
            {
                for (int i = trigger.triggers.Count - 1; i >= 0; i--)
                {
                    var id = trigger.triggers[i].eventID;
                    if (id == EventTriggerType.PointerClick || id == EventTriggerType.Submit) trigger.triggers.RemoveAt(i);
                }
            }
            // The panel's current height and position are the baseline, so ShowMenuButton sets
            // absolute values and repeated calls never add up.
            ui.Panel = panel.GetComponent<RectTransform>();
            var buttonRt = settingsButton.GetComponent<RectTransform>();
            var vlg = panel.GetComponent<VerticalLayoutGroup>();
            ui.ButtonStep = buttonRt.rect.height + (vlg != null ? vlg.spacing : 2f);
            ui.PanelH0 = ui.Panel.sizeDelta.y;
            ui.PanelY0 = ui.Panel.anchoredPosition.y;
            ui.MenuButton = copy;
            // Forced false so the next call actually shows the button and grows the panel.
            ui.ButtonShown = false;
            ShowMenuButton(ui, true);
        }

        /// <summary>Shows or hides the menu button, growing the button panel by one step for it.</summary>
        private static void ShowMenuButton(Ui ui, bool show)
        {
            // Returns early when nothing changes, so Update can call this every frame.
            if (ui.MenuButton == null || ui.Panel == null || ui.ButtonShown == show) return;
            ui.ButtonShown = show;
            ui.MenuButton.SetActive(show);
            float extra = show ? ui.ButtonStep : 0f;
            // Height is baseline plus one step while shown. The position shifts down by (1 -
            // pivot.y) × extra, which keeps the top edge fixed: with pivot 0 and step 40, the
            // panel moves down 40 while growing by 40.
            ui.Panel.sizeDelta = new Vector2(ui.Panel.sizeDelta.x, ui.PanelH0 + extra);
            ui.Panel.anchoredPosition = new Vector2(ui.Panel.anchoredPosition.x, ui.PanelY0 - (1f - ui.Panel.pivot.y) * extra);
        }

        private static RectTransform Row(Ui ui, Transform parent, float h)
        {
            // Anchored top-left with a fixed size. The parent Box's layout group stacks it and
            // never resizes it.
            var node = new GameObject("Row");
            var rt = node.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ui.RowW, h);
            return rt;
        }

        /// <summary>A vertical stack that grows to fit its rows; a card also gets a faint rounded background.</summary>
        private static RectTransform Box(Ui ui, Transform parent, bool card = false)
        {
            // Pages, cards and list boxes are all built with this. Clear skips the child named
            // "Bg", so a card keeps its fill when rebuilt.
            var node = new GameObject(card ? "Card" : "Box");
            var rt = node.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ui.RowW, 0f);
            if (card)
            {
                var bg = new GameObject("Bg");
                var bgRt = bg.AddComponent<RectTransform>();
                bgRt.SetParent(rt, false);
                bgRt.anchorMin = Vector2.zero;
                bgRt.anchorMax = Vector2.one;
                bgRt.offsetMin = Vector2.zero;
                bgRt.offsetMax = Vector2.zero;
                // ignoreLayout keeps the fill out of the stacking, so it stretches under the rows
                // instead of taking a slot.
                bg.AddComponent<LayoutElement>().ignoreLayout = true;
                var img = bg.AddComponent<Image>();
                var sample = ui.ButtonT.GetComponent<Image>();
                if (sample != null) { img.sprite = sample.sprite; img.type = sample.type; img.pixelsPerUnitMultiplier = sample.pixelsPerUnitMultiplier; }
                img.color = new Color(1f, 1f, 1f, 0.035f);
                img.raycastTarget = false;
            }
            // The group places rows but does not size them, so each row keeps its own height. The
            // fitter then sets the box height to the total: a card with three 36-high rows is 4 +
            // 108 + 4 = 116.
            var group = node.AddComponent<VerticalLayoutGroup>();
            group.spacing = card ? 0 : 4;
            group.childControlWidth = false;
            group.childControlHeight = false;
            if (card) group.padding = new RectOffset(0, 0, 4, 4);
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            // Only the height is fitted; the width stays RowW.
            var fitter = node.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rt;
        }

        private static void Place(RectTransform rt, float x, float w, float h)
        {
            // Anchored to the left edge at mid height, so y = 0 centres a part in its row and x is
            // measured from the row's left edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static TextMeshProUGUI Text(Ui ui, Transform row, string s, float x, float w, Color? color = null, float size = 14f, bool plain = false)
        {
            var node = UnityEngine.Object.Instantiate(ui.TextT, row);
            node.name = "Text";
            var t = node.GetComponent<TextMeshProUGUI>();
            // Every text is FooterH (30) high unless resized later, as WrapFit and WrapCompareLine
            // do.
            Place(node.GetComponent<RectTransform>(), x, w, FooterH);
            // Names and reasons are passed with plain = true, so tags in them show as typed
            // instead of being rendered.
            t.richText = !plain;
            t.text = s;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            if (color.HasValue) t.color = color.Value;
            return t;
        }

        /// <summary>
        /// Also treats a sprite whose native object was collected as gone.
        /// </summary>
        private static bool Gone(Sprite s) => s == null || s.WasCollected;

        /// <summary>Looks up the game's circle and gradient sprites, at most every five seconds.</summary>
        private static void FindSprites()
        {
            // Returns at once when both sprites are already held, so the scan below only runs
            // while one is missing.
            if (!Gone(_circle) && !Gone(_fade)) return;
            if (Time.realtimeSinceStartup < _nextSpriteSearch) return;
            // A failed search is retried at most every five seconds; Avatar calls this for every
            // row.
            _nextSpriteSearch = Time.realtimeSinceStartup + 5f;
            if (Gone(_circle)) _circle = null;
            if (Gone(_fade)) _fade = null;
            // Searches all loaded sprites, including ones not on screen, and stops as soon as both
            // are found.
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite == null) continue;
                if (_circle == null && sprite.name == "Circle") _circle = sprite;
                if (_fade == null && sprite.name == "Vertical gradient") _fade = sprite;
                if (_circle != null && _fade != null) return;
            }
        }

        private static TextMeshProUGUI Section(Ui ui, Transform parent, string s, out RectTransform row, bool first = false)
        {
            // Every section after the first starts with a 16-high spacer.
            if (!first) Spacer(ui, parent, 16f);
            row = Row(ui, parent, AvatarS);
            row.name = "Section " + s;
            // The heading uses the game's settings label style. The row is returned through out,
            // so callers can put a right-aligned button beside the heading.
            var node = UnityEngine.Object.Instantiate(ui.LabelT, row);
            node.name = "Heading";
            Place(node.GetComponent<RectTransform>(), 10f, 360f, AvatarS);
            var t = node.GetComponent<TextMeshProUGUI>();
            t.text = s;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return t;
        }

        /// <summary>
        /// A count of 3 gives the name, two spaces and a grey 3. A count of 0 or less gives the
        /// name alone.
        /// </summary>
        private static string Heading(string name, int count)
            => count > 0 ? $"{name}  <color=#8C8C8C>{count}</color>" : name;

        private static Button Btn(Ui ui, Transform row, string label, float x, float w, Action onClick)
        {
            // Every button is a copy of the game's Restore Default button, AvatarS (28) high.
            var node = UnityEngine.Object.Instantiate(ui.ButtonT, row);
            node.name = "Button " + label;
            Place(node.GetComponent<RectTransform>(), x, w, AvatarS);
            var text = node.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                text.text = label;
                text.enableWordWrapping = false;
                text.fontSize = 14f;
            }
            var button = node.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            // A failing action is logged under the button's label and goes no further than this
            // listener.
            button.onClick.AddListener(() =>
            {
                try { onClick(); }
                catch (Exception e) { MelonLogger.Error($"Host settings button '{label}' failed: {e}"); }
            });
            return button;
        }

        /// <summary>
        /// x = RowW - fromRight - w. With RowW 680, Delete (0, 100) starts at 580 and Load (108,
        /// 100) at 472, leaving an 8 gap between them.
        /// </summary>
        private static Button RightBtn(Ui ui, Transform row, string label, float fromRight, float w, Action onClick)
            => Btn(ui, row, label, ui.RowW - fromRight - w, w, onClick);

        private static void SetLabel(Button b, string s)
        {
            var t = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.text = s;
        }

        private static void Highlight(Button b, bool on)
        {
            // The selected colour is set as well, so a button that keeps focus after a click still
            // shows the state colour.
            var c = b.colors;
            c.normalColor = on ? Accent : Grey;
            c.selectedColor = c.normalColor;
            b.colors = c;
        }

        /// <summary>Relabels a button and greys it out in the accent colour.</summary>
        private static void Done(Button b, string label)
        {
            SetLabel(b, label);
            var c = b.colors;
            // A disabled button shows disabledColor, so the button reads as done in the accent
            // colour rather than greyed.
            c.disabledColor = Accent;
            b.colors = c;
            b.interactable = false;
        }

        /// <summary>
        /// Inside a Box with spacing 4, a row of height h adds h + 4 to the gap, so Spacer() adds 4
        /// and Spacer(4) adds 8.
        /// </summary>
        private static void Spacer(Ui ui, Transform parent, float h = 0f) => Row(ui, parent, h).name = "Spacer";

        /// <summary>A muted note on its own row, which grows to fit the wrapped text.</summary>
        private static TextMeshProUGUI Hint(Ui ui, Transform parent, string s, float x = ControlX)
        {
            // Starts at the minimum height; WrapFit grows it to the wrapped text.
            var row = Row(ui, parent, HintRowH);
            row.name = "Hint";
            var t = Text(ui, row, s, x, ui.RowW - x, Muted, 12f);
            WrapFit(t, row, HintRowH, HintPad);
            // Stores the text as it was fitted, so FitHints only refits hints whose text has
            // changed since.
            ui.Hints.Add((t, row, s));
            return t;
        }

        /// <summary>Wraps a text and sizes its row to fit. True when the row height changed.</summary>
        private static bool WrapFit(TextMeshProUGUI t, RectTransform row, float minRowH, float pad)
        {
            // Called with the text's current width, which the caller set; only the height changes.
            t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Overflow;
            var rt = t.rectTransform;
            float w = rt.sizeDelta.x;
            // Empty text measures 0 and keeps the minimum row height.
            float h = string.IsNullOrEmpty(t.text) ? 0f : t.GetPreferredValues(t.text, w, 0f).y;
            rt.sizeDelta = new Vector2(w, Mathf.Max(h, 18f));
            // Text 33.6 high with pad 4 needs ceil(33.6) + 4 = 38, more than 20, so the row
            // becomes 38. The text box itself never goes below 18.
            float rowH = Mathf.Max(minRowH, Mathf.Ceil(h) + pad);
            if (Mathf.Approximately(row.sizeDelta.y, rowH)) return false;
            row.sizeDelta = new Vector2(row.sizeDelta.x, rowH);
            return true;
        }

        /// <summary>Lets the save comparison line wrap, growing the row and keeping the other parts centred.</summary>
        private static void WrapCompareLine(RectTransform row, TextMeshProUGUI line)
        {
            try
            {
                // One line is measured with "A" before wrapping is turned on, so the extra height
                // is exactly what the wrapping adds.
                var rt = line.rectTransform;
                float w = rt.sizeDelta.x;
                float oneLine = line.GetPreferredValues("A", w, 0f).y;
                line.enableWordWrapping = true;
                line.overflowMode = TextOverflowModes.Overflow;
                float wrapped = line.GetPreferredValues(line.text, w, 0f).y;
                // A line that fits on one line gives 0, and the row is left alone.
                float extra = Mathf.Ceil(Mathf.Max(0f, wrapped - oneLine));
                if (extra <= 0f) return;
                row.sizeDelta = new Vector2(row.sizeDelta.x, row.sizeDelta.y + extra);
                // The row grows downward from its top pivot, so its centre drops by extra / 2.
                // Parts anchored at mid height are moved up by the same amount, keeping their
                // distance from the top.
                for (int i = 0; i < row.childCount; i++)
                {
                    var child = row.GetChild(i).GetComponent<RectTransform>();
                    if (child == null || child == rt) continue;
                    if (Mathf.Approximately(child.anchorMin.y, 0.5f) && Mathf.Approximately(child.anchorMax.y, 0.5f))
                        child.anchoredPosition += new Vector2(0f, extra / 2f);
                }
                // Keeps the top of the first line where it was. With oneLine 14, wrapped 28 and y
                // -24, top = -24 + 7 + 7 = -10 and the new y is -10 - 14 = -24.
                float top = rt.anchoredPosition.y + oneLine / 2f + extra / 2f;
                rt.sizeDelta = new Vector2(w, wrapped);
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, top - wrapped / 2f);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Couldn't wrap the save comparison line: " + e.Message);
            }
        }

        /// <summary>Refits hints whose text changed since last time, and relays the page if any row moved.</summary>
        private static void FitHints(Ui ui)
        {
            // Called at the end of RefreshStatic, after the hint texts have been set for this
            // pass.
            bool changed = false;
            for (int i = 0; i < ui.Hints.Count; i++)
            {
                var (text, row, last) = ui.Hints[i];
                // Hints whose text was destroyed or did not change are skipped.
                if (text == null || text.WasCollected || text.text == last) continue;
                changed |= WrapFit(text, row, HintRowH, HintPad);
                ui.Hints[i] = (text, row, text.text);
            }
            // Only the current tab is relaid out; other pages are laid out when ShowTab shows
            // them.
            if (changed) RelayoutPage(ui, ui.Tab);
        }

        /// <summary>Reuses the settings screen's category toggles as tabs, one per page.</summary>
        private static void SetupTabs(Ui ui)
        {
            // Without the game's tab bar every page is shown as one long page.
            if (ui.Tabs.Count < TabCount)
            {
                foreach (var page in ui.Pages) page.SetActive(true);
                MelonLogger.Warning("Host settings: the game's tab bar wasn't found; showing one long page");
                return;
            }

            // Tab i shows page i, so TabNames, ui.Tabs and ui.Pages share indexes.
            for (int i = 0; i < TabCount; i++)
            {
                // A copy of the loop counter, so each listener keeps its own index.
                var idx = i;
                var t = ui.Tabs[i];
                t.gameObject.name = "Tab " + TabNames[i];
                t.gameObject.SetActive(true);
                t.interactable = true;
                var lab = t.GetComponentInChildren<TextMeshProUGUI>(true);
                if (lab != null) { lab.text = TabNames[i]; lab.enableWordWrapping = false; lab.overflowMode = TextOverflowModes.Overflow; }
                ui.TabLabels.Add(lab);
                t.onValueChanged = new Toggle.ToggleEvent();
                // Only reacts to a toggle turning on, so the previous tab switching off does not
                // reopen it.
                t.onValueChanged.AddListener((on) => { if (on) ShowTab(ui, idx); });
                if (Log.Verbose)
                {
                    var rt = t.GetComponent<RectTransform>();
                    Log.Info($"[diag] tab {i} '{TabNames[i]}': active={t.gameObject.activeInHierarchy} interactable={t.interactable} group={t.group != null} pos={rt.anchoredPosition} size={rt.rect.size} parent={t.transform.parent?.name}");
                }
            }

            // Starts on Players; Open later picks the tab for the menu it belongs to.
            ShowTab(ui, 0);
        }

        private static void ShowTab(Ui ui, int i)
        {
            ui.Tab = i;
            // Without tabs every page stays visible, as in the fallback of SetupTabs.
            for (int k = 0; k < ui.Pages.Count; k++) ui.Pages[k].SetActive(ui.Tabs.Count < TabCount || k == i);
            // Set without notifying, so this does not call ShowTab again through the listeners.
            for (int k = 0; k < ui.Tabs.Count; k++) ui.Tabs[k].SetIsOnWithoutNotify(k == i);
            RelayoutPage(ui, i);
            // Settle the layout once more next frame.
            MelonCoroutines.Start(RelayoutNextFrame(ui, i));
            // Each tab change starts at the top of the scroll view.
            var sr = ui.Layout.GetComponentInParent<ScrollRect>();
            if (sr != null) sr.verticalNormalizedPosition = 1f; // start each tab at the top
        }

        private static void RelayoutPage(Ui ui, int i)
        {
            try
            {
                // An index outside the pages does nothing. Any layout exception is swallowed, so a
                // refresh never fails because of it.
                if (i < 0 || i >= ui.Pages.Count) return;
                var page = ui.Pages[i].GetComponent<RectTransform>();
                var groups = page.GetComponentsInChildren<LayoutGroup>(true);
                // GetComponentsInChildren lists parents before their children, so walking
                // backwards rebuilds nested groups before the groups that hold them. The page and
                // then the scroll layout come last.
                for (int k = groups.Length - 1; k >= 0; k--)
                {
                    var rt = groups[k].GetComponent<RectTransform>();
                    if (rt != null && rt != page) LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(page);
                LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
            }
            catch { }
        }

        /// <summary>
        /// Waits one frame and skips the rebuild if the user has already moved to another tab.
        /// </summary>
        private static IEnumerator RelayoutNextFrame(Ui ui, int i)
        {
            yield return null;
            if (ui.Tab == i) RelayoutPage(ui, i);
        }

        private static void RefreshTabLabels(Ui ui)
        {
            // Only the Players label changes, to "Players 3" while three players are listed. The
            // count comes from the last RefreshLists.
            if (ui.TabLabels.Count < TabCount) return;
            int players = ui.PlayerCount;
            if (ui.TabLabels[0] != null) ui.TabLabels[0].text = players > 0 ? $"Players {players}" : "Players";
        }

        private static void MiniAvatar(Transform row, ulong steamId, float x)
        {
            // A 24-square avatar for crew and taken rows. Callers space them 20 apart, so they
            // overlap by 4.
            var node = new GameObject("Mini");
            var rt = node.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            Place(rt, x, 24f, 24f);
            var img = node.AddComponent<RawImage>();
            img.raycastTarget = false;
            Avatars.Show(img, steamId);
        }

        // ---------------------------------------------------------------- screen

        /// <summary>A Steam avatar at the start of a row, with an optional presence dot in its corner.</summary>
        private static void Avatar(Transform row, ulong steamId, Color? dot)
        {
            var node = new GameObject("Avatar");
            var rt = node.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            Place(rt, LabelX, AvatarS, AvatarS);
            var img = node.AddComponent<RawImage>();
            img.raycastTarget = false;
            Avatars.Show(img, steamId);
            // Looked up here because rows are built long after BuildMain; without the circle the
            // avatar has no dot.
            FindSprites();
            if (dot == null || Gone(_circle)) return;
            // A dark 16 disc is made first and the coloured 11 disc after, so the colour sits on
            // top with a ring around it. Both are centred 3 in from the avatar's bottom-right
            // corner.
            foreach (var (s, col) in new[] { (16f, new Color(0.1f, 0.1f, 0.1f)), (11f, dot.Value) })
            {
                var d = new GameObject("Dot");
                var drt = d.AddComponent<RectTransform>();
                drt.SetParent(rt, false);
                drt.anchorMin = drt.anchorMax = new Vector2(1f, 0f);
                drt.pivot = new Vector2(0.5f, 0.5f);
                drt.anchoredPosition = new Vector2(-3f, 3f);
                drt.sizeDelta = new Vector2(s, s);
                var im = d.AddComponent<Image>();
                im.sprite = _circle;
                im.color = col;
                im.raycastTarget = false;
            }
        }

        private static Color? DotFor(ulong id)
        {
            // A ban is checked first, so a banned friend shows red even while playing. Offline and
            // any other state give no dot.
            if (BanList.IsBanned(id)) return Blocked;
            return Friends.StateOf(id) switch
            {
                Friends.Presence.Playing => Playing,
                Friends.Presence.Online => OnlineDot,
                _ => null
            };
        }

        private static void Header(Ui ui, MenuScreen screen, Action back, bool main)
        {
            // Back sits in the top left corner of the card.
            var backBtn = Btn(ui, screen.transform, "Back", 0, 88, back);
            var backRt = backBtn.GetComponent<RectTransform>();
            backRt.anchorMin = backRt.anchorMax = new Vector2(0, 1);
            backRt.pivot = new Vector2(0, 0.5f);
            backRt.anchoredPosition = new Vector2(20, -32);
            backRt.sizeDelta = new Vector2(88, AvatarS);
            // Back and × belong to the screen itself, not the scroll layout, so they do not
            // scroll. × closes both copies and, in game, resumes play.
            var closeBtn = Btn(ui, screen.transform, "×", 0, RowH, () => CloseAll(ui));
            var closeRt = closeBtn.GetComponent<RectTransform>();
            closeRt.anchorMin = closeRt.anchorMax = new Vector2(1, 1);
            closeRt.pivot = new Vector2(1, 0.5f);
            closeRt.anchoredPosition = new Vector2(-20, -32);
            closeRt.sizeDelta = new Vector2(RowH, AvatarS);
            var close = closeBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (close != null) { close.fontSize = 22; close.fontStyle = FontStyles.Normal; }
            var titleRt = screen.transform.Find("Title").GetComponent<RectTransform>();
            // The title is moved down to the same height as Back and ×, so the three sit on one
            // line.
            titleRt.anchoredPosition = new Vector2(titleRt.anchoredPosition.x, -28);
            // Status is for finished actions (removed, banned, saved). With tabs it sits in the footer
            // beside the credit; otherwise under the title.
            var statusText = UnityEngine.Object.Instantiate(ui.TextT, screen.transform);
            statusText.name = "Status";
            var statusRt = statusText.GetComponent<RectTransform>();
            // The footer position is only used on the main copy with a tab bar, in the strip that
            // CloneScreen kept free. It puts the status on the right and the credit on the left.
            if (main && ui.Tabs.Count >= TabCount)
            {
                statusRt.anchorMin = statusRt.anchorMax = new Vector2(1f, 0f);
                statusRt.pivot = new Vector2(1, 0.5f);
                statusRt.anchoredPosition = new Vector2(-24f, 15f);
                statusRt.sizeDelta = new Vector2(400f, HintRowH);
                var cred = UnityEngine.Object.Instantiate(ui.TextT, screen.transform);
                cred.name = "Credit";
                var rt = cred.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.anchoredPosition = new Vector2(24f, 15f);
                rt.sizeDelta = new Vector2(280f, HintRowH);
                var t = cred.GetComponent<TextMeshProUGUI>();
                t.text = "BiggerLobbies V2.2.0 by Veldenex";
                t.fontSize = 12f;
                t.color = Muted;
                t.richText = false;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.enableWordWrapping = false;
                t.raycastTarget = false;
            }
            else
            {
                // Without tabs, and always on the picker, the status is stretched across under the
                // title, inset 140 on each side.
                statusRt.anchorMin = new Vector2(0, 1);
                statusRt.anchorMax = new Vector2(1, 1);
                statusRt.pivot = new Vector2(0.5f, 0.5f);
                statusRt.anchoredPosition = new Vector2(0, -56);
                statusRt.sizeDelta = new Vector2(-280, FooterH - 12);
            }
            var status = statusText.GetComponent<TextMeshProUGUI>();
            status.text = "";
            status.fontSize = 12f;
            status.color = Muted;
            status.richText = false;
            status.alignment = (main && ui.Tabs.Count >= TabCount)
                ? TextAlignmentOptions.MidlineRight
                : TextAlignmentOptions.Center;
            status.enableWordWrapping = false;
            status.overflowMode = TextOverflowModes.Ellipsis;
            status.raycastTarget = false;
            // SetStatus writes only ui.Status. The picker's line is set directly by FillPicker.
            if (main) ui.Status = status; else ui.PickerStatus = status;

        }

        /// <summary>A dark gradient along the bottom of the scroll area.</summary>
        private static void BottomFade(Transform layout)
        {
            if (Gone(_fade)) return;
            // layout.parent is the Viewport and its parent the Scroll View. The fade sits on the
            // Scroll View, so it stays at the bottom while the content scrolls under it.
            var parent = layout.parent?.parent;
            if (parent == null) return;
            var node = new GameObject("Fade");
            var rt = node.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // The 40-high strip is 12 narrower than the scroll view and shifted 6 left, so its
            // right edge stops 12 short.
            rt.anchoredPosition = new Vector2(-6, 0);
            rt.sizeDelta = new Vector2(-12, 40);
            var img = node.AddComponent<Image>();
            img.sprite = _fade;
            img.color = new Color(0.08f, 0.08f, 0.08f, 0.9f);
            img.raycastTarget = false;
        }

        private static void CloseAll(Ui ui)
        {
            // The picker closes first, and each close has its own try, so a failure in one does
            // not prevent the other.
            try { if (ui.Picker.IsOpen) ui.Picker.Close(); } catch { }
            try { if (ui.Screen.IsOpen) ui.Screen.Close(); } catch { }

            // Only the in-game copy resumes the pause menu; the main menu has nothing to resume.
            if (ui.InGame)
            {
                try
                {
                    var pause = PauseMenu.Instance;
                    if (pause != null && pause.IsPaused) pause.Resume();
                }
                catch { }
            }
        }

        /// <summary>
        /// Any mode other than Private and Open gets the friends text.
        /// </summary>
        private static string PrivacyHint(LobbyPrivacy.Mode m) => m switch
        {
            LobbyPrivacy.Mode.Private => "Only people you invite can join",
            LobbyPrivacy.Mode.Open => "Listed in Steam's lobby search for anyone to find",
            _ => "Steam friends can use Join Game, and anyone you invite can join"
        };

        private static void BuildMain(Ui ui)
        {
            FindSprites();
            var layout = ui.Layout;

            // All five pages are created in tab order before any of them is filled. The blocks
            // below fill them by index in the order Lobby, Experimental, Players, Access, Access
            // again and Saving.
            for (int i = 0; i < TabCount; i++)
            {
                var page = Box(ui, layout);
                page.name = $"Page {TabNames[i]}";
                ui.Pages.Add(page.gameObject);
            }

            {
                // Each block has its own braces so names like page and row can be reused.
                var page = ui.Pages[2].transform; // Lobby tab: privacy, size, Discord
                Section(ui, page, "Lobby", out _, first: true);
                Spacer(ui, page);
                var privacyRow = Row(ui, page, RowH);
                Text(ui, privacyRow, "Who can join", LabelX, 180);
                float px = ControlX;
                // One button per privacy mode, 120 wide and 128 apart, starting at ControlX.
                foreach (var mode in (LobbyPrivacy.Mode[])Enum.GetValues(typeof(LobbyPrivacy.Mode)))
                {
                    var b = Btn(ui, privacyRow, LobbyPrivacy.Label(mode), px, 120, () =>
                    {
                        // The status shows whatever Set returned. RefreshStatic then recolours the
                        // buttons and updates the privacy hint.
                        SetStatus(ui, LobbyPrivacy.Set(mode));
                        RefreshStatic(ui);
                    });
                    ui.PrivacyButtons.Add((b, mode));
                    px += 128;
                }
                ui.PrivacyHint = Hint(ui, page, "", ControlX);
                // The normal slider spans Min..NormalMax and the large one NormalMax..LargeMax, so
                // the two ranges meet at NormalMax.
                ui.Size = SizeSlider(ui, page, "Lobby size", LobbySize.Min, LobbySize.NormalMax, out ui.SizeValue);
                ui.SizeHint = Hint(ui, page, "", ControlX);

                Section(ui, page, "Discord", out _, false);
                Hint(ui, page, "Shown under 'Playing Schedule I' on your Discord profile while the game runs", LabelX); // Hint opens its own row
                Spacer(ui, page, 4f);
                // RefreshStatic treats the first Discord row as the master switch and disables the
                // later rows while it is off, so Rich presence has to be added first.
                DiscordRow(ui, page, "Rich presence", () => DiscordPresence.Enabled, v => DiscordPresence.Enabled = v);
                ui.DiscordHint = Hint(ui, page, "", ControlX);
                DiscordRow(ui, page, "Player count", () => DiscordPresence.ShowPlayers, v => DiscordPresence.ShowPlayers = v);
                DiscordRow(ui, page, "Lobby type", () => DiscordPresence.ShowLobbyType, v => DiscordPresence.ShowLobbyType = v);
                DiscordRow(ui, page, "Save name", () => DiscordPresence.ShowSaveName, v => DiscordPresence.ShowSaveName = v);
            }

            {
                var page = ui.Pages[4].transform; // Experimental tab: large lobbies, other branches
                Section(ui, page, "Large lobbies", out _, first: true);
                Hint(ui, page, "Host more than 250 players, up to 748. Once your lobby is full, the invite button sends new players to an extra lobby that leads into the same game. Untested at this size: your connection and PC set the real limit. Turns off Other branches", LabelX); // hint owns its row
                Spacer(ui, page);
                var expRow = Row(ui, page, RowH);
                Text(ui, expRow, "Enable large lobbies", LabelX, 180);
                ui.LargeOff = Btn(ui, expRow, "Off", ControlX, 120, () => { SetStatus(ui, LobbySize.SetLarge(false)); RefreshStatic(ui); });
                ui.LargeOn = Btn(ui, expRow, "On", ControlX + 128, 120, () => { SetStatus(ui, LobbySize.SetLarge(true)); RefreshStatic(ui); });
                // Interactable only while large lobbies are on; RefreshStatic sets this.
                ui.LargeSize = SizeSlider(ui, page, "Large lobby size", LobbySize.NormalMax, LobbySize.LargeMax, out ui.LargeValue);
                ui.LargeHint = Hint(ui, page, "", ControlX);
                Section(ui, page, "Other branches", out var other, false);
                // Put into the section's heading row at its right end. RefreshStatic enables it
                // only while other branches are on and large lobbies are off.
                ui.BranchInvite = RightBtn(ui, other, "Invite (other branch)", 0, 220, () => SetStatus(ui, CrossBranchLobby.OpenInvite()));
                Hint(ui, page, "Let friends on " + CrossBranchLobby.OtherBranchName() + " join your game, without the mod. Invite them with the button, or they use Join Game twice: the first try shows Version Mismatch, the second within 15 s gets in. Back up your save first", LabelX); // hint owns its row
                Spacer(ui, page);
                var branchRow = Row(ui, page, RowH);
                Text(ui, branchRow, "Accept other branches", LabelX, 180);
                ui.BranchOff = Btn(ui, branchRow, "Off", ControlX, 120, () => { SetStatus(ui, CrossBranchLobby.SetEnabled(false)); RefreshStatic(ui); });
                ui.BranchOn = Btn(ui, branchRow, "On", ControlX + 128, 120, () => { SetStatus(ui, CrossBranchLobby.SetEnabled(true)); RefreshStatic(ui); });
                ui.BranchHint = Hint(ui, page, "", ControlX);
            }

            {
                var page = ui.Pages[0].transform; // Players tab
                // Currently connected players. Kick and Ban act on the server.
                ui.PlayersHeading = Section(ui, page, "In the game", out _, first: true);
                Hint(ui,page, "Kick lets them rejoin. Ban keeps them out for the ban length set on Access. Players with BiggerLobbies are told why", LabelX);
                Spacer(ui, page, 4f);
                // The Players, Departed and Taken cards start empty; RefreshLists fills them.
                ui.Players = Box(ui, page, card: true);

                ui.DepartedHeading = Section(ui, page, "Left the game", out _, false);
                Hint(ui,page, "Saved players who aren't here and still carry items. Take items moves their items and cash to you", LabelX);
                Spacer(ui, page, 4f);
                ui.Departed = Box(ui, page, card: true);

                ui.TakenHeading = Section(ui, page, "Taken items", out _, false);
                Hint(ui,page, "What you took in this save. Give back returns what you still carry to their empty slots. Originals are backed up in UserData/BiggerLobbies/Taken", LabelX);
                Spacer(ui, page, 4f);
                ui.TakenList = Box(ui, page, card: true);
            }

            {
                var page = ui.Pages[1].transform; // Access tab
                // Access lists.
                ui.WhiteHeading = Section(ui, page, "Whitelist", out var whiteHead, true);
                RightBtn(ui, whiteHead, "Add friends", 0, 140, () => OpenPicker(ui, true));
                Spacer(ui, page);
                var whiteMode = Row(ui, page, RowH);
                Text(ui, whiteMode, "Only listed players", LabelX, 180);
                // Whitelist.SetEnabled is given true as its second argument from both buttons.
                // _nextRefresh = 0 redraws the lists on the next frame.
                ui.WlOff = Btn(ui, whiteMode, "Off", ControlX, 120, () => { Whitelist.SetEnabled(false, true); SetStatus(ui, "Whitelist off"); RefreshStatic(ui); _nextRefresh = 0; });
                ui.WlOn = Btn(ui, whiteMode, "On", ControlX + 128, 120, () =>
                {
                    Whitelist.SetEnabled(true, true);
                    // The status depends on whether the list is empty at the moment it is turned
                    // on.
                    SetStatus(ui, Whitelist.Players.Count == 0
                        ? "Whitelist on. Add players, or nobody else can join"
                        : "Whitelist on. Players not on the list were removed");
                    RefreshStatic(ui); _nextRefresh = 0;
                });
                Hint(ui, page, "Starts empty each game. Bans always win");
                Spacer(ui, page, 4f);
                ui.White = Box(ui, page, card: true);

                // Crews are whitelist presets, not live lobby state.
                ui.CrewsHeading = Section(ui, page, "Saved crews", out _, false);
                Spacer(ui, page);
                var namingRow = Row(ui, page, RowH);
                Text(ui, namingRow, "Save whitelist as", LabelX, 180);
                // Leaves room for the 140-wide Save crew button plus a 12 gap. With RowW 680 the
                // field spans 200 to 528 and the button starts at 540.
                ui.CrewName = InputBox(ui, namingRow, ControlX, ui.RowW - ControlX - 152, "Crew name", 24);
                RightBtn(ui, namingRow, "Save crew", 0, 140, () =>
                {
                    SetStatus(ui, Crews.SaveCurrent(ui.CrewName?.text ?? ""));
                    if (ui.CrewName != null) ui.CrewName.text = "";
                    _nextRefresh = 0;
                });
                Hint(ui, page, "Loading a crew replaces the whitelist with it and turns the whitelist on");
                Spacer(ui, page, 4f);
                ui.CrewList = Box(ui, page, card: true);
            }

            {
                var page = ui.Pages[1].transform; // Access tab (bans)
                ui.BlackHeading = Section(ui, page, "Banned", out var blackHead, false);
                RightBtn(ui, blackHead, "Ban friends", 0, 140, () => OpenPicker(ui, false));
                Spacer(ui, page);
                var banLen = Row(ui, page, RowH);
                Text(ui, banLen, "Ban length", LabelX, 180);
                float bx = ControlX;
                // One button per option, 100 wide and 108 apart. Each one stores its length, for
                // RefreshStatic to compare against _banLength.
                foreach (var (label, length) in BanLength.Options)
                {
                    var btn = Btn(ui, banLen, label, bx, 100, () =>
                    {
                        // Only sets the length for later bans; bans already made keep theirs.
                        _banLength = length;
                        SetStatus(ui, "New bans: " + label.ToLowerInvariant());
                        RefreshStatic(ui);
                    });
                    ui.BanLenButtons.Add((btn, length));
                    bx += 108;
                }
                var reasonRow = Row(ui, page, RowH);
                Text(ui, reasonRow, "Ban reason", LabelX, 180);
                // Read by PeekReason for the next ban and cleared by ClearReason once that ban
                // succeeds. It is limited to 40 characters.
                ui.BanReason = InputBox(ui, reasonRow, ControlX, ui.RowW - ControlX, "Reason (optional)", 40);
                Hint(ui,
                    page, "Used for the next ban, then the reason clears. Players with BiggerLobbies see it. Bans are saved between games and end on their own");
                Spacer(ui, page, 4f);
                ui.Black = Box(ui, page, card: true);
            }

            {
                var page = ui.Pages[3].transform; // Saving tab
                Section(ui, page, "Autosave", out _, true);
                Spacer(ui, page);
                var worldRow = Row(ui, page, RowH);
                Text(ui, worldRow, "World saves", LabelX, 180);
                // The on/off buttons save preferences at once. The interval sliders below only
                // mark them dirty, and Update saves them once the mouse is released.
                ui.WorldOff = Btn(ui, worldRow, "Off", ControlX, 120, () => { AutoSave.WorldEnabled = false; MelonPreferences.Save(); SetStatus(ui, "World autosave off"); RefreshStatic(ui); });
                ui.WorldOn = Btn(ui, worldRow, "On", ControlX + 128, 120, () => { AutoSave.WorldEnabled = true; MelonPreferences.Save(); SetStatus(ui, "World autosave on"); RefreshStatic(ui); });
                // Ranges of 1–60 minutes for world saves and 10–300 seconds for player saves. The
                // readout is updated in the callback because RefreshStatic only runs once a
                // second.
                ui.WorldEvery = SliderRow(ui, page, "Every", 1, 60, AutoSave.WorldMinutes, out ui.WorldValue, v => { AutoSave.WorldMinutes = v; ui.WorldValue.text = $"{v} min"; _prefsDirty = true; });
                var plyRow = Row(ui, page, RowH);
                Text(ui, plyRow, "Player saves", LabelX, 180);
                ui.PlayersOff = Btn(ui, plyRow, "Off", ControlX, 120, () => { AutoSave.PlayersEnabled = false; MelonPreferences.Save(); SetStatus(ui, "Player saves off"); RefreshStatic(ui); });
                ui.PlayersOn = Btn(ui, plyRow, "On", ControlX + 128, 120, () => { AutoSave.PlayersEnabled = true; MelonPreferences.Save(); SetStatus(ui, "Player saves on"); RefreshStatic(ui); });
                ui.PlayersEvery = SliderRow(ui, page, "Every", 10, 300, AutoSave.PlayerSeconds, out ui.PlayersValue, v => { AutoSave.PlayerSeconds = v; ui.PlayersValue.text = $"{v} s"; _prefsDirty = true; });
                var nowRow = Row(ui, page, RowH);
                Text(ui, nowRow, "Save everything", LabelX, 180);
                Btn(ui, nowRow, "Save now", ControlX, 248, () => { SetStatus(ui, AutoSave.SaveNow()); _nextRefresh = 0; });
                ui.LastSave = Hint(ui, page, "");
            }

            BottomFade(layout);
            RefreshStatic(ui);
        }

        private static UnityEngine.UI.Slider SizeSlider(Ui ui, Transform parent, string text, int min, int max, out TextMeshProUGUI value)
        {
            // Built like SliderRow, but with a 48-wide readout and a listener that records a
            // pending size instead of applying it.
            var go = UnityEngine.Object.Instantiate(ui.SliderT, parent);
            go.name = text.Replace(" ", "");
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ui.RowW, RowH);
            var label = go.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            label.text = text;
            Place(label.GetComponent<RectTransform>(), LabelX, 180, FooterH);
            var slider = go.GetComponentInChildren<Slider>(true);
            Place(slider.GetComponent<RectTransform>(), ControlX, 376f, 20f);
            var val = slider.transform.Find("Value").GetComponent<TextMeshProUGUI>();
            var vrt = val.GetComponent<RectTransform>();
            vrt.anchorMin = vrt.anchorMax = new Vector2(1, 0.5f);
            vrt.pivot = new Vector2(0, 0.5f);
            vrt.anchoredPosition = new Vector2(16, 0);
            vrt.sizeDelta = new Vector2(48, FooterH);
            val.alignment = TextAlignmentOptions.MidlineLeft;
            slider.onValueChanged = new Slider.SliderEvent();
            slider.wholeNumbers = true;
            slider.minValue = min;
            slider.maxValue = max;
            // Starts at the current size clamped into this slider's range, so the normal slider
            // shows NormalMax whenever the size is above it.
            slider.SetValueWithoutNotify(Math.Clamp(LobbySize.MaxPlayers, min, max));
            // Each move records the rounded value and pushes the apply time 0.6 s past the latest
            // change. Update applies it after that and only once the mouse button is up.
            slider.onValueChanged.AddListener((float f) =>
            {
                _pendingSize = Mathf.RoundToInt(f);
                _applySizeAt = Time.unscaledTime + 0.6f;
                val.text = _pendingSize.ToString();
            });
            value = val;
            return slider;
        }

        private static void DiscordRow(Ui ui, Transform parent, string label, Func<bool> get, Action<bool> set)
        {
            var row = Row(ui, parent, RowH);
            Text(ui, row, label, LabelX, 180);
            var off = Btn(ui, row, "Off", ControlX, 120, () => { set(false); SetStatus(ui, "Discord: " + label.ToLowerInvariant() + " off"); RefreshStatic(ui); });
            var on = Btn(ui, row, "On", ControlX + 128, 120, () => { set(true); SetStatus(ui, "Discord: " + label.ToLowerInvariant() + " on"); RefreshStatic(ui); });
            // The getter is stored with the buttons, so RefreshStatic can read each setting into
            // its key and highlight the right button.
            ui.DiscordToggles.Add((off, on, get));
        }

        private static void SetStatus(Ui ui, string s)
        {
            // Null shows as empty. The timestamp is always renewed, which starts the six-second
            // clear in Update.
            if (ui.Status != null) ui.Status.text = s ?? "";
            _statusAt = Time.unscaledTime;
        }

        private static readonly Color Warn = new Color(0.85f, 0.58f, 0.18f);       // matches the game's orange warnings

        /// <summary>Same colouring as Highlight, with the warning colour in place of the accent.</summary>
        private static void HighlightRisky(Button b, bool on)
        {
            // Used for settings the hints warn about: Open privacy, other branches and large
            // lobbies.
            var c = b.colors;
            c.normalColor = on ? Warn : Grey;
            c.selectedColor = c.normalColor;
            b.colors = c;
        }

        private static void RefreshStatic(Ui ui)
        {
            // Runs up to once a second while the screen is open; the highlights are only
            // redone when one of these settings changed.
            var privacy = LobbyPrivacy.Current;
            bool wl = Whitelist.Enabled;
            bool worldAutosave = AutoSave.WorldEnabled;
            bool playersAutosave = AutoSave.PlayersEnabled;
            bool rich = DiscordPresence.Enabled;
            bool discordUp = DiscordPresence.Status == "Connected";
            bool showSave = DiscordPresence.ShowSaveName;
            var flags = new bool[ui.DiscordToggles.Count];
            for (int i = 0; i < flags.Length; i++) flags[i] = ui.DiscordToggles[i].Get();
            bool other = CrossBranchLobby.Enabled;
            bool large = LobbySize.LargeLobbies;
            // Every value that affects a highlight goes into one string. The button colours are
            // only redone when this string differs from the last one, and _banLength contributes
            // its ticks, or nothing when null.
            string staticKey = $"{privacy}|{_banLength?.Ticks}|{wl}|{worldAutosave}|{playersAutosave}|{rich}|{discordUp}|{showSave}|{string.Join(",", flags)}|{other}|{large}";
            if (staticKey != ui.LastStaticKey)
            {
                ui.LastStaticKey = staticKey;
                // Open privacy is coloured with the warning colour when selected; the other modes
                // use the accent.
                foreach (var (b, m) in ui.PrivacyButtons)
                    if (m == LobbyPrivacy.Mode.Open) HighlightRisky(b, privacy == m);
                    else Highlight(b, privacy == m);
                foreach (var (b, v) in ui.BanLenButtons)
                {
                    bool on = v == _banLength;
                    var c = b.colors;
                    // The selected button is Danger when its length is null and Accent otherwise;
                    // unselected ones are grey.
                    c.normalColor = on ? (v == null ? Danger : Accent) : Grey;
                    c.selectedColor = c.normalColor;
                    b.colors = c;
                }
                if (ui.PrivacyHint != null) ui.PrivacyHint.text = PrivacyHint(privacy);

                // Whitelist and saves: highlight each pair.
                Highlight(ui.WlOff, !wl); Highlight(ui.WlOn, wl);
                Highlight(ui.WorldOff, !worldAutosave); Highlight(ui.WorldOn, worldAutosave);

                // Discord rows: highlight, and grey the details under rich presence when that is off.
                for (int i = 0; i < ui.DiscordToggles.Count; i++)
                {
                    var (off, on, get) = ui.DiscordToggles[i];
                    Highlight(off, !flags[i]);
                    Highlight(on, flags[i]);
                    // Row 0 stays usable always; the rest follow rich presence. Their highlights
                    // still show their stored values while they are disabled.
                    bool enabled = rich || i == 0;
                    off.interactable = on.interactable = enabled;
                }

                // Three texts: nothing sent while off, a connected note with a name warning when
                // the save name is shown, and a not-running note while Discord is not connected.
                if (ui.DiscordHint != null) ui.DiscordHint.text = !rich
                    ? "Nothing is sent to Discord"
                    : discordUp ? (showSave
                        ? "Connected. Your organisation's name is visible to anyone who can see your profile"
                        : "Connected")
                    : "Discord isn't running on this PC. It connects when it starts";

                Highlight(ui.PlayersOff, !playersAutosave); Highlight(ui.PlayersOn, playersAutosave);
                // Other branches can't be used together with large lobbies.
                Highlight(ui.BranchOff, !other || large);
                HighlightRisky(ui.BranchOn, other && !large);
                // On and Invite are disabled while large lobbies are on, and Off is highlighted
                // then, whatever the stored setting is.
                ui.BranchOn.interactable = !large;
                ui.BranchInvite.interactable = other && !large;

                // The large size slider can only be dragged while large lobbies are on.
                Highlight(ui.LargeOff, !large); HighlightRisky(ui.LargeOn, large); ui.LargeSize.interactable = large;
            }
            // These two lines come from the shown classes on every call, outside the key check, so
            // they stay current.
            ui.BranchHint.text = CrossBranchLobby.StatusLine();
            ui.LargeHint.text = CrossBranchLobby.LargeStatusLine();

            // Saves: move the sliders while nobody drags them, and update the readouts.
            if (!_prefsDirty) { ui.WorldEvery.SetValueWithoutNotify(AutoSave.WorldMinutes); ui.PlayersEvery.SetValueWithoutNotify(AutoSave.PlayerSeconds); }
            // The readouts are rewritten every time, even while a slider is being dragged.
            ui.WorldValue.text = $"{AutoSave.WorldMinutes} min";
            ui.PlayersValue.text = $"{AutoSave.PlayerSeconds} s";
            var last = AutoSave.SecondsSinceLastSave();
            // Null means nothing has been saved yet. 150 seconds gives floor(150 / 60) = 2, so
            // "Last save 2 min ago".
            ui.LastSave.text = last == null ? "Saves run while you host a save"
                : last.Value < 60 ? "Last save under a minute ago" : $"Last save {Mathf.FloorToInt(last.Value / 60)} min ago";

            // Lobby size: the sliders follow the current size unless a dragged size is still pending.
            if (_pendingSize < 0)
            {
                // Without a pending drag, both sliders follow the live size.
                ui.Size.SetValueWithoutNotify(LobbySize.MaxPlayers);
                ui.Size.interactable = LobbySize.MaxPlayers <= LobbySize.NormalMax; // above vanilla: shown, fixed this session
                ui.SizeValue.text = LobbySize.MaxPlayers.ToString();
                // The large slider never shows less than NormalMax; below that its readout shows
                // NormalMax.
                ui.LargeSize.SetValueWithoutNotify(Math.Max(LobbySize.NormalMax, LobbySize.MaxPlayers));
                ui.LargeValue.text = LobbySize.MaxPlayers > LobbySize.NormalMax ? LobbySize.MaxPlayers.ToString() : LobbySize.NormalMax.ToString();
            }
            int lobbyMembers = HostLobby.MemberCount();
            // Above NormalMax the hint points to the Experimental tab. Otherwise the text depends
            // on whether a host lobby exists.
            ui.SizeHint.text = LobbySize.MaxPlayers > LobbySize.NormalMax
                ? $"Lobby size is {LobbySize.MaxPlayers}, set on the Experimental tab. This slider goes up to 250"
                : HostLobby.TryGet(out _)
                    ? $"Applies now. Lowest is {LobbySize.LiveMin} with {lobbyMembers} in the lobby"
                    : "Applies to the next lobby you host";
            // Last, so hints changed during this pass are refitted and the page relaid out once.
            FitHints(ui);
        }

        /// <summary>Removes every child but the card's own Bg.</summary>
        private static void Clear(Transform box)
        {
            // Walks backwards, so removing rows does not shift the ones still to visit.
            for (int i = box.childCount - 1; i >= 0; i--)
            {
                var go = box.GetChild(i).gameObject;
                if (go.name == "Bg") continue; // the card's fill, reused every time
                // Destroy only happens at the end of the frame. Turning the row off first hides it
                // at once and keeps it out of layout rebuilds and Stripe this frame.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
        }

        private static void Empty(Ui ui, Transform box, string s)
        {
            // A single muted line standing in for an empty list.
            var row = Row(ui, box, RowH);
            Text(ui, row, s, LabelX, ui.RowW - LabelX, Muted, 13);
        }

        /// <summary>Rebuilds a box's content-size fit and the page beneath it now, so a resize
        /// shows this frame rather than on the next rendered one. Cheap: one box and one page.</summary>
        private static void Relayout(Ui ui, RectTransform box)
        {
            try
            {
                // The box is rebuilt first, so its fitted height is known when the page and then
                // the scroll layout are rebuilt.
                LayoutRebuilder.ForceRebuildLayoutImmediate(box);
                var page = box.parent as RectTransform;
                if (page != null) LayoutRebuilder.ForceRebuildLayoutImmediate(page);
                LayoutRebuilder.ForceRebuildLayoutImmediate(ui.Layout);
            }
            catch { }
        }

        /// <summary>Alternating-row grey, applied over whatever is currently in a box. Every
        /// second row, in the order it's shown.</summary>
        private static void Stripe(Transform box)
        {
            // Counts only visible rows, so hidden ones do not break the alternation.
            int stripe = 0;
            for (int i = 0; i < box.childCount; i++)
            {
                var c = box.GetChild(i);
                if (!c.gameObject.activeSelf || c.name == "Bg") continue; // hidden rows and the card fill aren't striped
                // The first, third and later odd-counted rows stay clear. With rows A, B and C
                // only B gets the tint.
                if (stripe++ % 2 == 0) continue;
                // A row that already has an Image is left as it is.
                if (c.GetComponent<Image>() != null) continue;
                var img = c.gameObject.AddComponent<Image>();
                img.color = new Color(1f, 1f, 1f, 0.025f);
                img.raycastTarget = false;
            }
        }

        private static string TakenAgo(DateTime utc)
        {
            // 30 seconds gives "Just now", 90 minutes "1 h ago", 47 hours "47 h ago" and 50 hours
            // "2 days ago".
            var age = DateTime.UtcNow - utc;
            if (age.TotalMinutes < 1) return "Just now";
            if (age.TotalMinutes < 60) return $"{Math.Floor(age.TotalMinutes)} min ago";
            // Hours are used up to 48, so a day-old entry still shows in hours.
            if (age.TotalHours < 48) return $"{Math.Floor(age.TotalHours)} h ago";
            return $"{Math.Floor(age.TotalDays)} days ago";
        }

        private static string Ago(DateTime utc)
        {
            // Same thresholds as TakenAgo, with "Left" in front.
            var age = DateTime.UtcNow - utc;
            if (age.TotalMinutes < 1) return "Left just now";
            if (age.TotalMinutes < 60) return $"Left {Math.Floor(age.TotalMinutes)} min ago";
            if (age.TotalHours < 48) return $"Left {Math.Floor(age.TotalHours)} h ago";
            return $"Left {Math.Floor(age.TotalDays)} days ago";
        }

        /// <summary>One stored stack in a departed player's row: the item's icon in a dark cell,
        /// with the quantity in the corner.</summary>
        private static void ItemChip(Ui ui, Transform row, DepartedPlayers.Slot slot, float x)
        {
            var chip = new GameObject("Item");
            var rt = chip.AddComponent<RectTransform>();
            rt.SetParent(row, false);
            // A 30-square cell. Callers place chips 34 apart, leaving a 4 gap.
            Place(rt, x, FooterH, FooterH);
            // Dark rounded cell on the button sprite.
            var chipBg = chip.AddComponent<Image>();
            var sample = ui.ButtonT.GetComponent<Image>();
            if (sample != null) { chipBg.sprite = sample.sprite; chipBg.type = sample.type; chipBg.pixelsPerUnitMultiplier = sample.pixelsPerUnitMultiplier; }
            chipBg.color = new Color(0f, 0f, 0f, 0.35f);
            chipBg.raycastTarget = false;
            // Without an icon, the cell shows the item's name instead.
            var icon = DepartedPlayers.Icon(slot.Item);
            if (icon != null)
            {
                // Icon inset inside the cell.
                var node = new GameObject("Icon");
                var irt = node.AddComponent<RectTransform>();
                irt.SetParent(rt, false);
                irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
                // The icon is inset 3 on each side and keeps its aspect ratio.
                irt.offsetMin = new Vector2(3, 3); irt.offsetMax = new Vector2(-3, -3);
                var img = node.AddComponent<Image>();
                img.sprite = icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }
            var q = UnityEngine.Object.Instantiate(ui.TextT, rt);
            q.name = "Qty";
            var qrt = q.GetComponent<RectTransform>();
            qrt.anchorMin = qrt.anchorMax = new Vector2(1, 0);
            qrt.pivot = new Vector2(1, 0);
            qrt.anchoredPosition = new Vector2(-1, -1);
            qrt.sizeDelta = new Vector2(FooterH, 14);
            var t = q.GetComponent<TextMeshProUGUI>();
            // With an icon the corner shows the quantity, or nothing for a stack of 1. Without an
            // icon the 8-point name fills the cell, centred.
            t.text = icon == null ? DepartedPlayers.SafeName(slot.Item, slot.Id) : (slot.Quantity > 1 ? slot.Quantity.ToString() : "");
            t.fontSize = icon == null ? 8 : 11;
            t.richText = false;
            t.alignment = icon == null
                ? TextAlignmentOptions.Center  // no art: letter the name into the cell
                : TextAlignmentOptions.BottomRight;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
        }

        private static void RefreshLists(Ui ui, bool force)
        {
            // Each list is only rebuilt when its key changed, so buttons aren't torn out between
            // a click and the next refresh.
            var shownCrews = Showcase.On ? new List<Crews.Crew>() : new List<Crews.Crew>(Crews.All);
            // When Showcase.On is true, each list below starts empty instead of from real data,
            // before Showcase is given the list to add to. Buttons on showcase rows only set
            // Showcase.Inert's status.
            Showcase.AddCrews(shownCrews);
            ui.CrewsHeading.text = Heading("Saved crews", shownCrews.Count);
            // The key holds each crew's name and size plus the crew armed for deletion, so arming
            // Delete rebuilds that row with a red Confirm.
            string crewKey = string.Join("|", shownCrews.Select(c => $"{c.Name}:{c.Members.Count}")) + "|" + ui.ConfirmDeleteCrew;
            if (force || crewKey != ui.LastCrewKey)
            {
                ui.LastCrewKey = crewKey;
                Clear(ui.CrewList);
                if (shownCrews.Count == 0) Empty(ui, ui.CrewList, "No crews yet. Fill the whitelist, then save it here");
                foreach (var crew in shownCrews)
                {
                    // A crew counts as a showcase crew when its first member's ID is a showcase
                    // one.
                    bool showcase = crew.Members.Count > 0 && Showcase.IsFake(crew.Members[0].SteamId);
                    var row = Row(ui, ui.CrewList, RowH);
                    Text(ui, row, crew.Name, LabelX, 180, plain: true);
                    // Up to four mini avatars, starting at ControlX and 20 apart.
                    int minis = Math.Min(4, crew.Members.Count);
                    for (int m = 0; m < minis; m++) MiniAvatar(row, crew.Members[m].SteamId, x: ControlX + m * 20);
                    // Five members named A, B, C, D and E give "A, B +3". An empty name falls back
                    // to the Steam ID.
                    var preview = string.Join(", ", crew.Members.Take(2).Select(m => m.Name.Length > 0 ? m.Name : m.SteamId.ToString()));
                    if (crew.Members.Count > 2) preview += $" +{crew.Members.Count - 2}";
                    // With four avatars the preview starts at 200 + 80 + 12 = 292. The width
                    // leaves 220 on the right for Load and Delete, 208 together.
                    float left = ControlX + minis * 20 + LabelX;
                    Text(ui, row, preview, left, ui.RowW - left - 220, Muted, 13, plain: true);
                    RightBtn(ui, row, "Load", 108, 100, () =>
                    {
                        if (showcase) { SetStatus(ui, Showcase.Inert(crew.Name)); return; }
                        SetStatus(ui, Crews.Load(crew.Name));
                        ui.ConfirmDeleteCrew = "";
                        RefreshStatic(ui);
                        _nextRefresh = 0;
                    });
                    // First click arms this crew and relabels the button Confirm. A second click
                    // on the same crew deletes it.
                    bool armed = ui.ConfirmDeleteCrew == crew.Name;
                    var del = RightBtn(ui, row, armed ? "Confirm" : "Delete", 0, 100, () =>
                    {
                        if (showcase) { SetStatus(ui, Showcase.Inert(crew.Name)); return; }
                        // Arming one crew disarms any other; only one name is held.
                        if (ui.ConfirmDeleteCrew == crew.Name)
                        {
                            Crews.Delete(crew.Name);
                            ui.ConfirmDeleteCrew = "";
                            SetStatus(ui, "Deleted " + crew.Name);
                        }
                        else
                        {
                            ui.ConfirmDeleteCrew = crew.Name;
                            SetStatus(ui, "Click Confirm to delete " + crew.Name);
                        }
                        _nextRefresh = 0;
                    });
                    if (armed)
                    {
                        var dc = del.colors;
                        dc.normalColor = Danger;
                        dc.selectedColor = Danger;
                        del.colors = dc;
                    }
                }
                Stripe(ui.CrewList);
                Relayout(ui, ui.CrewList);
            }

            // Players are read fresh on every refresh. Only the row rebuild depends on the key
            // below.
            var players = HostPlayers.List();
            ui.PlayerCount = players.Count;
            ui.PlayersHeading.text = Heading("In the game", players.Count);
            // The key covers ID, name, handshake data, the armed ban and whether this side is the
            // server. Pings are left out, so they update without a rebuild.
            string playersKey = string.Join("|", players.ConvertAll(p => $"{p.ClientId}:{p.SteamId}:{p.Name}:{HelloKey(p.SteamId)}")) + "|" + ui.ConfirmBlacklist + InstanceFinder.IsServer;
            if (force || playersKey != ui.LastPlayersKey)
            {
                ui.LastPlayersKey = playersKey;
                Clear(ui.Players);
                ui.PingTexts.Clear();
                // The empty text differs between hosting and not hosting.
                if (players.Count == 0) Empty(ui, ui.Players, InstanceFinder.IsServer ? "Nobody else is here yet" : "Players appear here while you host");
                foreach (var p in players)
                {
                    ModHandshake.Hello helloState = null;
                    // A showcase handshake is checked before the real one, and players without a
                    // Steam ID get none.
                    if (p.SteamId != 0 && ((Showcase.TryHello(p.SteamId, out var h) || ModHandshake.TryGet(p.SteamId, out h))))
                        helloState = h;
                    string modNote = helloState == null ? "" : ModsLine(helloState);
                    // A row with a mods line is 48 high instead of 36, so the name and the mods
                    // line can stack.
                    var row = Row(ui, ui.Players, modNote.Length > 0 ? 48f : RowH);
                    Avatar(row, p.SteamId, Playing);
                    // With RowW 680 the name gets 680 - 52 - 324 = 304, or 232 when a version tag
                    // is shown.
                    var nameText = Text(ui, row, p.Name, NameX, ui.RowW - NameX - 324 - (helloState != null ? 72 : 0), null, 14, plain: true);
                    if (modNote.Length > 0)
                    {
                        // The name moves up so the mods line fits under it.
                        nameText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, 8f);
                        // The mods line is the same width as a name without a tag and sits 10
                        // below centre.
                        var mods = Text(ui, row, modNote, NameX, ui.RowW - NameX - 324, Muted, 11, plain: true);
                        mods.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, -10f);
                    }
                    if (helloState != null)
                    {
                        // Their mod version, red when it's older than mine.
                        bool mismatch = ModHandshake.CompareToMine(helloState.Version) < 0;
                        // Version tag 64 wide ending 8 before the ping; with RowW 680 it spans 300
                        // to 364, the ping 372 to 444, Kick 452 to 552 and Ban 560 to 680. It is
                        // red only when their version compares older than this one.
                        var tagText = Text(ui, row, "v" + helloState.Version, ui.RowW - 308 - 72, 64, mismatch ? Blocked : Muted, 12f, plain: true);
                        tagText.alignment = TextAlignmentOptions.MidlineRight;
                    }
                    // Kept by ClientId so the loop near the end updates it on every refresh.
                    var pingText = Text(ui, row, "", ui.RowW - 308, 72, Muted, 13);
                    pingText.alignment = TextAlignmentOptions.MidlineRight;
                    ui.PingTexts[p.ClientId] = pingText;
                    // Kick passes false where the confirmed ban passes true.
                    RightBtn(ui, row, "Kick", 128, 100, () => { SetStatus(ui, HostPlayers.Kick(p, false)); _nextRefresh = 0; });
                    // One click arms the ban, a second confirms it.
                    bool armed = ui.ConfirmBlacklist != 0 && ui.ConfirmBlacklist == p.SteamId;
                    // Arming rebuilds the row through the key, which is what turns the label to
                    // Confirm and the colour red.
                    var ban = RightBtn(ui, row, armed ? "Confirm" : "Ban", 0, 120, () =>
                    {
                        if (ui.ConfirmBlacklist == p.SteamId)
                        {
                            ui.ConfirmBlacklist = 0;
                            // The ban uses the current length and reason. The reason is cleared
                            // only if the player is now banned, so a failed ban keeps it for the
                            // next try.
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
                    if (armed)
                    {
                        var bc = ban.colors;
                        bc.normalColor = Danger;
                        bc.selectedColor = Danger;
                        ban.colors = bc;
                    }
                    ban.interactable = p.SteamId != 0; // only Kick works without a Steam ID
                }
                Stripe(ui.Players);
                Relayout(ui, ui.Players);
            }

            // Departed players with items, or with a save comparison, are listed from
            // DepartedPlayers.
            var gone = Showcase.On ? new List<DepartedPlayers.Info>() : new List<DepartedPlayers.Info>(DepartedPlayers.List());
            Showcase.AddDeparted(gone);
            ui.DepartedHeading.text = Heading("Left the game", gone.Count);
            // The key holds cash rounded to whole units, each item, the comparison line and the
            // server flag. A change in any of them rebuilds the card.
            string goneKey = string.Join("|", gone.Select(g => $"{g.SteamId}:{g.Cash:0}:{string.Join(",", g.Items.Select(i => i.Id + i.Quantity))}:{(g.Compare == null ? "" : DepartedPlayers.CompareLine(g.Compare))}")) + InstanceFinder.IsServer;
            if (force || goneKey != ui.LastDepartedKey)
            {
                ui.LastDepartedKey = goneKey;
                Clear(ui.Departed);
                ui.DepartedWhen.Clear();
                if (gone.Count == 0)
                    Empty(ui, ui.Departed, InstanceFinder.IsServer
                        ? "Nobody has left with anything, and every save matches what they left with"
                        : "Players who leave with items appear here while you host");
                foreach (var g in gone)
                {
                    bool hasCompare = g.Compare != null;
                    TextMeshProUGUI compareText = null;
                    // 70 high with a comparison line, otherwise 48. The name and time move up to
                    // make room.
                    var row = Row(ui, ui.Departed, hasCompare ? 70 : 48);
                    Avatar(row, g.SteamId, null);
                    var nameText = Text(ui, row, g.Name, NameX, 150, plain: true);
                    // The name sits 16 above centre with a comparison line and 8 above without
                    // one.
                    nameText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, hasCompare ? 16f : 8f);
                    var ago = Text(ui, row, Ago(g.SavedUtc), NameX, 150, Muted, size: 11);
                    ui.DepartedWhen.Add((ago, g.SavedUtc));
                    ago.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, hasCompare ? -2f : -10f);
                    if (hasCompare)
                    {
                        compareText = Text(ui, row, DepartedPlayers.CompareLine(g.Compare), NameX, ui.RowW - NameX - LabelX, g.Compare.Matches ? Muted : Blocked, size: 11, plain: true);
                        compareText.GetComponent<RectTransform>().anchoredPosition = new Vector2(NameX, -24);
                    }
                    // Chips start at 210 and step 34, so six reach 210 + 6 × 34 = 414. A "+N"
                    // label adds 40 more before the cash.
                    float x = 210;
                    // Anything past six is counted in the "+N" label instead of drawn.
                    int shown = Math.Min(6, g.Items.Count); // six per row, the box only fits that many
                    for (int i = 0; i < shown; i++) { ItemChip(ui, row, g.Items[i], x); x += 34; }
                    if (g.Items.Count > shown)
                    {
                        Text(ui, row, $"+{g.Items.Count - shown}", x + 2, RowH, Muted, 12);
                        x += 40;
                    }
                    // Cash under one cent is not shown.
                    if (g.Cash >= 0.01f) Text(ui, row, $"${g.Cash:N0}", x + 4, ui.RowW - x - 150, Playing, 13);
                    RightBtn(ui, row, "Take items", 0, 130, () =>
                    {
                        if (Showcase.IsFake(g.SteamId)) { SetStatus(ui, Showcase.Inert(g.Name)); return; }
                        SetStatus(ui, DepartedPlayers.Take(g.SteamId));
                        // Invalidate is called after taking, and the lists refresh on the next
                        // frame.
                        DepartedPlayers.Invalidate();
                        _nextRefresh = 0;
                    });
                    // Runs after every other part of the row is placed, since it moves the parts
                    // centred in the row.
                    if (compareText != null) WrapCompareLine(row, compareText);
                }
                Stripe(ui.Departed);
                Relayout(ui, ui.Departed);
            }

            // At most eight entries are asked for.
            var taken = Showcase.On ? new List<DepartedPlayers.Taken>() : new List<DepartedPlayers.Taken>(DepartedPlayers.History(8));
            Showcase.AddTaken(taken);
            ui.TakenHeading.text = Heading("Taken items", taken.Count);
            // Only the time and whether everything was returned are in the key, so other changes
            // to an entry do not rebuild the card.
            string takenKey = string.Join("|", taken.Select(t => $"{t.Utc.Ticks}:{t.Record?.AllReturned}"));
            if (force || takenKey != ui.LastTakenKey)
            {
                ui.LastTakenKey = takenKey;
                Clear(ui.TakenList);
                ui.TakenWhen.Clear();
                if (taken.Count == 0) Empty(ui, ui.TakenList, "Nothing taken in this save");
                foreach (var t in taken)
                {
                    var row = Row(ui, ui.TakenList, RowH);
                    MiniAvatar(row, t.SteamId, x: LabelX);
                    // An empty name, or one made only of digits, is replaced by
                    // DepartedPlayers.NameOf for that Steam ID.
                    Text(ui, row, t.Name.Length == 0 || t.Name.All(char.IsDigit) ? DepartedPlayers.NameOf(t.SteamId) : t.Name, 40, 150, plain: true);
                    float givePad = t.Record != null ? 120f : 0f; // reserve room for the Give back button
                    // With RowW 680 and a Give back button, the summary gets 680 - 12 - 186 - 112
                    // - 120 = 250.
                    var summaryText = Text(ui, row, t.Summary, 198, ui.RowW - LabelX - 186 - 112 - givePad, Muted, 13, plain: true);
                    // The row grows to fit a wrapped summary, with 12 padding and never below
                    // RowH.
                    WrapFit(summaryText, row, RowH, 12f);
                    // The time sits just left of the Give back slot, or at the right edge when
                    // there is no button.
                    var when = Text(ui, row, TakenAgo(t.Utc), ui.RowW - 104 - givePad, 96, Muted, 12);
                    when.alignment = TextAlignmentOptions.MidlineRight;
                    ui.TakenWhen.Add((when, t.Utc));
                    // An entry without a record gets no button.
                    if (t.Record == null) continue;
                    var give = RightBtn(ui, row, "Give back", 0, 112, () =>
                    {
                        if (Showcase.IsFake(t.SteamId)) { SetStatus(ui, Showcase.Inert(t.Name)); return; }
                        // GiveBack's own return value is shown first. The callback later shows its
                        // message and forces a refresh.
                        SetStatus(ui, DepartedPlayers.GiveBack(t, msg =>
                        {
                            SetStatus(ui, msg);
                            DepartedPlayers.Invalidate(); // people's records may look different now
                            _nextRefresh = 0;
                        }));
                        _nextRefresh = 0;
                    });
                    // Entries already returned show a disabled Returned button.
                    if (t.Record.AllReturned)
                    {
                        SetLabel(give, "Returned");
                        give.interactable = false;
                    }
                }
                Stripe(ui.TakenList);
                Relayout(ui, ui.TakenList);
            }

            // Runs on every refresh, rebuilt or not, writing only into rows built for the current
            // players. A negative ping shows nothing.
            foreach (var p in players)
                if (ui.PingTexts.TryGetValue(p.ClientId, out var t) && t != null)
                    t.text = p.Ping >= 0 ? $"{p.Ping} ms" : "";

            // Times are updated in place. SetAgo skips texts whose wording is unchanged.
            foreach (var (t, when) in ui.DepartedWhen) SetAgo(t, Ago(when));
            foreach (var (t, when) in ui.TakenWhen) SetAgo(t, TakenAgo(when));

            // Whitelist entries, or showcase ones in their place.
            var white = Showcase.On ? new List<BanList.Entry>() : new List<BanList.Entry>(Whitelist.Players);
            Showcase.AddWhitelist(white);
            bool whiteOn = Whitelist.Enabled;
            ui.WhiteHeading.text = Heading("Whitelist", white.Count);
            // Presence is part of the key, so a friend going online or offline rebuilds the row
            // with the new dot and name colour.
            string whiteKey = string.Join("|", ListKey(white)) + whiteOn + "|" + string.Join(",", PresenceKey(white));
            if (force || whiteKey != ui.LastWhiteKey)
            {
                ui.LastWhiteKey = whiteKey;
                Clear(ui.White);
                if (white.Count == 0) Empty(ui, ui.White, whiteOn ? "Nobody else can join until you add someone" : "Nobody added");
                foreach (var entry in white)
                {
                    // An empty name shows the Steam ID instead.
                    string entryName = entry.Name.Length > 0 ? entry.Name : entry.SteamId.ToString();
                    var row = Row(ui, ui.White, RowH);
                    Avatar(row, entry.SteamId, DotFor(entry.SteamId));
                    var nameText = Text(ui, row, entryName, NameX, ui.RowW - NameX - 120, plain: true);
                    // Playing names are green and offline names muted; any other state keeps the
                    // default colour.
                    var st = Friends.StateOf(entry.SteamId);
                    if (st == Friends.Presence.Playing) nameText.color = Playing;
                    else if (st == Friends.Presence.Offline) nameText.color = Muted;
                    RightBtn(ui, row, "Remove", 0, 100, () =>
                    {
                        if (Showcase.IsFake(entry.SteamId)) { SetStatus(ui, Showcase.Inert(entryName)); return; }
                        Whitelist.Remove(entry.SteamId);
                        SetStatus(ui, "Removed " + entryName + " from the whitelist");
                        _nextRefresh = 0;
                    });
                }
                Stripe(ui.White);
                Relayout(ui, ui.White);
            }

            // Ban entries, or showcase ones in their place.
            var black = Showcase.On ? new List<BanList.Entry>() : new List<BanList.Entry>(BanList.Bans);
            Showcase.AddBans(black);
            ui.BlackHeading.text = Heading("Banned", black.Count);
            // The remaining time is not in the key; the countdown texts are updated below without
            // a rebuild.
            string blackKey = string.Join("|", BanKey(black));
            if (force || blackKey != ui.LastBlackKey)
            {
                ui.LastBlackKey = blackKey;
                Clear(ui.Black);
                ui.BanLeft.Clear();
                if (black.Count == 0) Empty(ui, ui.Black, "Nobody banned");
                foreach (var entry in black)
                {
                    var row = Row(ui, ui.Black, RowH);
                    Avatar(row, entry.SteamId, Blocked);
                    string entryName = entry.Name.Length > 0 ? entry.Name : DepartedPlayers.NameOf(entry.SteamId);
                    // Reason beside the name, then the time left.
                    bool hasReason = entry.Reason.Length > 0;
                    // With a reason, the name gets 170 and the reason sits from 228 to 418.
                    // Without one, the name gets 312. The time left starts at 424 either way.
                    var nameText = Text(ui, row, entryName, NameX, hasReason ? 170 : 312, plain: true);
                    if (hasReason) Text(ui, row, entry.Reason, 228, 190, Muted, 12, plain: true);
                    // Kept by Steam ID for the countdown update below. Permanent bans are drawn in
                    // the blocked colour.
                    ui.BanLeft[entry.SteamId] = Text(ui, row, BanList.Remaining(entry), 424, 150, entry.Permanent ? Blocked : Muted, 13);
                    RightBtn(ui, row, "Unban", 0, 100, () =>
                    {
                        if (Showcase.IsFake(entry.SteamId)) { SetStatus(ui, Showcase.Inert(entryName)); return; }
                        BanList.Unban(entry.SteamId);
                        SetStatus(ui, "Unbanned " + entryName);
                        _nextRefresh = 0;
                    });
                }
                Stripe(ui.Black);
                Relayout(ui, ui.Black);
            }
            // The ban countdown updates without rebuilding the rows.
            foreach (var entry in black)
                if (ui.BanLeft.TryGetValue(entry.SteamId, out var t)) SetAgo(t, BanList.Remaining(entry));
        }

        private static void SetAgo(TextMeshProUGUI t, string s)
        {
            // Skips texts that are gone and texts that already show s, so unchanged rows are not
            // rewritten each second.
            if (t != null && !t.WasCollected && t.text != s) t.text = s;
        }

        private static IEnumerable<string> PresenceKey(IReadOnlyList<BanList.Entry> list)
        {
            // The presence state's number per entry, in list order.
            foreach (var e in list) yield return ((int)Friends.StateOf(e.SteamId)).ToString();
        }

        /// <summary>For diffing the ban list: who, permanent or not, and the reason.</summary>
        private static IEnumerable<string> BanKey(IReadOnlyList<BanList.Entry> list)
        {
            foreach (var e in list) yield return $"{e.SteamId}:{e.Permanent}:{e.Reason}";
        }

        /// <summary>Part of the players key, so a changed handshake rebuilds the row.</summary>
        private static string HelloKey(ulong id)
            => id != 0 && ModHandshake.TryGet(id, out var h)
                ? $"{h.Version}/{string.Join(",", h.Missing)}/{string.Join(",", h.Extra)}"
                : "";

        private static string ModsLine(ModHandshake.Hello h)
        {
            // "missing: X; extra: Y" when both lists have entries, and empty when neither does,
            // which keeps the row at RowH.
            var parts = new List<string>();
            if (h.Missing.Count > 0) parts.Add("missing: " + string.Join(", ", h.Missing));
            if (h.Extra.Count > 0) parts.Add("extra: " + string.Join(", ", h.Extra));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Reads the reason without clearing it, so a failed ban keeps it.
        /// </summary>
        private static string PeekReason(Ui ui) => BanList.CleanReason(ui.BanReason?.text);

        private static void ClearReason(Ui ui)
        {
            if (ui.BanReason != null) ui.BanReason.text = "";
        }

        /// <summary>": reason" for behind a status message, or empty.</summary>
        private static string ReasonNote(Ui ui)
            => BanList.CleanReason(ui.BanReason?.text) is { Length: > 0 } r ? ": " + r : "";

        /// <summary>For diffing list contents rebuild-versus-not.</summary>
        private static IEnumerable<string> ListKey(IReadOnlyList<BanList.Entry> list)
        {
            foreach (var e in list) yield return e.SteamId.ToString();
        }

        // ---------------------------------------------------------------- friend picker

        private static void OpenPicker(Ui ui, bool whitelist)
        {
            // One picker serves both lists. This flag decides the title, the button labels and
            // what a click does.
            ui.PickForWhitelist = whitelist;
            ui.PickerTitle.text = whitelist ? "Add to whitelist" : "Ban friends";
            // The rows are rebuilt on every open, so bans or whitelist changes made since are
            // shown.
            FillPicker(ui);
            FilterPicker(ui, "");
            // Woken here too, in case its parent was inactive when Build ran.
            ActivateOnce(ui, true);
            ui.Picker.Open();
            // Focus on the search field may fail, and that failure is ignored.
            try
            { ui.Search?.ActivateInputField(); }
            catch { }
        }

        private static void FillPicker(Ui ui)
        {
            FindSprites();
            var layout = ui.PickerLayout;
            // The picker layout is no card and has no "Bg", so every row goes, the search box
            // included.
            Clear(layout);

            var friends = Friends.List();
            // Counted once per fill; the counter text reuses it for every filter.
            int online = friends.FindAll(f => f.Online).Count;

            if (ui.PickerStatus != null)
                ui.PickerStatus.text = ui.PickForWhitelist
                    ? "Who can join this session"
                    : "Ban length: " + BanLength.Label(_banLength).ToLowerInvariant() + (ReasonNote(ui).Length > 0 ? ". Reason" + ReasonNote(ui) : "");
            // Emptied here and refilled below, in the same order as the rows.
            ui.PickerRows.Clear();

            ui.FriendCount = friends.Count;
            ui.OnlineCount = online;
            var fieldRow = Row(ui, layout, 40);
            fieldRow.name = "Search";
            // The search box is rebuilt with the rows, so each open starts with an empty query.
            ui.Search = SearchBox(ui, fieldRow);
            // Counter on its own line, under the search box and above the rows.
            var countRow = Row(ui, layout, 24);
            ui.PickerCount = Text(ui, countRow, "", LabelX, ui.RowW - LabelX, Muted, 12);
            var missRow = Row(ui, layout, AvatarS);
            ui.NoMatch = Text(ui, missRow, "", LabelX, ui.RowW - LabelX, Muted, 13);
            // Hidden until FilterPicker finds a query with no matches.
            missRow.gameObject.SetActive(false);

            foreach (var friend in friends)
            {
                var row = Row(ui, layout, RowH);
                // The name is stored with the row, so filtering does not have to read the text
                // back.
                ui.PickerRows.Add((row.gameObject, friend.Name ?? ""));
                bool alreadyAdded = Whitelist.Contains(friend.SteamId);
                bool alreadyBanned = BanList.IsBanned(friend.SteamId);
                // Red dot for one already banned, green for playing or online, none offline.
                Avatar(row, friend.SteamId,
                    alreadyBanned ? Blocked : friend.InThisGame ? Playing : friend.Online ? OnlineDot : (Color?)null);
                var nameText = Text(ui, row, friend.Name ?? "", NameX, 300, plain: true);
                if (friend.InThisGame) nameText.color = Playing;
                else if (!friend.Online && !alreadyBanned) nameText.color = Muted;
                if (friend.InThisGame) Text(ui, row, "Playing Schedule I", 360, 180, Playing, 12);

                // Declared before it is assigned, so the click handler can relabel its own button.
                Button add = null;
                add = RightBtn(ui, row, ui.PickForWhitelist ? "Add" : "Ban", 0, 100, () =>
                {
                    bool ok = ui.PickForWhitelist
                        ? Whitelist.Add(friend.SteamId, friend.Name ?? "")
                        : AddBlack(ui, friend);
                    // On failure the button stays as it was. AddBlack has already set the status.
                    if (ok) Done(add, ui.PickForWhitelist ? "Added" : "Banned");
                    _nextRefresh = 0;
                });
                // In ban mode, a friend already banned starts as a finished Banned button.
                if (!ui.PickForWhitelist && alreadyBanned) Done(add, "Banned");
                if (ui.PickForWhitelist)
                {
                    // In whitelist mode, a banned friend cannot be added: the button is disabled
                    // without the accent colour. One already on the list shows as Added.
                    if (alreadyBanned) { SetLabel(add, "Banned"); add.interactable = false; }
                    else if (alreadyAdded) Done(add, "Added");
                }
            }
        }

        /// <summary>Shows the friends whose name contains the query, and updates the counter.</summary>
        private static void FilterPicker(Ui ui, string q)
        {
            // A null query counts as empty, and surrounding spaces are ignored.
            q = (q ?? "").Trim();
            int shown = 0;
            foreach (var (go, name) in ui.PickerRows)
            {
                // Case-insensitive substring match, so "al" matches "Alex". An empty query shows
                // every row.
                bool show = q.Length == 0 || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                if (go != null && go.activeSelf != show) go.SetActive(show);
                if (show) shown++;
            }

            // No friends gives a fixed message. No query gives "N of M friends online". A query
            // gives the match count, or nothing when the no-match line is shown instead.
            if (ui.PickerCount != null)
                ui.PickerCount.text = ui.FriendCount == 0
                    ? "No Steam friends found"
                    : q.Length == 0
                        ? $"{ui.OnlineCount} of {ui.FriendCount} friends online"
                        : shown == 0 ? "" : $"{shown} of {ui.FriendCount} friends match";
            if (ui.NoMatch != null)
            {
                ui.NoMatch.text = "No friends called \"" + q + "\"";
                // Shown only for a non-empty query with no matches.
                ui.NoMatch.transform.parent.gameObject.SetActive(q.Length > 0 && shown == 0);
            }
        }

        /// <summary>A vanilla slider row: label, drag handle, and a readout to its right.</summary>
        private static UnityEngine.UI.Slider SliderRow(Ui ui, Transform parent, string label, int min, int max, int value,
            out TextMeshProUGUI valueText, Action<int> onChange)
        {
            var go = UnityEngine.Object.Instantiate(ui.SliderT, parent);
            go.name = "Slider " + label;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(ui.RowW, RowH);

            var text = go.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            text.text = label;
            Place(text.GetComponent<RectTransform>(), LabelX, 180, FooterH);

            var slider = go.GetComponentInChildren<Slider>(true);
            Place(slider.GetComponent<RectTransform>(), ControlX, 376f, 20f);

            var val = slider.transform.Find("Value").GetComponent<TextMeshProUGUI>();
            var vrt = val.GetComponent<RectTransform>();
            vrt.anchorMin = vrt.anchorMax = new Vector2(1, 0.5f);
            vrt.pivot = new Vector2(0, 0.5f);
            vrt.anchoredPosition = new Vector2(16, 0);
            // The readout is 72 wide, room for values with a unit such as "300 s".
            vrt.sizeDelta = new Vector2(72, FooterH);
            val.alignment = TextAlignmentOptions.MidlineLeft;

            slider.onValueChanged = new Slider.SliderEvent();
            slider.wholeNumbers = true;
            slider.minValue = min;
            slider.maxValue = max;
            slider.SetValueWithoutNotify(value);
            // The callback gets the rounded value, and any exception from it is ignored.
            slider.onValueChanged.AddListener((float v) => { try { onChange(Mathf.RoundToInt(v)); } catch { } });

            valueText = val;
            return slider;
        }

        private static TMP_InputField SearchBox(Ui ui, Transform row)
        {
            var f = InputBox(ui, row, LabelX, ui.RowW - LabelX, "Search friends", 32);
            // Every keystroke filters the rows already built; nothing is rebuilt.
            f.onValueChanged.AddListener((string q) => FilterPicker(ui, q));
            return f;
        }

        /// <summary>A text field on the button sprite, with a placeholder and a masked text area.</summary>
        private static TMP_InputField InputBox(Ui ui, Transform row, float x, float w, string hint, int limit)
        {
            var bg = new GameObject("InputBox");
            var brt = bg.AddComponent<RectTransform>();
            brt.SetParent(row, false);
            // 32 high, centred in its row like the other parts.
            Place(brt, x, w, 32f);

            var img = bg.AddComponent<Image>();
            var sample = ui.ButtonT.GetComponent<Image>();
            if (sample != null) { img.sprite = sample.sprite; img.type = sample.type; img.pixelsPerUnitMultiplier = sample.pixelsPerUnitMultiplier; }
            img.color = new Color(0.07f, 0.07f, 0.07f, 0.85f);

            var textArea = new GameObject("Text Area");
            var textAreaRt = textArea.AddComponent<RectTransform>();
            textAreaRt.SetParent(brt, false);
            textAreaRt.anchorMin = Vector2.zero;
            textAreaRt.anchorMax = Vector2.one;
            textAreaRt.offsetMin = new Vector2(LabelX, 4);
            textAreaRt.offsetMax = new Vector2(-12, -4);
            // The mask clips text that runs past the box's inner area.
            textArea.AddComponent<RectMask2D>();

            var placeholder = MakeText("Placeholder", hint, Muted, textAreaRt);
            var txt = MakeText("Text", "", Color.white, textAreaRt);

            var field = bg.AddComponent<TMP_InputField>();
            // The viewport, text and placeholder are set before the field is used; the field draws
            // into these two children.
            field.textViewport = textAreaRt;
            field.textComponent = txt;
            field.placeholder = placeholder;
            field.fontAsset = txt.font;
            field.pointSize = 14;
            field.caretColor = Color.white;
            field.customCaretColor = true;
            field.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.45f); // legible on the dark box
            // Input beyond the limit is refused.
            field.characterLimit = limit;
            field.richText = false;
            return field;

            TextMeshProUGUI MakeText(string name, string text, Color col, RectTransform parent)
            {
                // Both texts copy the text template and fill the masked area.
                var node = UnityEngine.Object.Instantiate(ui.TextT, parent);
                node.name = name;
                var rt = node.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                var t = node.GetComponent<TextMeshProUGUI>();
                t.text = text;
                t.fontSize = 14;
                t.color = col;
                t.richText = false;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
                return t;
            }
        }

        /// <summary>Bans a friend from the picker with the chosen length and reason.</summary>
        private static bool AddBlack(Ui ui, Friends.Friend f)
        {
            // The ban length chosen on the Access tab.
            if (!BanList.Ban(f.SteamId, f.Name, _banLength, PeekReason(ui)))
            {
                // Bans are refused for a missing Steam ID or this player's own, according to this
                // message, and the reason is kept.
                SetStatus(ui, "Couldn't ban " + f.Name + ": no valid Steam ID, or it's your own");
                return false;
            }
            // The reason is used for one successful ban only.
            ClearReason(ui);
            return true;
        }

        // ---------------------------------------------------------------- tour

        internal static int TourTabCount => TabNames.Length;

        internal static string TourTabName(int i) => TabNames[i];

        internal static bool TourOpen(bool inGame)
        {
            // False until that menu's screen has been built.
            var ui = inGame ? _pause : _menu;
            if (ui == null) return false;
            if (inGame)
            {
                var pause = PauseMenu.Instance;
                // In game the pause menu is opened first, as the hotkey does.
                if (pause != null && !pause.IsPaused) pause.Pause();
            }
            Open(ui);
            return true;
        }

        internal static void TourTab(bool inGame, int i)
        {
            var ui = inGame ? _pause : _menu;
            if (ui == null) return;
            ShowTab(ui, i);
            RefreshStatic(ui);
            RefreshLists(ui, true);
        }

        internal static bool TourScrollBottom(bool inGame)
        {
            var ui = inGame ? _pause : _menu;
            var sr = ui != null ? ui.Layout.GetComponentInParent<ScrollRect>() : null;
            if (sr == null || sr.content == null || sr.viewport == null) return false;
            // False when there is no scroll view, or the content is at most 4 taller than the
            // viewport, so there is nothing to scroll.
            if (sr.content.rect.height <= sr.viewport.rect.height + 4f) return false;
            sr.verticalNormalizedPosition = 0f;
            return true;
        }

        internal static void TourClose(bool inGame)
        {
            var ui = inGame ? _pause : _menu;
            // Also resumes play when it is the in-game copy.
            if (ui != null) CloseAll(ui);
        }

        // ---------------------------------------------------------------- frame

        private static void Open(Ui ui)
        {
            // Opening disarms any ban or crew delete that was armed on the last visit.
            ui.ConfirmBlacklist = 0;
            ui.ConfirmDeleteCrew = "";
            // In game it opens on Players, index 0; from the main menu on Lobby, index 2.
            ShowTab(ui, ui.InGame ? 0 : 2);
            RefreshStatic(ui);
            RefreshLists(ui, true);
            // From the main menu without a host lobby, a note says the settings apply later.
            SetStatus(ui, ui.InGame || HostLobby.TryGet(out _) ? "" : "These apply when you host a save");
            // Wakes the copies if Build could not, just before the screen opens.
            ActivateOnce(ui, false);
            ActivateOnce(ui, true);
            ui.Screen.Open();
        }

        public static void Update()
        {
            // Avatars update every frame, whether a screen is open or not.
            Avatars.Update();
            DropStale();
            try
            {
                var keyboard = Keyboard.current;
                // The hotkey works only while the pause copy exists, this side is the server, and
                // neither copy is open.
                if (keyboard != null && keyboard[_key].wasPressedThisFrame && _pause != null && InstanceFinder.IsServer && Visible() == null)
                {
                    var pause = PauseMenu.Instance;
                    if (pause != null && !pause.IsPaused) pause.Pause();
                    Open(_pause);
                }
            }
            catch { }

            // The pause button shows only while this side is the server. The main-menu button
            // hides while this player is in a lobby hosted by someone else.
            if (_pause != null) ShowMenuButton(_pause, SafeIsServer());
            if (_menu != null) ShowMenuButton(_menu, !InOthersLobby());

            var open = Visible();
            // Called every frame, so the grid comes back as soon as the screen closes.
            HideBigLobbyGrid(open != null);
            bool dragging = false;
            try
            {
                // Only the left button counts as dragging, and only while a screen is open.
                dragging = open != null && Mouse.current != null && Mouse.current.leftButton.isPressed;
            }
            catch { }

            // A dragged lobby size applies once the mouse is released, or when the screen closes.
            if (_pendingSize >= 0 && (open == null || !dragging && Time.unscaledTime >= _applySizeAt))
            {
                // Applied once the screen has closed, or once the button is up and 0.6 s have
                // passed since the last move. A slider last moved at 9.8 applies at 10.4, or later
                // if the button is still down then.
                string result = LobbySize.SetLive(_pendingSize);
                _pendingSize = -1;
                // Both copies get the result and fresh highlights, since the size is shared.
                foreach (var ui in new[] { _pause, _menu })
                {
                    if (ui == null) continue;
                    try
                    {
                        SetStatus(ui, result);
                        RefreshStatic(ui);
                    }
                    catch { }
                }
            }

            // Saved once per drag instead of on every slider step.
            if (_prefsDirty && !dragging)
            {
                _prefsDirty = false;
                MelonPreferences.Save();
            }

            // Clears both copies' status six seconds after the last SetStatus.
            if (Time.unscaledTime - _statusAt > StatusSeconds)
            {
                foreach (var ui in new[] { _pause, _menu })
                    if (ui?.Status != null && ui.Status.text.Length > 0) ui.Status.text = "";
            }

            // Nothing below runs while both screens are closed.
            if (open == null) return;
            if (_pendingSize >= 0)
            {
                // Both readouts show the pending value until it is applied.
                open.SizeValue.text = _pendingSize.ToString();
                open.LargeValue.text = _pendingSize.ToString();
            }
            // At most once a second, and skipped while only the picker is open.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 1f;
                if (open.Screen.IsOpen)
                {
                    RefreshStatic(open);
                    RefreshLists(open, false);
                    RefreshTabLabels(open);
                }
            }
        }

        /// <summary>Forgets screens the game destroyed and injects them again, at most five times.</summary>
        private static void DropStale()
        {
            // A copy destroyed with its scene is forgotten, and the reinjection count starts over.
            if (_pause != null && IsGone(_pause)) { _pause = null; _reinjects = 0; }
            if (_menu != null && IsGone(_menu)) { _menu = null; _reinjects = 0; }
            // Nothing to do when both copies exist, before the next ten-second check, or after
            // five reinjections.
            if (_pause != null && _menu != null || Time.unscaledTime < _nextStaleCheck || _reinjects >= 5) return;
            _nextStaleCheck = Time.unscaledTime + 10f;
            try
            {
                string scene = SceneManager.GetActiveScene().name;
                bool inGame = IsGameScene(scene);
                // Only the current scene's menu is reinjected, only in a game scene or "Menu", and
                // not while an injection for it already runs.
                if ((inGame ? _pause : _menu) != null || !inGame && scene != "Menu" || _injecting[inGame ? 1 : 0]) return;
                _reinjects++;
                _injecting[inGame ? 1 : 0] = true;
                MelonCoroutines.Start(InjectWhenReady(inGame));
            }
            catch { }
        }

        private static bool IsGone(Ui ui)
        {
            try
            {
                // Either copy destroyed or collected counts as gone.
                return ui.Screen == null || ui.Screen.WasCollected || ui.Picker == null || ui.Picker.WasCollected;
            }
            catch
            {
                // Any error while checking counts as gone, so the Ui is dropped and can be built
                // again.
                return true;
            }
        }

        private static Ui Visible()
        {
            // The pause copy is checked first, so it wins if both are open.
            foreach (var ui in new[] { _pause, _menu })
            {
                if (ui == null) continue;
                try
                {
                    // An open picker also counts, so the hotkey and the size apply wait for it
                    // too.
                    if (ui.Screen != null && (ui.Screen.IsOpen || ui.Picker.IsOpen)) return ui;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Hides the lobby's player grid while the screen is open, when it holds more than 41 entries.</summary>
        private static void HideBigLobbyGrid(bool screenOpen)
        {
            try
            {
                if (!screenOpen)
                {
                    if (_hiddenGrid != null)
                    {
                        // The grid comes back when the screen closes, unless it was destroyed
                        // meanwhile.
                        if (!_hiddenGrid.WasCollected) _hiddenGrid.SetActive(true);
                        _hiddenGrid = null;
                    }
                    _nextGridCheck = 0f;
                    return;
                }
                // Only one grid is hidden at a time, and a new one is looked for at most once a
                // second.
                if (_hiddenGrid != null || Time.unscaledTime < _nextGridCheck) return;
                _nextGridCheck = Time.unscaledTime + 1f;
                var grid = LobbySize.Grid;
                // A missing, collected or inactive grid is left alone.
                if (grid == null || grid.WasCollected || !grid.gameObject.activeInHierarchy) return;
                int active = 0;
                var t = grid.transform;
                for (int i = 0; i < t.childCount; i++)
                    if (t.GetChild(i).gameObject.activeSelf) active++;
                // 41 or fewer active entries stay visible; 42 or more hide the grid while the
                // screen is open.
                if (active <= 41) return;
                _hiddenGrid = grid.gameObject;
                _hiddenGrid.SetActive(false);
            }
            catch { }
        }

        private static bool InOthersLobby()
        {
            try
            {
                var service = HostLobby.Service();
                // In a lobby that HostLobby does not report as the host's own. Errors give false,
                // which keeps the button shown.
                return service != null && service.IsInLobby && !HostLobby.TryGet(out _);
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeIsServer()
        {
            try
            {
                // Errors count as not the server, which hides the pause menu button.
                return InstanceFinder.IsServer;
            }
            catch
            {
                return false;
            }
        }

        private sealed class Ui
        {
            /// <summary>
            /// One Ui per menu: _menu for the main menu and _pause for the pause menu. It holds the
            /// built widgets and the keys that decide when they are redrawn.
            /// </summary>
            public bool InGame;
            /// <summary>
            /// Usable row width for every row builder, set by CloneScreen.
            /// </summary>
            public float RowW;
            public GameObject MenuButton;
            public RectTransform Panel;
            /// <summary>
            /// The button panel's height and y before the menu button was added; ShowMenuButton
            /// sizes the panel from these.
            /// </summary>
            public float PanelH0;
            public float PanelY0;
            public float ButtonStep;
            public bool ScreenAwake;
            public bool PickerAwake;
            public int PlayerCount;
            public TextMeshProUGUI PickerStatus;
            public TextMeshProUGUI PrivacyHint;
            public bool PickForWhitelist;
            /// <summary>
            /// Steam ID whose Ban button is armed, or 0 for none.
            /// </summary>
            public ulong ConfirmBlacklist;
            /// <summary>
            /// Index of the page shown; RelayoutNextFrame and FitHints use it.
            /// </summary>
            public int Tab;
            public TMP_InputField CrewName;
            public TMP_InputField BanReason;
            public TextMeshProUGUI DiscordHint;
            public TMP_InputField Search;
            public TextMeshProUGUI PickerCount;
            public TextMeshProUGUI NoMatch;
            public int FriendCount;
            public int OnlineCount;
            public MenuScreen Screen;
            public MenuScreen Picker;
            public RectTransform Layout;
            public RectTransform PickerLayout;
            public TextMeshProUGUI PickerTitle;
            /// <summary>
            /// Templates copied in CloneScreen from the game's settings layout; every row is made
            /// from these.
            /// </summary>
            public GameObject LabelT;
            public GameObject TextT;
            public GameObject ButtonT;
            public GameObject SliderT;
            /// <summary>
            /// Starts true, and AddMenuButton sets it false before its first ShowMenuButton call.
            /// </summary>
            public bool ButtonShown = true;
            /// <summary>
            /// Key of the last highlight pass; RefreshStatic recolours only when the new key
            /// differs.
            /// </summary>
            public string LastStaticKey = "";
            public readonly List<(TextMeshProUGUI, DateTime)> DepartedWhen = new List<(TextMeshProUGUI, DateTime)>();
            public readonly List<(TextMeshProUGUI, DateTime)> TakenWhen = new List<(TextMeshProUGUI, DateTime)>();
            public readonly Dictionary<ulong, TextMeshProUGUI> BanLeft = new Dictionary<ulong, TextMeshProUGUI>();
            public readonly List<(Button, LobbyPrivacy.Mode)> PrivacyButtons = new List<(Button, LobbyPrivacy.Mode)>();
            public Button WlOff;
            public Button WlOn;
            public Slider Size;
            public TextMeshProUGUI SizeValue;
            public TextMeshProUGUI SizeHint;
            public TextMeshProUGUI Status;
            public TextMeshProUGUI PlayersHeading;
            public TextMeshProUGUI WhiteHeading;
            public TextMeshProUGUI BlackHeading;
            public RectTransform Players;
            public RectTransform White;
            public RectTransform Black;
            public string LastPlayersKey = "";
            public string LastWhiteKey = "";
            public string LastBlackKey = "";
            public readonly List<(Button, TimeSpan?)> BanLenButtons = new List<(Button, TimeSpan?)>();
            public TextMeshProUGUI CrewsHeading;
            public TextMeshProUGUI DepartedHeading;
            public RectTransform Departed;
            public string LastDepartedKey = "";
            public string LastTakenKey = "";
            public TextMeshProUGUI TakenHeading;
            public RectTransform TakenList;
            public readonly List<Toggle> Tabs = new List<Toggle>();
            public readonly List<TextMeshProUGUI> TabLabels = new List<TextMeshProUGUI>();
            public readonly List<GameObject> Pages = new List<GameObject>();
            public RectTransform CrewList;
            public string LastCrewKey = "";
            public string ConfirmDeleteCrew = "";
            public Button WorldOff;
            public Button WorldOn;
            public Button PlayersOff;
            public Button PlayersOn;
            public readonly List<(Button Off, Button On, Func<bool> Get)> DiscordToggles = new List<(Button Off, Button On, Func<bool> Get)>();
            public Button BranchOff;
            public Button BranchOn;
            public Button BranchInvite;
            public TextMeshProUGUI BranchHint;
            /// <summary>
            /// Each hint's text, its row, and the text it was last fitted to.
            /// </summary>
            public readonly List<(TextMeshProUGUI, RectTransform, string)> Hints = new List<(TextMeshProUGUI, RectTransform, string)>();
            public Button LargeOff;
            public Button LargeOn;
            public Slider LargeSize;
            public TextMeshProUGUI LargeValue;
            public TextMeshProUGUI LargeHint;
            public Slider WorldEvery;
            public Slider PlayersEvery;
            public TextMeshProUGUI WorldValue;
            public TextMeshProUGUI PlayersValue;
            public TextMeshProUGUI LastSave;
            /// <summary>
            /// Ping texts by ClientId, rebuilt with the player rows and updated every refresh.
            /// </summary>
            public readonly Dictionary<int, TextMeshProUGUI> PingTexts = new Dictionary<int, TextMeshProUGUI>();
            public readonly List<(GameObject, string)> PickerRows = new List<(GameObject, string)>();
        }
    }
}
