// Stand-in for the game's ScheduleOne.Networking: the Lobby (the game's side of a Steam lobby, sized
// for 4), the SteamLobbyService that talks to Steam through Steamworks callbacks, and the server's
// Steam login step (FishNetSteamAuthenticator). Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using StandIn;

#if IL2CPP
namespace Il2CppScheduleOne.Networking;
#else
namespace ScheduleOne.Networking;
#endif

/// <summary>The game's lobby: one Steam lobby at a time through its service; persists across scenes.</summary>
public class Lobby : Singleton<Lobby>
{
    /// <summary>The game's own lobby size.</summary>
    internal const int GameMaxPlayers = 4;

    /// <summary>The Steam lobby service (made in Start).</summary>
    public SteamLobbyService _lobbyService;

    /// <summary>Raised whenever the lobby or its members change.</summary>
    public event Action onLobbyChange;

    public bool IsInLobby => _lobbyService != null && _lobbyService.IsInLobby;

    public bool IsHost => _lobbyService != null && _lobbyService.IsHost;

    /// <summary>Members the game lists (the filled entries of Players).</summary>
    public int PlayerCount => _lobbyService != null ? _lobbyService.PlayerCount : 0;

    /// <summary>The member list the service keeps (empty entries are default ids).</summary>
    public NativeSteamIds Players => _lobbyService?._players ?? new CSteamID[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        if (ReferenceEquals(Instance, this)) DontDestroyOnLoad(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        CreateLobbyService();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateLobbyService()
    {
        _lobbyService = new SteamLobbyService(this);
        _lobbyService.Initialize();
    }

    /// <summary>Asks Steam for a lobby of the game's size (4); the lobby comes with Steam's callbacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateLobby()
    {
        _lobbyService?.CreateLobby(GameMaxPlayers);
    }

    /// <summary>
    /// Opens Steam's invite overlay while the lobby has room for the game's 4. Outside a lobby it asks
    /// for one first, so the overlay call that follows has no lobby yet (Steam answers later).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryOpenInviteInterface()
    {
        if (_lobbyService == null) return;
        if (!IsInLobby) CreateLobby();
        else if (PlayerCount >= GameMaxPlayers) return;
        _lobbyService.OpenInviteUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendLobbyMessage(string message)
    {
        _lobbyService?.SendMessage(message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData(string key, string value)
    {
        _lobbyService?.SetLobbyData(key, value);
    }

    public void LeaveLobby()
    {
        _lobbyService?.LeaveLobby();
    }

    internal void Changed()
    {
        onLobbyChange?.Invoke();
    }
}

/// <summary>The game's Steam lobby: creates, joins and leaves lobbies and keeps the member list from Steam's callbacks.</summary>
#if IL2CPP
public class SteamLobbyService : Il2CppSystem.Object
#else
public class SteamLobbyService
#endif
{
    readonly Lobby _lobby;
    // Kept so the handlers stay registered while the service lives.
    readonly List<IDisposable> _callbacks = new List<IDisposable>();

    /// <summary>The lobby the game is in (default when none).</summary>
    public CSteamID _lobbySteamID;

    /// <summary>Members by slot; sized for the game's 4 players by Initialize. Loops go by its Length.</summary>
    public NativeSteamIds _players = new CSteamID[0];

    internal SteamLobbyService(Lobby lobby) { _lobby = lobby; }

    public bool IsInLobby { get; private set; }

    /// <summary>In a lobby the local Steam user owns.</summary>
    public bool IsHost => IsInLobby && SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID == SteamUser.GetSteamID().m_SteamID;

    /// <summary>The filled entries of _players.</summary>
    public int PlayerCount
    {
        get
        {
            int n = 0;
            foreach (var id in _players) if (id.m_SteamID != 0) n++;
            return n;
        }
    }

    /// <summary>Sizes the member list for the game's 4 players and registers for Steam's lobby callbacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        _players = new CSteamID[Lobby.GameMaxPlayers];
        _callbacks.Add(Callback<LobbyCreated_t>.Create(OnLobbyCreated));
        _callbacks.Add(Callback<LobbyEnter_t>.Create(OnLobbyEntered));
        _callbacks.Add(Callback<LobbyChatUpdate_t>.Create(PlayerEnterOrLeave));
        _callbacks.Add(Callback<LobbyChatMsg_t>.Create(OnLobbyChatMessage));
    }

    /// <summary>Asks Steam for a friends-only lobby for <paramref name="maxPlayers"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateLobby(int maxPlayers)
    {
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxPlayers);
    }

    /// <summary>Steam made the lobby: the game writes its data (owner, version, loading and ready state, size).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyCreated(LobbyCreated_t result)
    {
        if (result.m_eResult != EResult.k_EResultOK)
        {
            Game.Note("Couldn't create a lobby: " + result.m_eResult);
            _lobby.Changed();
            return;
        }
        var id = new CSteamID(result.m_ulSteamIDLobby);
        var load = Singleton<LoadManager>.Instance;
        string size = SteamMatchmaking.GetLobbyMemberLimit(id).ToString();
        SteamMatchmaking.SetLobbyData(id, "owner", SteamUser.GetSteamID().m_SteamID.ToString());
        SteamMatchmaking.SetLobbyData(id, "version", Application.version);
        SteamMatchmaking.SetLobbyData(id, "host_loading", load != null && load.IsLoading ? "true" : "false");
        SteamMatchmaking.SetLobbyData(id, "ready", load != null && load.IsGameLoaded ? "true" : "false");
        SteamMatchmaking.SetLobbyData(id, "load_tutorial", "false");
        SteamMatchmaking.SetLobbyData(id, "max_players", size);
        SteamMatchmaking.SetLobbyData(id, "num_slots", size);
        Game.Note("Created lobby " + result.m_ulSteamIDLobby);
    }

    /// <summary>
    /// The local user entered a lobby (their own, or someone else's). In someone else's lobby whose
    /// "version" is set and differs from this game's, the game leaves again and says why.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyEntered(LobbyEnter_t result)
    {
        if (result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            Game.Note("Couldn't enter lobby " + result.m_ulSteamIDLobby + " (" + (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse + ")");
            _lobby.Changed();
            return;
        }
        _lobbySteamID = new CSteamID(result.m_ulSteamIDLobby);
        IsInLobby = true;
        UpdateLobbyMembers();
        if (!IsHost)
        {
            string theirs = SteamMatchmaking.GetLobbyData(_lobbySteamID, "version");
            if (theirs.Length > 0 && theirs != Application.version)
            {
                LeaveLobby();
                Game.Note($"Left lobby {result.m_ulSteamIDLobby}: it runs version '{theirs}', this game '{Application.version}'");
                Singleton<MainMenuPopup>.Instance?.Open("Version mismatch",
                    $"The host is on version {theirs}, you are on {Application.version}.", true);
                return;
            }
        }
        _lobby.Changed();
    }

    /// <summary>
    /// Someone entered or left the game's lobby: the member list is read again. (A player entering a
    /// running game's lobby of at most 4 connects by themselves: their own game reads "ready".)
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerEnterOrLeave(LobbyChatUpdate_t result)
    {
        if (!IsInLobby || result.m_ulSteamIDLobby != _lobbySteamID.m_SteamID) return;
        UpdateLobbyMembers();
        _lobby.Changed();
    }

    /// <summary>A chat line in the game's lobby; a client whose lobby owner says "ready" joins the owner's game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyChatMessage(LobbyChatMsg_t result)
    {
        if (!IsInLobby || result.m_ulSteamIDLobby != _lobbySteamID.m_SteamID) return;
        // Steam fills the buffer it is handed (an Il2Cpp array is a copy of a managed one, so read that).
        NativeBytes buffer = new byte[4096];
        int n = SteamMatchmaking.GetLobbyChatEntry(_lobbySteamID, (int)result.m_iChatID, out CSteamID sender, buffer, buffer.Length, out _);
        var body = buffer.Take(Math.Max(0, n)).ToArray();
        int end = Array.IndexOf(body, (byte)0);
        string text = Encoding.UTF8.GetString(body, 0, end < 0 ? body.Length : end);
        ulong owner = SteamMatchmaking.GetLobbyOwner(_lobbySteamID).m_SteamID;
        if (text == "ready" && sender.m_SteamID == owner && owner != SteamUser.GetSteamID().m_SteamID)
            Singleton<LoadManager>.Instance?.JoinAsClient(owner);
    }

    /// <summary>Reads the members from Steam into _players, slot by slot (as many as it holds).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLobbyMembers()
    {
        int count = IsInLobby ? SteamMatchmaking.GetNumLobbyMembers(_lobbySteamID) : 0;
        for (int i = 0; i < _players.Length; i++)
            _players[i] = i < count ? SteamMatchmaking.GetLobbyMemberByIndex(_lobbySteamID, i) : default;
    }

    /// <summary>Joins a lobby (leaving the current one first); LobbyEnter_t says how it went.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinLobby(CSteamID lobbyId)
    {
        if (IsInLobby) LeaveLobby();
        SteamMatchmaking.JoinLobby(lobbyId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        if (!IsInLobby) return;
        SteamMatchmaking.LeaveLobby(_lobbySteamID);
        _lobbySteamID = default;
        IsInLobby = false;
        UpdateLobbyMembers();
        _lobby.Changed();
    }

    /// <summary>Steam's invite overlay for the game's lobby.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenInviteUI()
    {
        SteamFriends.ActivateGameOverlayInviteDialog(_lobbySteamID);
    }

    /// <summary>Sends a chat line to the lobby: UTF-8 with a NUL at the end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMessage(string message)
    {
        var text = Encoding.UTF8.GetBytes(message ?? "");
        var body = new byte[text.Length + 1];
        Array.Copy(text, body, text.Length);
        SteamMatchmaking.SendLobbyChatMsg(_lobbySteamID, body, body.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData(string key, string value)
    {
        SteamMatchmaking.SetLobbyData(_lobbySteamID, key, value);
    }
}

/// <summary>The server's login step: a client sends its Steam ticket, the host checks it and answers.</summary>
public class FishNetSteamAuthenticator : MonoBehaviour
{
    internal static FishNetSteamAuthenticator Current;

    // The Steam ID each connection claimed when it logged in, by client id.
    [NonSerialized] readonly Dictionary<int, ulong> _claims = new Dictionary<int, ulong>();

    void Awake() => Current = this;

    void OnDestroy()
    {
        if (ReferenceEquals(Current, this)) Current = null;
    }

    /// <summary>
    /// A client's login: Steam checks the ticket and opens an auth session (it refuses a second one
    /// for an account that has one), then the host lets in only its Steam friends. The answer goes
    /// back through SendAuthenticationResponse.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSteamAuthBroadcast(NetworkConnection conn, SteamSessionAuthTicket auth)
    {
        if (conn == null || !conn.IsActive) return;
        if (auth?.Ticket == null || auth.Ticket.Length == 0)
        {
            SendAuthenticationResponse(conn, false);
            return;
        }
        _claims[conn.ClientId] = auth.SteamId;
        var result = PlatformAuth.BeginAuthSession(auth);
        bool ok = result == EBeginAuthSessionResult.OK;
        if (!ok) Game.Note($"Connection {conn.ClientId} ({auth.SteamId}) failed Steam auth: {result}");
        else if (!PlatformFriends.IsLocalPlayerFriendsWith(new CSteamID(auth.SteamId)))
        {
            ok = false;
            PlatformAuth.EndAuthSession(new CSteamID(auth.SteamId));
            Game.Note($"Connection {conn.ClientId} ({auth.SteamId}) refused: not a friend");
        }
        SendAuthenticationResponse(conn, ok);
    }

    /// <summary>
    /// Answers the client. Accepted: the connection is authenticated and, on its first login, the
    /// game spawns its player. Refused: the server drops the connection.
    /// </summary>
    public void SendAuthenticationResponse(NetworkConnection conn, bool authenticated)
    {
        if (conn == null || !conn.IsActive) return;
        if (!authenticated)
        {
            conn.Disconnect(true);
            return;
        }
        bool first = !conn.Authenticated;
        conn.Authenticated = true;
        if (!first || Player.Of(conn) != null) return;
        var load = Singleton<LoadManager>.Instance;
        if (load == null || !load.IsGameLoaded) return;
        ulong id = _claims.TryGetValue(conn.ClientId, out var claimed) ? claimed : StandIn.Net.SteamIdOf(conn);
        Player.Spawn(conn, id.ToString(), SteamFriends.GetFriendPersonaName(new CSteamID(id)), false);
        // A new client is sent the world as it is now.
        foreach (var pot in UnityEngine.Object.FindObjectsOfType<Pot>(false)) pot.SyncTo(conn);
        Game.Note($"Connection {conn.ClientId} logged in as {id}");
    }
}
