// Stand-in for the game's ScheduleOne.PlayerScripts: the player objects on the network (one per
// logged-in connection), their inventory, and how the host saves and loads their files
// Players/Player_<code>/{Inventory,Clothing,Appearance}.json in the loaded save. Not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

#if IL2CPP
namespace Il2CppScheduleOne.PlayerScripts;
#else
namespace ScheduleOne.PlayerScripts;
#endif

/// <summary>A player in the world: who they are, their connection, their avatar and their saved data.</summary>
public class Player : MonoBehaviour
{
    /// <summary>Every spawned player, the local one included, in spawn order.</summary>
    public static List<Player> PlayerList = new List<Player>();

    /// <summary>This machine's own player; null outside a game.</summary>
    public static Player Local { get; private set; }

    /// <summary>The player's SteamID64 as text, the name of their save folder (Player_&lt;code&gt;).</summary>
    public string PlayerCode { get; private set; }

    public string PlayerName { get; private set; }

    public bool IsLocalPlayer { get; private set; }

    /// <summary>True once the player's saved data has been read (RequestPlayerData).</summary>
    public bool PlayerLoaded { get; private set; }

    /// <summary>The connection the player came in on (the host's own client for the local player).</summary>
    public NetworkConnection Connection { get; private set; }

    /// <summary>The connection that owns this network object (FishNet's NetworkBehaviour.Owner).</summary>
    public NetworkConnection Owner => Connection;

    /// <summary>The player's character model, on the child object "Avatar".</summary>
    public Avatar Avatar;

    // The saved texts as loaded; null until the player's data has loaded.
    [NonSerialized] string _clothing;
    [NonSerialized] string _appearance;

    internal static Vector3 SpawnPoint => new Vector3(12f, 1f, -4f);

    /// <summary>The game spawns a player object for a connection (FishNet's player prefab).</summary>
    internal static Player Spawn(NetworkConnection conn, string code, string name, bool local)
    {
        var go = new GameObject("Player (" + name + ")");
        var p = go.AddComponent<Player>();
        p.Connection = conn;
        p.PlayerCode = code;
        p.PlayerName = name;
        p.IsLocalPlayer = local;
        go.transform.SetPositionAndRotation(SpawnPoint + new Vector3(PlayerList.Count * 1.5f, 0f, 0f), Quaternion.identity);
        go.AddComponent<PlayerInventory>();
        p.Avatar = Avatar.Build(go.transform, local);
        PlayerList.Add(p);
        if (local) Local = p;
        return p;
    }

    /// <summary>The network despawns the player: off the list at once, the object at the end of the frame.</summary>
    internal void Despawn()
    {
        Forget();
        UnityEngine.Object.Destroy(gameObject);
    }

    void OnDestroy() => Forget();

    void Forget()
    {
        PlayerList.Remove(this);
        if (ReferenceEquals(Local, this)) Local = null;
    }

    /// <summary>On a client the host sends the player's data; the stand-in has no host machine, so it counts as received.</summary>
    internal void MarkLoaded() => PlayerLoaded = true;

    internal static Player Of(NetworkConnection conn) =>
        conn == null ? null : PlayerList.FirstOrDefault(p => p != null && ReferenceEquals(p.Connection, conn));

    internal static void Reset()
    {
        PlayerList.Clear();
        Local = null;
    }

    /// <summary>What the player wears, as Clothing.json holds it (no items while their data hasn't loaded).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetClothingString()
    {
        return _clothing ?? ClothingJson(new string[0]);
    }

    /// <summary>Writes Inventory.json, Clothing.json and Appearance.json into Players/Player_&lt;code&gt; of the loaded save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteData()
    {
        string dir = Folder(PlayerCode);
        if (dir == null) return;
        Directory.CreateDirectory(dir);
        var inventory = GetComponent<PlayerInventory>();
        if (inventory != null) File.WriteAllText(Path.Combine(dir, "Inventory.json"), inventory.ToJson());
        File.WriteAllText(Path.Combine(dir, "Clothing.json"), GetClothingString());
        File.WriteAllText(Path.Combine(dir, "Appearance.json"), _appearance ?? DefaultAppearance());
    }

    /// <summary>
    /// The server's side of the player's "send me my data" request: reads their saved files (a new
    /// player starts empty, in the default outfit), gives them to the player and marks them loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___RequestPlayerData_Server_2166136261(string playerCode, bool isHost)
    {
        string dir = Folder(playerCode);
        string Read(string file) => dir != null && File.Exists(Path.Combine(dir, file)) ? File.ReadAllText(Path.Combine(dir, file)) : null;

        var inventory = GetComponent<PlayerInventory>();
        string inv = Read("Inventory.json");
        if (inventory != null)
        {
            if (inv != null) inventory.Load(inv);
            else inventory.Clear();
        }
        _clothing = Read("Clothing.json") ?? ClothingJson(new[] { "cap", "tshirt", "jeans", "sneakers" });
        _appearance = Read("Appearance.json") ?? DefaultAppearance();
        PlayerLoaded = true;
        StandIn.Game.Note($"Loaded {(isHost ? "the host's" : PlayerName + "'s")} data ({(inv != null ? "saved" : "new player")})");
    }

    static string Folder(string code)
    {
        var load = Singleton<LoadManager>.Instance;
        string save = load != null ? load.LoadedGameFolderPath : null;
        if (string.IsNullOrEmpty(save) || string.IsNullOrEmpty(code)) return null;
        return Path.Combine(save, "Players", "Player_" + code);
    }

