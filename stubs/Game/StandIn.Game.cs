// Host-facing controls of the game stand-in (not part of the game): boots the stand-in worlds,
// builds the game's scenes, makes saves, and plays the other people and the passing of time: remote
// players logging in and leaving, pots placed, game minutes, sleep, a botanist watering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StandIn;

/// <summary>The game world: boot, scenes, saves, other players, time and pots.</summary>
public static class Game
{
    static readonly List<string> _log = new List<string>();
    // The Steam ID each remote connection came from (the transport forgets it once it closes).
    static readonly Dictionary<NetworkConnection, ulong> _steamOf = new Dictionary<NetworkConnection, ulong>();

    /// <summary>The game's data folder (Boot's root): saves in Saves/, load backups in Backups/.</summary>
    public static string Root { get; private set; }

    internal static string SavesFolder => Root == null ? null : Path.Combine(Root, "Saves");

    /// <summary>What the game did, one line per event (logins, loads, saves, lobby refusals...).</summary>
    public static IReadOnlyList<string> Log => _log;

    /// <summary>
    /// Other players' games act on their own (default on): a member of the host's lobby connects when
    /// the host says "ready" there, or on entering it while its data says "ready" and it holds at most
    /// 4; a remote player whose connection ends leaves the host's lobbies (their game went back to the
    /// menu). Off: tests do both by hand (Join, StandIn.Steam.Leave).
    /// </summary>
    public static bool RemoteGames = true;

    /// <summary>
    /// Resets every stand-in world (Unity objects and time, Steam, the network, the game's and its UI's
    /// statics; not MelonLoader) and registers the "Menu", "Main" and "Tutorial" scenes. Saves go under
    /// <paramref name="root"/>. Load "Menu" next: it creates the game's persistent objects.
    /// </summary>
    public static void Boot(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(SavesFolder);
        Frames.Reset();
        Steam.Reset();
        Net.Reset();
        GameUi.Reset();
        Player.Reset();
        NPCManager.NPCRegistry.Clear();
        PlatformAuth.Reset();
        FishNetSteamAuthenticator.Current = null;
        _log.Clear();
        _steamOf.Clear();
        RemoteGames = true;

        Net.ConnectionChanged += ConnectionChanged;
        // Registered after Steam.Reset, which drops every handler.
        Callback<LobbyChatUpdate_t>.Create(RemoteGamesEnter);
        Callback<LobbyChatMsg_t>.Create(RemoteGamesHearChat);

        Scenes.Register("Menu", BuildMenu);
        Scenes.Register("Main", BuildMain);
        Scenes.Register("Tutorial", BuildTutorial);
    }

    /// <summary>
    /// A new save in <paramref name="folder"/> (relative: under Root/Saves): Game.json with the
    /// organisation, Metadata.json created now (never played), an empty Players folder.
    /// </summary>
    public static SaveInfo NewSave(string folder, string organisation)
    {
        string path = Path.GetFullPath(Path.IsPathRooted(folder) ? folder : Path.Combine(SavesFolder ?? "", folder));
        var info = new SaveInfo(path, organisation ?? "", DateTime.Now, DateTime.MinValue);
        info.Write();
        Directory.CreateDirectory(Path.Combine(path, "Players"));
        return info;
    }

    /// <summary>
    /// A Steam user's game connects to the host's server and logs in (its ticket claims
    /// <paramref name="claim"/>, their own ID when 0); the game spawns their player, which then asks
    /// for its saved data unless <paramref name="requestData"/> is false. Null when the server refused
    /// them (not running, full, auth failed, not a friend, or the mod turned them away).
    /// Add the user with StandIn.Steam.AddUser (as a friend) first.
    /// </summary>
    public static Player Join(CSteamID id, bool requestData = true, ulong claim = 0)
    {
        var auth = FishNetSteamAuthenticator.Current;
        if (auth == null) throw new InvalidOperationException("Load the Menu scene first: the game's network objects live there.");
        var conn = Net.Connect(id);
        if (conn == null)
        {
            Note($"{id.m_SteamID} couldn't connect (no server, full, or already connected)");
            return null;
        }
        _steamOf[conn] = id.m_SteamID;
        auth.OnSteamAuthBroadcast(conn, SteamSessionAuthTicket.Issue(id.m_SteamID, claim != 0 ? claim : id.m_SteamID));
        var player = conn.IsActive ? Player.Of(conn) : null;
        if (player != null && requestData) RequestData(player);
        return player;
    }

    /// <summary>
    /// A connected player's game sends its Steam login again (its ticket claiming
    /// <paramref name="claim"/>, their own ID when 0). False if they aren't connected.
    /// </summary>
    public static bool Reauthenticate(CSteamID id, ulong claim = 0)
    {
        var conn = ConnectionOf(id.m_SteamID);
        if (conn == null) return false;
        FishNetSteamAuthenticator.Current.OnSteamAuthBroadcast(conn, SteamSessionAuthTicket.Issue(id.m_SteamID, claim != 0 ? claim : id.m_SteamID));
        return true;
    }

