// Stand-in for the game's ScheduleOne.Persistence: save folders (Game.json, Metadata.json, Pots.json,
// Players/), loading one into the "Main" scene as the host, joining someone else's game as a client,
// going back to the menu, and saving. Not the real game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

#if IL2CPP
namespace Il2CppScheduleOne.Persistence;
#else
namespace ScheduleOne.Persistence;
#endif

/// <summary>One save: its folder, organisation and dates.</summary>
public class SaveInfo
{
    public string SavePath;
    public string OrganisationName;
    public DateTime DateCreated;
    /// <summary>When the save was last loaded; DateTime.MinValue if never.</summary>
    public DateTime DateLastPlayed;

    public SaveInfo(string savePath, string organisationName, DateTime dateCreated, DateTime dateLastPlayed)
    {
        SavePath = savePath;
        OrganisationName = organisationName;
        DateCreated = dateCreated;
        DateLastPlayed = dateLastPlayed;
    }

    /// <summary>The save in a folder, from its Game.json and Metadata.json; null if it has none.</summary>
    internal static SaveInfo Read(string folder)
    {
        try
        {
            string game = Path.Combine(folder, "Game.json"), meta = Path.Combine(folder, "Metadata.json");
            if (!File.Exists(game) || !File.Exists(meta)) return null;
            var g = Json.Members(File.ReadAllText(game));
            var m = Json.Members(File.ReadAllText(meta));
            return new SaveInfo(Path.GetFullPath(folder), Json.Str(Json.Get(g, "OrganisationName")) ?? "",
                Date(Json.Get(m, "CreationDate")), Date(Json.Get(m, "LastPlayedDate")));
        }
        catch { return null; }
    }

    static DateTime Date(string raw) =>
        DateTime.TryParse(Json.Str(raw) ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.MinValue;

    /// <summary>Writes Game.json and Metadata.json.</summary>
    internal void Write()
    {
        Directory.CreateDirectory(SavePath);
        string version = Json.Quote(Application.version);
        File.WriteAllText(Path.Combine(SavePath, "Game.json"), Json.Object(new[]
        {
            ItemInstance.Member("DataType", "\"GameData\""),
            ItemInstance.Member("DataVersion", "0"),
            ItemInstance.Member("GameVersion", version),
            ItemInstance.Member("OrganisationName", Json.Quote(OrganisationName)),
        }));
        File.WriteAllText(Path.Combine(SavePath, "Metadata.json"), Json.Object(new[]
        {
            ItemInstance.Member("DataType", "\"MetaData\""),
            ItemInstance.Member("DataVersion", "0"),
            ItemInstance.Member("GameVersion", version),
            ItemInstance.Member("CreationDate", Json.Quote(DateCreated.ToString("o", CultureInfo.InvariantCulture))),
            ItemInstance.Member("LastPlayedDate", Json.Quote(DateLastPlayed.ToString("o", CultureInfo.InvariantCulture))),
        }));
    }
}

/// <summary>Loads saves and moves between the menu and a game.</summary>
public class LoadManager : Singleton<LoadManager>
{
    /// <summary>The save played most recently (by its Metadata.json) among the game's saves; null if none was played.</summary>
    public static SaveInfo LastPlayedGame =>
        Game.SavesFolder == null || !Directory.Exists(Game.SavesFolder) ? null
            : Directory.GetDirectories(Game.SavesFolder).Select(SaveInfo.Read)
                .Where(s => s != null && s.DateLastPlayed > DateTime.MinValue)
                .OrderByDescending(s => s.DateLastPlayed).FirstOrDefault();

    public bool IsLoading { get; private set; }

    public bool IsGameLoaded { get; private set; }

    /// <summary>The loaded save's folder; "" when none is (also as a client, who has no save).</summary>
    public string LoadedGameFolderPath { get; private set; } = "";

    public SaveInfo ActiveSaveInfo { get; private set; }

    /// <summary>In someone else's game (not hosting).</summary>
    internal bool IsClient { get; private set; }

    /// <summary>
    /// Loads the save into "Main" as the host: optionally backs the folder up first, builds the world
    /// from it, starts the server, spawns the local player and loads their data. In a lobby it
    /// owns, the game marks the lobby loading, then ready, and tells its members ("ready") to connect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame(SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
    {
        if (info == null || string.IsNullOrEmpty(info.SavePath) || !Directory.Exists(info.SavePath))
        {
            Game.Note("Couldn't load the save: its folder doesn't exist");
            return;
        }
        if (IsLoading && !allowLoadStacking) return;
        if (IsGameLoaded) Unload();
        if (allowSaveBackup) Backup(info.SavePath);

        var lobby = Singleton<Lobby>.Instance;
        bool hosting = lobby != null && lobby.IsInLobby && lobby.IsHost;
        if (hosting) lobby.SetLobbyData("host_loading", "true");

        IsLoading = true;
        IsClient = false;
        ActiveSaveInfo = info;
        LoadedGameFolderPath = info.SavePath;
        try
        {
            SceneManager.LoadScene("Main");
            var local = StandIn.Net.StartServer();
            var me = Player.Spawn(local, SteamUser.GetSteamID().m_SteamID.ToString(), SteamFriends.GetPersonaName(), true);
            me.RpcLogic___RequestPlayerData_Server_2166136261(me.PlayerCode, true);
            info.DateLastPlayed = DateTime.Now;
            info.Write();
        }
        finally { IsLoading = false; }
        IsGameLoaded = true;
        Singleton<SaveManager>.Instance?.MarkSaved();
        Game.Note("Loaded " + Path.GetFileName(info.SavePath) + " as host");

        if (hosting && lobby != null && lobby.IsInLobby)
        {
            lobby.SetLobbyData("host_loading", "false");
            lobby.SetLobbyData("ready", "true");
            lobby.SendLobbyMessage("ready");
        }
    }