    static string ClothingJson(IEnumerable<string> ids) => Json.Object(new[]
    {
        ItemInstance.Member("DataType", "\"ClothingListData\""),
        ItemInstance.Member("DataVersion", "0"),
        ItemInstance.Member("GameVersion", Json.Quote(Application.version)),
        ItemInstance.Member("Items", Json.Array(ids.Select(id =>
            Json.Quote(ItemCatalogue.Make(id, 1).GetItemData().GetJson(false))))),
    });

    static string DefaultAppearance() => Json.Object(new[]
    {
        ItemInstance.Member("DataType", "\"AvatarSettingsData\""),
        ItemInstance.Member("DataVersion", "0"),
        ItemInstance.Member("GameVersion", Json.Quote(Application.version)),
        ItemInstance.Member("SkinColor", "\"#C8A07A\""),
        ItemInstance.Member("HairStyle", "\"Short\""),
    });
}

/// <summary>A player's eight inventory slots and cash; Instance is the local player's.</summary>
public class PlayerInventory : PlayerSingleton<PlayerInventory>
{
    internal const int SlotCount = 8;

    [NonSerialized] readonly List<ItemSlot> _slots = new List<ItemSlot>();

    /// <summary>The player's money.</summary>
    public CashInstance cashInstance;

    public override void Awake()
    {
        for (int i = 0; i < SlotCount; i++) _slots.Add(new ItemSlot());
        cashInstance = new CashInstance(0f);
        base.Awake();
    }

    public List<ItemSlot> GetAllInventorySlots() => new List<ItemSlot>(_slots);

    /// <summary>How many of the item the slots hold in all.</summary>
    public uint GetAmountOfItem(string ID)
    {
        uint n = 0;
        foreach (var s in _slots)
            if (s.ItemInstance != null && s.ItemInstance.ID == ID) n += (uint)Math.Max(0, s.ItemInstance.Quantity);
        return n;
    }

    /// <summary>True when <paramref name="quantity"/> of the item fit: topped-up stacks of it plus empty slots.</summary>
    public bool CanItemFitInInventory(ItemInstance item, int quantity)
    {
        if (item == null || quantity <= 0) return false;
        int room = 0, limit = Math.Max(1, item.StackLimit);
        foreach (var s in _slots)
        {
            if (s.IsLocked) continue;
            if (s.ItemInstance == null) room += limit;
            else if (s.ItemInstance.CanStackWith(item)) room += Math.Max(0, limit - s.ItemInstance.Quantity);
        }
        return room >= quantity;
    }

    /// <summary>Adds the stack: first onto stacks of the same item, then into empty slots; what doesn't fit is dropped.</summary>
    public void AddItemToInventory(ItemInstance item)
    {
        if (item == null || item.Quantity <= 0) return;
        if (item is CashInstance cash) { cashInstance.ChangeBalance(cash.Balance); return; }
        int left = item.Quantity, limit = Math.Max(1, item.StackLimit);
        foreach (var s in _slots)
        {
            if (left <= 0) break;
            if (s.IsLocked || s.ItemInstance == null || !s.ItemInstance.CanStackWith(item)) continue;
            int n = Math.Min(left, limit - s.ItemInstance.Quantity);
            if (n <= 0) continue;
            s.ItemInstance.Quantity += n;
            left -= n;
        }
        foreach (var s in _slots)
        {
            if (left <= 0) break;
            if (s.IsLocked || s.ItemInstance != null) continue;
            int n = Math.Min(left, limit);
            s.ItemInstance = item.Copy(n);
            left -= n;
        }
    }

    internal void Clear()
    {
        foreach (var s in _slots) s.ItemInstance = null;
        cashInstance.SetBalance(0f);
    }

    /// <summary>Inventory.json: every slot in order (an empty one as an item with no ID), then the cash.</summary>
    internal string ToJson()
    {
        var items = _slots.Select(s => s.ItemInstance != null ? s.ItemInstance.GetItemData().GetJson(false) : ItemInstance.EmptyJson())
            .Concat(new[] { cashInstance.GetItemData().GetJson(false) });
        return Json.Object(new[]
        {
            ItemInstance.Member("DataType", "\"InventoryData\""),
            ItemInstance.Member("DataVersion", "0"),
            ItemInstance.Member("GameVersion", Json.Quote(Application.version)),
            ItemInstance.Member("Items", Json.Array(items.Select(Json.Quote))),
        });
    }

    /// <summary>Reads Inventory.json: the CashData entry is the cash, the other entries fill the slots in order.</summary>
    internal void Load(string json)
    {
        Clear();
        int slot = 0;
        foreach (var raw in Json.Elements(Json.Get(Json.Members(json), "Items")))
        {
            var item = ItemDeserializer.LoadItem(Json.Str(raw));
            if (item is CashInstance cash) { cashInstance.SetBalance(cash.Balance); continue; }
            if (slot < _slots.Count) _slots[slot].ItemInstance = item != null && item.Quantity > 0 ? item : null;
            slot++;
        }
    }
}

/// <summary>Keeps the players' saves.</summary>
public class PlayerManager : Singleton<PlayerManager>
{
    /// <summary>Saves one player's files (Player.WriteData).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayer(Player player)
    {
        if (player == null) return;
        player.WriteData();
    }
}