    /// <summary>The player's game asks the host for its saved data (the server's RequestPlayerData runs).</summary>
    public static void RequestData(Player player) =>
        player.RpcLogic___RequestPlayerData_Server_2166136261(player.PlayerCode, false);

    /// <summary>The Steam user's game disconnects from the host. False if they weren't connected.</summary>
    public static bool Leave(CSteamID id)
    {
        var conn = ConnectionOf(id.m_SteamID);
        if (conn == null) return false;
        conn.Disconnect(true);
        return true;
    }

    /// <summary>Places a pot in the loaded world (water 0..1, a plant with growth 0..1 if planted); clients are sent it.</summary>
    public static Pot PlacePot(float moisture = 0.5f, bool planted = true, float growth = 0f)
    {
        if (SceneManager.GetActiveScene().name != "Main") throw new InvalidOperationException("Pots go in the Main scene.");
        var pot = Pot.Place(moisture, planted, growth);
        foreach (var c in GrowContainer.Clients(null)) pot.SyncTo(c);
        return pot;
    }

    /// <summary>Game minutes pass at once (each one: every pot's OnMinPass). The clock also runs by itself: a minute per real second.</summary>
    public static void PassMinutes(int minutes) => TimeManager.PassMinutes(minutes);

    /// <summary>The game jumps ahead: every pot's OnTimeSkipped(minutes).</summary>
    public static void SkipTime(int minutes) => TimeManager.Skip(minutes);

    /// <summary>The botanist waters the pot (WaterPotBehaviour.OnActionSuccess).</summary>
    public static void Water(GrowContainer pot)
    {
        var botanist = UnityEngine.Object.FindObjectOfType<WaterPotBehaviour>();
        if (botanist == null) throw new InvalidOperationException("No botanist: load Main first.");
        botanist._growContainer = pot;
        botanist.OnActionSuccess();
    }

    /// <summary>Everyone goes to bed (true), or wakes up (false): the night (480 minutes) is skipped and the game saves.</summary>
    public static void Sleep(bool asleep)
    {
        var sleep = NetworkSingleton<SleepController>.Instance;
        if (sleep == null) throw new InvalidOperationException("No SleepController: load Main first.");
        if (asleep) sleep.StartSleep();
        else sleep.EndSleep();
    }

    /// <summary>The water level the client was last sent for the pot; null if never.</summary>
    public static float? SentMoisture(GrowContainer pot, NetworkConnection client) =>
        pot.SentMoisture.TryGetValue(client.ClientId, out var v) ? v : (float?)null;

    /// <summary>The growth progress the client was last sent for the pot; null if never.</summary>
    public static float? SentGrowth(Pot pot, NetworkConnection client) =>
        pot.SentGrowth.TryGetValue(client.ClientId, out var v) ? v : (float?)null;

    /// <summary>
    /// A new stack of an item the game knows: baggie, jar, ogkush, soil, cuke, energydrink, paracetamol,
    /// m1911, trimmers, wateringcan, and the clothes cap, tshirt, jeans, sneakers.
    /// </summary>
    public static ItemInstance Item(string id, int quantity) => ItemCatalogue.Make(id, quantity);

    internal static void Note(string line) => _log.Add(line);

    // ------------------------------------------------------------------ scenes

    static void BuildMenu()
    {
        if (Singleton<LoadManager>.Instance == null)
        {
            var game = new GameObject("@Game");
            UnityEngine.Object.DontDestroyOnLoad(game);
            game.AddComponent<LoadManager>();
            game.AddComponent<SaveManager>();
            game.AddComponent<PlayerManager>();
            game.AddComponent<FishNetSteamAuthenticator>();
        }
        if (Singleton<Lobby>.Instance == null) new GameObject("@Lobby").AddComponent<Lobby>();
        GameUi.BuildMenu();
    }

    // A loaded world: clock, sleep, the town's people and a botanist, the save's pots, the pause menu.
    static void BuildMain()
    {
        BuildWorld();
        var load = Singleton<LoadManager>.Instance;
        if (load != null && load.IsLoading && !load.IsClient && !string.IsNullOrEmpty(load.LoadedGameFolderPath))
            SaveManager.LoadWorld(load.LoadedGameFolderPath);
        GameUi.BuildPause();
    }

    // The tutorial: the world without a save or a server, and the local player in it.
    static void BuildTutorial()
    {
        BuildWorld();
        Player.Spawn(null, SteamUser.GetSteamID().m_SteamID.ToString(), SteamFriends.GetPersonaName(), true).MarkLoaded();
        GameUi.BuildPause();
    }

    static readonly string[] FirstNames =
    {
        "Alma", "Boris", "Celia", "Dev", "Edna", "Felix", "Greta", "Hugo", "Ines", "Jonah", "Kira", "Luis", "Mae",
        "Nils", "Opal", "Pavel", "Quinn", "Rosa", "Silas", "Tess", "Umar", "Vera", "Wade", "Xena", "Yuri", "Zola",
    };