    /// <summary>
    /// Back to the main menu: the game ends (the server stops), the lobby is left unless
    /// <paramref name="stayInLobby"/>, "Menu" loads and shows <paramref name="popup"/>; then
    /// <paramref name="loadAfter"/>, if given, is loaded.
    /// </summary>
    public void ExitToMenu(SaveInfo loadAfter, MainMenuPopup.Data popup, bool stayInLobby)
    {
        Unload();
        if (!stayInLobby) Singleton<Lobby>.Instance?.LeaveLobby();
        SceneManager.LoadScene("Menu");
        if (popup != null) Singleton<MainMenuPopup>.Instance?.Open(popup);
        if (loadAfter != null) StartGame(loadAfter, false, true);
    }

    /// <summary>Joins the lobby owner's game as a client (when they say "ready"): "Main" loads with the local player in it.</summary>
    internal void JoinAsClient(ulong host)
    {
        if (IsGameLoaded || IsLoading) return;
        IsLoading = true;
        IsClient = true;
        ActiveSaveInfo = null;
        LoadedGameFolderPath = "";
        try
        {
            SceneManager.LoadScene("Main");
            Player.Spawn(null, SteamUser.GetSteamID().m_SteamID.ToString(), SteamFriends.GetPersonaName(), true).MarkLoaded();
        }
        finally { IsLoading = false; }
        IsGameLoaded = true;
        Game.Note($"Joined {SteamFriends.GetFriendPersonaName(new CSteamID(host))}'s game as a client");
    }

    void Unload()
    {
        if (!IsClient) StandIn.Net.StopServer();
        foreach (var p in Player.PlayerList.ToArray()) if (p != null) p.Despawn();
        IsGameLoaded = false;
        IsClient = false;
        ActiveSaveInfo = null;
        LoadedGameFolderPath = "";
    }

    // The game keeps one copy of the save as it was before this load: <root>/Backups/<folder name>.
    static void Backup(string save)
    {
        if (Game.Root == null) return;
        string dest = Path.Combine(Game.Root, "Backups", Path.GetFileName(Path.GetFullPath(save).TrimEnd('/', '\\')));
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        foreach (var file in Directory.GetFiles(save, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dest, file.Substring(save.Length).TrimStart('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to, true);
        }
    }
}

/// <summary>Saves the loaded game: the save's files, the world and every player.</summary>
public class SaveManager : Singleton<SaveManager>
{
    float _lastSave;

    /// <summary>True while a save is being written.</summary>
    public bool IsSaving { get; private set; }

    /// <summary>Real seconds since the game last saved (or was loaded).</summary>
    public float SecondsSinceLastSave => Time.realtimeSinceStartup - _lastSave;

    /// <summary>As the host of a loaded game: writes Game.json, Metadata.json, Pots.json and each player's files (PlayerManager.SavePlayer).</summary>
    public void Save()
    {
        var load = Singleton<LoadManager>.Instance;
        if (IsSaving || load == null || !load.IsGameLoaded || load.IsClient || !InstanceFinder.IsServer) return;
        IsSaving = true;
        try
        {
            load.ActiveSaveInfo?.Write();
            WriteWorld(load.LoadedGameFolderPath);
            var players = Singleton<PlayerManager>.Instance;
            foreach (var p in Player.PlayerList.ToArray())
                if (p != null && players != null) players.SavePlayer(p);
        }
        finally
        {
            IsSaving = false;
            _lastSave = Time.realtimeSinceStartup;
        }
        Game.Note("Saved the game");
    }

    internal void MarkSaved() => _lastSave = Time.realtimeSinceStartup;

    // Pots.json: each pot's water, and its plant's growth when it has one.
    static void WriteWorld(string folder)
    {
        var pots = UnityEngine.Object.FindObjectsOfType<Pot>(false).Select(p => "{" +
            "\"Moisture\":" + Json.Float(p._currentMoistureAmount) +
            ",\"Planted\":" + (p.Plant != null ? "true" : "false") +
            ",\"Growth\":" + Json.Float(p.Plant != null ? p.Plant.NormalizedGrowthProgress : 0f) + "}");
        File.WriteAllText(Path.Combine(folder, "Pots.json"), Json.Object(new[]
        {
            ItemInstance.Member("DataType", "\"PotListData\""),
            ItemInstance.Member("DataVersion", "0"),
            ItemInstance.Member("GameVersion", Json.Quote(Application.version)),
            ItemInstance.Member("Pots", Json.Array(pots)),
        }));
    }

    /// <summary>Places the pots Pots.json lists (the Main scene's builder calls it while a save loads).</summary>
    internal static void LoadWorld(string folder)
    {
        string path = Path.Combine(folder, "Pots.json");
        if (!File.Exists(path)) return;
        foreach (var raw in Json.Elements(Json.Get(Json.Members(File.ReadAllText(path)), "Pots")))
        {
            var m = Json.Members(raw);
            Pot.Place((float)(Json.Num(Json.Get(m, "Moisture")) ?? 0),
                Json.Get(m, "Planted") == "true", (float)(Json.Num(Json.Get(m, "Growth")) ?? 0));
        }
    }
}
