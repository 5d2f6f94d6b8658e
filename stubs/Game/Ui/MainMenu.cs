// Stand-in for the game's menu scripts in ScheduleOne.UI.MainMenu: MenuScreen (a screen that hides the
// one it was opened from and goes back to it on Close), SettingsScreen with its category tabs, and
// MainMenuPopup (a titled message box with its two Open overloads). Not the real game.
using System;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.UI.MainMenu;
#else
namespace ScheduleOne.UI.MainMenu;
#endif

/// <summary>One screen of a menu: Open hides PreviousScreen and shows this one, Close goes back to PreviousScreen.</summary>
public class MenuScreen : MonoBehaviour
{
    public CanvasGroup Group;
    public MonoState State;
    public MenuScreen PreviousScreen;
    /// <summary>Which open screen a back key leaves first (higher first); the mod carries it over to its copies.</summary>
    public int ExitInputPriority;

    // Runtime state, not part of a copy (Unity doesn't serialize it either).
    [NonSerialized] bool _open;

    public bool IsOpen => _open;

    public void Open()
    {
        if (_open) return;
        if (PreviousScreen != null && PreviousScreen.IsOpen) PreviousScreen.Hide();
        Show(true);
    }

    public void Close()
    {
        if (!_open) return;
        Show(false);
        if (PreviousScreen != null) PreviousScreen.Open();
    }

    /// <summary>Closes without going back (the screen that replaces it, or the pause menu resuming, does this).</summary>
    internal void Hide()
    {
        if (_open) Show(false);
    }

    void Show(bool on)
    {
        _open = on;
        gameObject.SetActive(on);
        if (Group != null)
        {
            Group.alpha = on ? 1f : 0f;
            Group.interactable = on;
            Group.blocksRaycasts = on;
        }
    }
}

/// <summary>The Settings screen: a MenuScreen with a tab bar of categories, each showing its own panel.</summary>
public class SettingsScreen : MenuScreen
{
    public SettingsCategory[] Categories;

    void Awake()
    {
        if (Categories == null) return;
        for (int i = 0; i < Categories.Length; i++)
        {
            int index = i;
            Categories[i].Toggle.onValueChanged.AddListener(on => { if (on) Select(index); });
        }
    }

    void Select(int index)
    {
        for (int i = 0; i < Categories.Length; i++)
        {
            var category = Categories[i];
            bool on = i == index;
            category.Toggle.SetIsOnWithoutNotify(on);
            var frame = category.Toggle.transform.Find("Selected Frame");
            if (frame != null) frame.gameObject.SetActive(on);
            if (category.Panel != null) category.Panel.SetActive(on);
        }
    }
}

/// <summary>One settings category: its tab toggle and the panel it shows.</summary>
[Serializable]
public class SettingsCategory
{
    public Toggle Toggle;
    public GameObject Panel;
}

/// <summary>The main menu's message box: a title (red when bad news) and a description, closed with its button.</summary>
public class MainMenuPopup : Singleton<MainMenuPopup>
{
    static readonly Color Bad = new Color(0.86f, 0.33f, 0.3f);

    /// <summary>The box itself; hidden until Open.</summary>
    public GameObject Container;
    public TextMeshProUGUI TitleLabel;
    public TextMeshProUGUI DescriptionLabel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(Data data)
    {
        if (data == null) return;
        Show(data.Title, data.Description, data.IsBad);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(string title, string description, bool isBad) => Show(title, description, isBad);

    internal void Close() => Container.SetActive(false);

    void Show(string title, string description, bool isBad)
    {
        TitleLabel.text = title ?? "";
        TitleLabel.color = isBad ? Bad : Color.white;
        DescriptionLabel.text = description ?? "";
        Container.SetActive(true);
    }

    /// <summary>What a popup shows.</summary>
    public class Data
    {
        public string Title;
        public string Description;
        public bool IsBad;

        public Data(string title, string description, bool isBad)
        {
            Title = title;
            Description = description;
            IsBad = isBad;
        }
    }
}
