// Stand-in for the game's ScheduleOne.UI.Multiplayer.LobbyInterface: the lobby strip on the main menu.
// It shows the lobby's members in a grid of four player slots under a "Lobby (n/4)" title, and an
// Invite button for the host (or when not in a lobby). Not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#if IL2CPP
namespace Il2CppScheduleOne.UI.Multiplayer;
#else
namespace ScheduleOne.UI.Multiplayer;
#endif

/// <summary>The lobby screen; PlayerSlots are the grid's children after the title cell.</summary>
public class LobbyInterface : MonoBehaviour
{
    // The game's own lobby size.
    const int GameMaxPlayers = 4;

    public Lobby Lobby;
    public TextMeshProUGUI LobbyTitle;
    public Button InviteButton;
    public NativeRects PlayerSlots;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Lobby = Singleton<Lobby>.Instance;
        if (Lobby != null) Lobby.onLobbyChange += UpdateUI;
        UpdateUI();
    }

    void OnDestroy()
    {
        // The Lobby outlives the menu scene; a destroyed screen must not be called again.
        if (Lobby != null) Lobby.onLobbyChange -= UpdateUI;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        if (this == null) return;
        UpdatePlayers();
        UpdateButtons();
    }

    /// <summary>The title with the member count, then one shown slot per member with the member's name; other slots hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayers()
    {
        var members = Members();
        if (LobbyTitle != null) LobbyTitle.text = $"Lobby ({members.Count}/{GameMaxPlayers})";
        if (PlayerSlots == null) return;
        for (int i = 0; i < PlayerSlots.Length; i++)
        {
            var slot = PlayerSlots[i];
            if (slot == null) continue;
            bool used = i < members.Count;
            slot.gameObject.SetActive(used);
            var label = used ? slot.Find("Name") : null;
            if (label != null) label.GetComponent<TextMeshProUGUI>().text = SteamFriends.GetFriendPersonaName(members[i]);
        }
    }

    /// <summary>Invite is offered to the host while the lobby has room, and to a player not in a lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateButtons()
    {
        if (InviteButton == null) return;
        bool show = Lobby == null || !Lobby.IsInLobby || Lobby.IsHost && Lobby.PlayerCount < GameMaxPlayers;
        InviteButton.gameObject.SetActive(show);
    }

    // The lobby's members (the player list has empty entries, which are skipped); alone when not in a lobby.
    List<CSteamID> Members()
    {
        var list = new List<CSteamID>();
        if (Lobby == null || !Lobby.IsInLobby)
        {
            list.Add(SteamUser.GetSteamID());
            return list;
        }
        if (Lobby.Players != null)
            foreach (var id in Lobby.Players)
                if (id.m_SteamID != 0) list.Add(id);
        return list;
    }
}
