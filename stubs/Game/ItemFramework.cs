// Stand-in for the game's ScheduleOne.ItemFramework: items read from and written to the save's item
// JSON ({"DataType":…,"DataVersion":0,"GameVersion":…,"ID":…,"Quantity":…} plus any fields of its
// kind, kept as they were), a small catalogue of known items, slots and cash. Not the real game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StandIn;

#if IL2CPP
namespace Il2CppScheduleOne.ItemFramework;
#else
namespace ScheduleOne.ItemFramework;
#endif

/// <summary>A stack of one item: its ID, how many, and the data it was saved with.</summary>
public class ItemInstance
{
    public string ID;
    public int Quantity;

    /// <summary>The item's DataType in saves ("ItemData", "IntegerItemData", "ClothingData", "CashData"...).</summary>
    internal string DataType = "ItemData";

    /// <summary>Fields beyond the common ones (e.g. "Value", "Colour"), as raw JSON, in their saved order.</summary>
    internal List<KeyValuePair<string, string>> Extra = new List<KeyValuePair<string, string>>();

    internal string GameVersion = Application.version;

    internal ItemInstance() { }

    public string Name => ItemCatalogue.Find(ID)?.Name ?? ID;

    public Sprite Icon => ItemCatalogue.Icon(ID);

    /// <summary>How many fit in one slot.</summary>
    internal int StackLimit => ItemCatalogue.Find(ID)?.StackLimit ?? 1;

    public ItemData GetItemData() => new ItemData(this);

    /// <summary>Same item with the same data, so the two can share a slot.</summary>
    internal bool CanStackWith(ItemInstance other) =>
        other != null && other.ID == ID && other.DataType == DataType && other.Extra.SequenceEqual(Extra);

    internal virtual ItemInstance Copy(int quantity) => new ItemInstance
    {
        ID = ID, Quantity = quantity, DataType = DataType, Extra = new List<KeyValuePair<string, string>>(Extra), GameVersion = GameVersion,
    };

    /// <summary>The members written for this item, in the save's order.</summary>
    internal virtual IEnumerable<KeyValuePair<string, string>> Members()
    {
        yield return Member("DataType", Json.Quote(DataType));
        yield return Member("DataVersion", "0");
        yield return Member("GameVersion", Json.Quote(GameVersion));
        yield return Member("ID", Json.Quote(ID));
        yield return Member("Quantity", Quantity.ToString(CultureInfo.InvariantCulture));
        foreach (var e in Extra) yield return e;
    }

    internal static KeyValuePair<string, string> Member(string key, string raw) => new KeyValuePair<string, string>(key, raw);

    /// <summary>The item JSON of an empty slot.</summary>
    internal static string EmptyJson() =>
        "{\"DataType\":\"ItemData\",\"DataVersion\":0,\"GameVersion\":" + Json.Quote(Application.version) + ",\"ID\":\"\",\"Quantity\":0}";
}

/// <summary>The player's money: one cash item whose balance is the amount.</summary>
public class CashInstance : ItemInstance
{
    float _balance;

    internal CashInstance(float balance)
    {
        ID = "cash";
        Quantity = 1;
        DataType = "CashData";
        _balance = balance;
    }

    public float Balance => _balance;

    /// <summary>Adds (or with a negative change, spends) cash; the balance never goes below zero.</summary>
    public void ChangeBalance(float change) => _balance = Math.Max(0f, _balance + change);

    internal void SetBalance(float balance) => _balance = Math.Max(0f, balance);

    internal override ItemInstance Copy(int quantity) => new CashInstance(_balance) { Extra = new List<KeyValuePair<string, string>>(Extra), GameVersion = GameVersion };

    internal override IEnumerable<KeyValuePair<string, string>> Members()
    {
        foreach (var m in base.Members()) if (m.Key != "CashBalance") yield return m;
        yield return Member("CashBalance", Json.Float(Math.Round(_balance, 2)));
    }
}

/// <summary>An item's save data.</summary>
public class ItemData
{
    readonly ItemInstance _item;

    internal ItemData(ItemInstance item) { _item = item; }

    /// <summary>The item as the save stores it: one line, or indented when <paramref name="prettyPrint"/>.</summary>
    public string GetJson(bool prettyPrint)
    {
        if (prettyPrint) return Json.Object(_item.Members());
        return "{" + string.Join(",", _item.Members().Select(m => Json.Quote(m.Key) + ":" + m.Value)) + "}";
    }
}

/// <summary>One inventory slot: an item stack or nothing, and whether it is locked.</summary>
public class ItemSlot
{
    public ItemInstance ItemInstance { get; internal set; }

    /// <summary>Locked slots take nothing in and give nothing out.</summary>
    public bool IsLocked { get; set; }

    /// <summary>Nothing can be taken out of the slot (it can still be added to).</summary>
    public bool IsRemovalLocked { get; set; }