    static readonly string[] LastNames =
    {
        "Reyes", "Tanaka", "Moss", "Patel", "Fields", "Hart", "Lind", "Baptiste", "Okafor", "Price", "Voss", "Ortega",
        "Byrne", "Strand", "Keller", "Novak", "Adair", "Lowe", "Crane", "Mercer", "Haddad", "Kask", "Rowe", "Dane",
        "Sato", "Ferris",
    };

    static void BuildWorld()
    {
        var world = new GameObject("@World");
        world.AddComponent<TimeManager>();
        world.AddComponent<SleepController>();
        world.AddComponent<NPCManager>();
        for (int i = 0; i < FirstNames.Length; i++)
        {
            var npc = new GameObject("NPC " + FirstNames[i]).AddComponent<NPC>();
            npc.FirstName = FirstNames[i];
            npc.LastName = LastNames[i];
            npc.MugshotSprite = Mugshot(FirstNames[i], i);
        }
        var botanist = new GameObject("Botanist").AddComponent<NPC>();
        botanist.FirstName = "Bea";
        botanist.LastName = "Botanist";
        botanist.MugshotSprite = Mugshot("Bea", FirstNames.Length);
        botanist.gameObject.AddComponent<WaterPotBehaviour>();
    }

    static Sprite Mugshot(string name, int seed)
    {
        const int size = 32;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var rgba = new byte[size * size * 4];
        for (int p = 0; p < rgba.Length; p += 4)
        {
            rgba[p] = (byte)(40 + seed * 37 % 200);
            rgba[p + 1] = (byte)(40 + seed * 71 % 200);
            rgba[p + 2] = (byte)(40 + seed * 113 % 200);
            rgba[p + 3] = 255;
        }
        tex.LoadRawTextureData(rgba);
        var sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        sprite.name = "Mugshot_" + name;
        return sprite;
    }

    // ------------------------------------------------------------------ other players' games

    static NetworkConnection ConnectionOf(ulong steamId)
    {
        var clients = InstanceFinder.ServerManager?.Clients;
        if (clients == null) return null;
        foreach (var c in clients.Values)
            if (!c.IsLocalClient && c.IsActive && (Net.SteamIdOf(c) == steamId || _steamOf.TryGetValue(c, out var id) && id == steamId)) return c;
        return null;
    }

    static void ConnectionChanged(NetworkConnection conn, bool started)
    {
        if (started)
        {
            if (!conn.IsLocalClient && !_steamOf.ContainsKey(conn)) _steamOf[conn] = Net.SteamIdOf(conn);
            return;
        }
        // The network despawns what the connection owned.
        var player = Player.Of(conn);
        if (player != null) player.Despawn();
        if (conn.IsLocalClient || !_steamOf.TryGetValue(conn, out ulong steamId)) return;
        _steamOf.Remove(conn);
        if (!RemoteGames || steamId == 0) return;
        // Their game is back at the menu, out of the host's lobbies.
        foreach (var lobby in Steam.Lobbies)
        {
            var l = Steam.FindLobby(lobby);
            if (l != null && l.Owner == Steam.LocalId && l.Members.Contains(steamId)) Steam.Leave(steamId, lobby);
        }
    }

    // The game's rule: a player entering a running game's lobby of at most 4 whose data says "ready"
    // connects by themselves; in a larger one their game waits for the host's "ready" chat.
    static void RemoteGamesEnter(LobbyChatUpdate_t update)
    {
        if ((update.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0) return;
        var lobby = HostedLobby(update.m_ulSteamIDLobby);
        if (lobby != null && lobby.Members.Count <= Lobby.GameMaxPlayers && lobby.Data.TryGetValue("ready", out var ready) && ready == "true")
            Connect(update.m_ulSteamIDUserChanged);
    }

    // Members of a lobby the host owns connect when the host says "ready" there.
    static void RemoteGamesHearChat(LobbyChatMsg_t msg)
    {
        var lobby = msg.m_ulSteamIDUser == Steam.LocalId ? HostedLobby(msg.m_ulSteamIDLobby) : null;
        if (lobby == null || msg.m_iChatID >= lobby.Chat.Count) return;
        var body = lobby.Chat[(int)msg.m_iChatID].body;
        int end = Array.IndexOf(body, (byte)0);
        if (Encoding.UTF8.GetString(body, 0, end < 0 ? body.Length : end) != "ready") return;
        foreach (ulong member in lobby.Members.ToArray()) Connect(member);
    }

    // A lobby the host owns while the host's server runs and remote games act; else null.
    static Steam.Lobby HostedLobby(ulong id) => RemoteGames && InstanceFinder.IsServer ? Steam.OwnedLobby(id) : null;

    // A member's game connects to the host, unless it is the host's own or already connected.
    static void Connect(ulong member)
    {
        if (member == Steam.LocalId || ConnectionOf(member) != null) return;
        try { Join(new CSteamID(member)); }
        catch (Exception e) { Note($"{member} couldn't join: {e.Message}"); }
    }
}
