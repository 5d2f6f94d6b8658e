// Host-facing part of the game stand-in's UI (not part of the game): builds the main menu, the pause
// menu, the popup and the lobby screen in code, with the object names and components the game's
// scenes have and the mod looks for, and clicks UI controls as a user would.
namespace StandIn;

/// <summary>Builds the game's UI for the scene builders, and clicks its controls for tests.</summary>
public static class GameUi
{
    static Sprite _circle, _gradient;

    /// <summary>
    /// The "Menu" scene's UI under a root "MainMenu" canvas: "Home" (open; "Bank/Panel" with the
    /// "Settings" button), "Settings" (closed), "Lobby" (LobbyInterface) and "MainMenuPopup".
    /// </summary>
    public static void BuildMenu()
    {
        Sprites();
        var root = RootCanvas("MainMenu");
        var home = ScreenNode("Home", root);
        var panel = Panel(home.transform);
        var settings = SettingsNode("Settings", root, home);
        MenuButton(panel, "Settings", settings.Open);
        LobbyScreen(root);
        PopupNode(root);
        home.Open();
    }

    /// <summary>
    /// The in-game pause menu: a root "PauseMenu" canvas with PauseMenu, whose Container holds "Menu"
    /// ("Bank/Panel" with "Resume" and "Settings") and "SettingsScreen_Ingame"; all closed until Pause.
    /// </summary>
    public static void BuildPause()
    {
        Sprites();
        var root = RootCanvas("PauseMenu");
        var pause = root.gameObject.AddComponent<PauseMenu>();
        pause.Container = Node("Container", root);
        var menu = ScreenNode("Menu", pause.Container);
        var panel = Panel(menu.transform);
        var settings = SettingsNode("SettingsScreen_Ingame", pause.Container, menu);
        MenuButton(panel, "Resume", pause.Resume);
        MenuButton(panel, "Settings", settings.Open);
    }

    /// <summary>
    /// A user's click on a UI object: nothing when it is inactive or not interactable; otherwise its
    /// EventTrigger's PointerClick entries, its Button's onClick, and a Toggle turns on (off again
    /// only outside a group).
    /// </summary>
    public static void Click(GameObject target)
    {
        if (target == null || !target.activeInHierarchy) return;
        var selectable = target.GetComponent<Selectable>();
        if (selectable != null && !selectable.interactable) return;
        var trigger = target.GetComponent<EventTrigger>();
        if (trigger != null)
            foreach (var entry in trigger.triggers.ToArray())
                if (entry.eventID == EventTriggerType.PointerClick) entry.callback.Invoke(new BaseEventData());
        target.GetComponent<Button>()?.onClick.Invoke();
        var toggle = target.GetComponent<Toggle>();
        if (toggle != null) toggle.isOn = toggle.group != null || !toggle.isOn;
    }

    /// <summary>Forgets the shared sprites (a world reset destroyed them; the next build makes new ones).</summary>
    public static void Reset()
    {
        _circle = null;
        _gradient = null;
    }

    // The game's UI sprites the mod looks up by name; assets, so they outlive scene loads.
    static void Sprites()
    {
        if (_circle == null) _circle = Sprite32("Circle");
        if (_gradient == null) _gradient = Sprite32("Vertical gradient");
    }