    /// <summary>Adds to (or with a negative change, takes from) the stack; a stack at zero leaves the slot empty.</summary>
    public void ChangeQuantity(int change, bool _internal)
    {
        if (ItemInstance == null) return;
        ItemInstance.Quantity += change;
        if (ItemInstance.Quantity <= 0) ItemInstance = null;
    }
}

/// <summary>Reads an item from its save JSON.</summary>
public static class ItemDeserializer
{
    /// <summary>
    /// The item the JSON describes; null for an empty slot (no ID), an ID the game doesn't know, or
    /// text that isn't an item. CashData gives a CashInstance with its CashBalance.
    /// </summary>
    public static ItemInstance LoadItem(string itemString)
    {
        var members = Json.Members(itemString);
        if (members == null) return null;
        string type = Json.Str(Json.Get(members, "DataType")) ?? "ItemData";
        string id = Json.Str(Json.Get(members, "ID")) ?? "";
        string version = Json.Str(Json.Get(members, "GameVersion")) ?? Application.version;
        int quantity = (int)(Json.Num(Json.Get(members, "Quantity")) ?? 1);
        var extra = members.Where(m => m.Key != "DataType" && m.Key != "DataVersion" && m.Key != "GameVersion"
            && m.Key != "ID" && m.Key != "Quantity").ToList();

        if (type == "CashData")
        {
            var cash = new CashInstance((float)(Json.Num(Json.Get(members, "CashBalance")) ?? 0));
            cash.Extra = extra.Where(m => m.Key != "CashBalance").ToList();
            cash.GameVersion = version;
            return cash;
        }
        if (id.Length == 0 || ItemCatalogue.Find(id) == null) return null;
        return new ItemInstance { ID = id, Quantity = quantity, DataType = type, Extra = extra, GameVersion = version };
    }
}

/// <summary>The items the stand-in game knows (an unknown ID doesn't load).</summary>
internal static class ItemCatalogue
{
    internal sealed class Definition
    {
        public string Id, Name;
        public int StackLimit;
    }

    static readonly Definition[] _all =
    {
        new Definition { Id = "baggie", Name = "Baggie", StackLimit = 20 },
        new Definition { Id = "jar", Name = "Jar", StackLimit = 20 },
        new Definition { Id = "ogkush", Name = "OG Kush", StackLimit = 20 },
        new Definition { Id = "soil", Name = "Soil", StackLimit = 10 },
        new Definition { Id = "cuke", Name = "Cuke", StackLimit = 20 },
        new Definition { Id = "energydrink", Name = "Energy Drink", StackLimit = 10 },
        new Definition { Id = "paracetamol", Name = "Paracetamol", StackLimit = 10 },
        new Definition { Id = "m1911", Name = "M1911", StackLimit = 1 },
        new Definition { Id = "trimmers", Name = "Trimmers", StackLimit = 1 },
        new Definition { Id = "wateringcan", Name = "Watering Can", StackLimit = 1 },
        // Clothing (what Clothing.json lists)
        new Definition { Id = "cap", Name = "Cap", StackLimit = 1 },
        new Definition { Id = "tshirt", Name = "T-Shirt", StackLimit = 1 },
        new Definition { Id = "jeans", Name = "Jeans", StackLimit = 1 },
        new Definition { Id = "sneakers", Name = "Sneakers", StackLimit = 1 },
        new Definition { Id = "cash", Name = "Cash", StackLimit = 1 },
    };

    static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

    internal static IEnumerable<string> Ids => _all.Select(d => d.Id);

    internal static Definition Find(string id) => _all.FirstOrDefault(d => d.Id == id);

    /// <summary>A small plain-coloured icon named after the item (made again after a world reset).</summary>
    internal static Sprite Icon(string id)
    {
        if (Find(id) == null) return null;
        if (_icons.TryGetValue(id, out var icon) && icon != null) return icon;
        var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        var rgba = new byte[16 * 16 * 4];
        int h = 0;
        foreach (char c in id) h = h * 31 + c;
        for (int i = 0; i < rgba.Length; i += 4)
        {
            rgba[i] = (byte)h;
            rgba[i + 1] = (byte)(h >> 8);
            rgba[i + 2] = (byte)(h >> 16);
            rgba[i + 3] = 255;
        }
        tex.LoadRawTextureData(rgba);
        icon = Sprite.Create(tex, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
        icon.name = id + "_Icon";
        return _icons[id] = icon;
    }

    /// <summary>A new stack of a known item; throws for an unknown ID.</summary>
    internal static ItemInstance Make(string id, int quantity)
    {
        if (Find(id) == null || id == "cash") throw new ArgumentException($"The stand-in game has no item '{id}'. Known: {string.Join(", ", Ids)}");
        bool clothing = id == "cap" || id == "tshirt" || id == "jeans" || id == "sneakers";
        return new ItemInstance { ID = id, Quantity = quantity, DataType = clothing ? "ClothingData" : "ItemData" };
    }
}