    static Sprite Sprite32(string name)
    {
        var sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    static RectTransform RootCanvas(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<Canvas>();
        return go.GetComponent<RectTransform>();
    }

    static RectTransform Node(string name, Transform parent, float w = 100f, float h = 100f)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static TextMeshProUGUI TextNode(string name, Transform parent, string text, float w, float h, float size = 18f)
    {
        var t = Node(name, parent, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        return t;
    }

    static Button ButtonNode(string name, Transform parent, string label, float w, float h)
    {
        var rt = Node(name, parent, w, h);
        rt.gameObject.AddComponent<Image>().type = Image.Type.Sliced;
        var button = rt.gameObject.AddComponent<Button>();
        TextNode("Text", rt, label, w, h).alignment = TextAlignmentOptions.Center;
        return button;
    }

    // A closed screen: created inactive so its scripts wake when it first opens, as in the game.
    static T ScreenNode<T>(string name, Transform parent) where T : MenuScreen
    {
        var rt = Node(name, parent, 900f, 640f);
        rt.gameObject.SetActive(false);
        var screen = rt.gameObject.AddComponent<T>();
        screen.Group = rt.gameObject.AddComponent<CanvasGroup>();
        return screen;
    }

    static MenuScreen ScreenNode(string name, Transform parent) => ScreenNode<MenuScreen>(name, parent);

    // "Bank/Panel": the menu's column of buttons.
    static RectTransform Panel(Transform screen)
    {
        var panel = Node("Panel", Node("Bank", screen, 320f, 400f), 300f, 0f);
        panel.pivot = new Vector2(0.5f, 1f);
        var layout = panel.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 4f;
        return panel;
    }

    // A menu button: click it (Click) and both its EventTrigger and its onClick run the action.
    static void MenuButton(RectTransform panel, string label, System.Action action)
    {
        var button = ButtonNode(label, panel, label, 300f, 38f);
        button.onClick.AddListener(() => action());
        var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        entry.callback.AddListener(_ => action());
        button.gameObject.AddComponent<EventTrigger>().triggers.Add(entry);
        panel.sizeDelta = new Vector2(panel.sizeDelta.x, panel.sizeDelta.y + 38f + (panel.childCount > 1 ? 4f : 0f));
    }

    /// <summary>A settings screen (closed) going back to <paramref name="previous"/>.</summary>
    static SettingsScreen SettingsNode(string name, Transform parent, MenuScreen previous)
    {
        var screen = ScreenNode<SettingsScreen>(name, parent);
        var root = screen.transform;
        screen.gameObject.AddComponent<MonoState>();
        screen.State = screen.GetComponent<MonoState>();
        screen.PreviousScreen = previous;
        screen.ExitInputPriority = 10;

        var background = Node("Background", root).gameObject.AddComponent<Image>();
        background.sprite = _gradient;
        Stretch(background.rectTransform, 0f, 0f, 0f, 0f);
        TextNode("Title", root, "Settings", 400f, 60f, 40f).alignment = TextAlignmentOptions.Center;
        var tabs = Node("Categories", root, 800f, 40f);
        var group = tabs.gameObject.AddComponent<ToggleGroup>();
        var content = Node("Content", root);
        Stretch(content, 20f, 20f, 20f, 120f);

        string[] names = { "Display", "Graphics", "Audio", "Controls" };
        screen.Categories = new SettingsCategory[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var tab = Node(names[i], tabs, 180f, 40f);
            tab.gameObject.AddComponent<Image>();
            TextNode("Label", tab, names[i], 180f, 40f).alignment = TextAlignmentOptions.Center;
            var frame = Node("Selected Frame", tab, 180f, 40f);
            frame.gameObject.AddComponent<Image>();
            var toggle = tab.gameObject.AddComponent<Toggle>();
            toggle.SetIsOnWithoutNotify(i == 0);
            toggle.group = group;
            frame.gameObject.SetActive(i == 0);
            var page = Node(names[i], content);
            Stretch(page, 0f, 0f, 0f, 0f);
            page.gameObject.SetActive(i == 0);
            screen.Categories[i] = new SettingsCategory { Toggle = toggle, Panel = page.gameObject };
        }
        Controls(content.Find("Controls"));

        var back = ButtonNode("Back", root, "Back", 120f, 40f);
        back.onClick.AddListener(screen.Close);
        return screen;
    }

    // The Controls page: a scroll view whose "Vertical Layout" holds a heading, a slider row and a key binding row.
    static void Controls(Transform page)
    {
        var panel = Node("ControlsPanel", page);
        Stretch(panel, 0f, 0f, 0f, 0f);
        var view = Node("Scroll View", panel);
        Stretch(view, 0f, 0f, 0f, 0f);
        var viewport = Node("Viewport", view, 720f, 420f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var layout = Node("Vertical Layout", viewport, 720f, 420f);
        layout.pivot = new Vector2(0.5f, 1f);
        layout.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 8f;
        var scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = layout;

        TextNode("SettingsLabel", layout, "Mouse", 680f, 36f, 24f).alignment = TextAlignmentOptions.MidlineLeft;

        var row = Node("SettingsSlider", layout, 680f, 36f);
        TextNode("Label", row, "Sensitivity", 180f, 30f).alignment = TextAlignmentOptions.MidlineLeft;
        var slider = Node("Slider", row, 376f, 20f).gameObject.AddComponent<Slider>();
        Node("Handle", slider.transform, 20f, 20f).gameObject.AddComponent<Image>().sprite = _circle;
        var value = TextNode("Value", slider.transform, "", 48f, 30f);
        slider.minValue = 0.1f;
        slider.maxValue = 3f;
        slider.onValueChanged.AddListener(v => value.text = v.ToString("0.0"));
        slider.value = 1f;

        var binding = TextNode("BindingLabel", layout, "Sprint", 680f, 36f);
        binding.alignment = TextAlignmentOptions.MidlineLeft;
        ButtonNode("RestoreDefault", binding.transform, "Reset", 100f, 28f);
    }

    static void Stretch(RectTransform rt, float left, float bottom, float right, float top)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>"Lobby": the LobbyInterface; its "Entries" grid holds the title/invite cell, then four player slots.</summary>
    static void LobbyScreen(Transform parent)
    {
        var lobby = Node("Lobby", parent, 900f, 200f);
        var grid = Node("Entries", lobby, 900f, 160f);
        var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize = new Vector2(150f, 160f);
        layout.spacing = new Vector2(10f, 10f);
        layout.constraint = GridLayoutGroup.Constraint.Flexible;

        var header = Node("Header", grid, 150f, 160f);
        var title = TextNode("Title", header, "Lobby", 150f, 40f, 24f);
        var invite = ButtonNode("Invite", header, "Invite", 120f, 36f);
        var slots = new RectTransform[4];
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = Node(i == 0 ? "PlayerSlot" : $"PlayerSlot ({i})", grid, 150f, 160f);
            var frame = Node("Frame", slot, 96f, 96f);
            frame.gameObject.AddComponent<Image>().sprite = _circle;
            Node("Avatar", frame, 88f, 88f).gameObject.AddComponent<RawImage>();
            TextNode("Name", slot, "", 150f, 30f).alignment = TextAlignmentOptions.Center;
            slot.gameObject.SetActive(false);
            slots[i] = slot;
        }

        var ui = lobby.gameObject.AddComponent<LobbyInterface>();
        ui.LobbyTitle = title;
        ui.InviteButton = invite;
        ui.PlayerSlots = slots;
        invite.onClick.AddListener(() => { if (ui.Lobby != null) ui.Lobby.TryOpenInviteInterface(); });
    }

    // "MainMenuPopup": the singleton stays active; its "Container" box shows while a message is open.
    static void PopupNode(Transform parent)
    {
        var root = Node("MainMenuPopup", parent, 600f, 300f);
        var popup = root.gameObject.AddComponent<MainMenuPopup>();
        var box = Node("Container", root, 600f, 300f);
        box.gameObject.AddComponent<Image>();
        popup.Container = box.gameObject;
        popup.TitleLabel = TextNode("Title", box, "", 560f, 50f, 30f);
        popup.DescriptionLabel = TextNode("Description", box, "", 560f, 160f);
        ButtonNode("Close", box, "OK", 160f, 40f).onClick.AddListener(popup.Close);
        box.gameObject.SetActive(false);
    }
}
