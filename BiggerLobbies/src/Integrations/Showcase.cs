using System;
using System.Collections.Generic;
using BiggerLobbies.Utils;
using MelonLoader;
#if IL2CPP
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
#else
using ScheduleOne.ItemFramework;
using ScheduleOne.NPCs;
using ScheduleOne.Persistence;
#endif
using UnityEngine;

namespace BiggerLobbies.Integrations
{
    // This class invents players for screenshots. Turning on DebugShowcase in the mod settings
    // fills every player list in the host settings with made-up people. A screenshot then has
    // crowds, departed players, warnings, crews and faces. None of it is saved, none of it
    // changes what is saved, and none of it does anything: every button on the fake rows
    // ignores itself and says so.
    public static class Showcase
    {
        private static MelonPreferences_Entry<bool> _entry;

        /// <summary>
        /// Fake Steam IDs run from 900000 to 900023. IsFake tests exactly this range, so id -
        /// FakeBase is always an index from 0 to 23 into the cast.
        /// </summary>
        private const ulong FakeBase = 900000;
        private const int CastSize = 24;
        private static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// There are 12 names for 24 places, so the second round gets a number, as "Benji 2".
        /// </summary>
        private static readonly string[] FallbackNames = { "Benji", "Kyle Cooley", "Jessi", "Doris", "Chloe", "Mac", "Jeff", "Kathy",
            "Hank", "Lucy", "Geraldine", "Dean" };

        private sealed class Person { public string Name = ""; public Sprite Face; }
        // The cast is picked once from the loaded save, so the people on screen are the real
        // characters with their real portraits. It is not saved anywhere; it comes from the
        // game's NPC registry (ScheduleOne.NPCs.NPCManager.NPCRegistry).
        private static List<Person> _cast;
        private static List<Person> _fallback;
        private static float _nextLook;

        public static bool On => _entry?.Value ?? false;
        public static bool IsFake(ulong id) => id >= FakeBase && id < FakeBase + (ulong)CastSize;

        public static void Init(MelonLoader.MelonPreferences_Category cat)
        {
            _entry = cat.CreateEntry("DebugShowcase", false, "Debug: showcase players",
                "Testing only. Fills Host settings with made-up players (random NPCs from " +
                "your save, with their portraits) for screenshots. Their buttons do " +
                "nothing. Leave off.");
            // A testing setting that was left on must not run quietly.
            if (On) MelonLogger.Warning("DebugShowcase is on: Host settings shows made-up players for " +
                             "screenshots. Load a save so they get NPC portraits.");
        }

        // The cast is whoever the save knows, as themselves. If there are not enough NPCs with a
        // face and a name yet, we look again every few seconds until the save loads.
        private static List<Person> Cast()
        {
            // Once a real cast is picked, it stays for the rest of the launch.
            if (_cast != null) return _cast;
            // While only the fallback exists, the registry is scanned at most once every five
            // seconds.
            if (_fallback != null && Time.unscaledTime < _nextLook) return _fallback;
            _nextLook = Time.unscaledTime + 5f;
            var found = new List<Person>();
            try
            {
                var registry = NPCManager.NPCRegistry;
                if (registry != null)
                    for (var i = 0; i < registry.Count; i++)
                    {
                        var npc = registry[i];
                        // Unity's equality also treats destroyed objects as null.
                        if (npc == null) continue;
                        Sprite face = null;
                        // A mugshot getter that throws leaves face null, and the check below then
                        // skips that NPC.
                        try { face = npc.MugshotSprite; } catch { }
                        // If one name part is empty, the name trims to the other part. If both are
                        // empty, the name is empty and the NPC is skipped.
                        var name = (npc.FirstName + " " + npc.LastName).Trim();
                        if (face == null || name.Length == 0) continue;
                        found.Add(new Person { Name = name, Face = face });
                    }
            }
            catch { }
            // Every index from 0 to 23 needs a distinct person, so fewer found NPCs than CastSize
            // means the fallback is used.
            if (found.Count < CastSize)
            {
                // Until real people are ready, use the generic ones.
                if (_fallback == null)
                {
                    _fallback = new List<Person>();
                    for (var i = 0; i < CastSize; i++)
                        _fallback.Add(new Person { Name = FallbackNames[i % FallbackNames.Length]
                            + (i >= FallbackNames.Length ? " " + (i / FallbackNames.Length + 1) : "") });
                }
                // Fallback people have no Face, so TryFace and TrySlotFace return false for them.
                return _fallback;
            }
            // Fisher-Yates shuffle. Taking the first CastSize afterwards picks 24 distinct NPCs at
            // random.
            for (var i = found.Count - 1; i > 0; i--)
            {
                var j = _rng.Next(i + 1);
                var t = found[i]; found[i] = found[j]; found[j] = t;
            }
            _cast = found.GetRange(0, CastSize);
            Log.Info($"Showcase: cast of {CastSize} picked from {found.Count} NPCs");
            return _cast;
        }
        private static ulong Id(int i) => FakeBase + (ulong)i;
        /// <summary>
        /// i must be below CastSize. The cast and the fallback both always hold exactly CastSize
        /// people.
        /// </summary>
        private static string Name(int i) => Cast()[i].Name;

        // The portrait a fake player gets wherever the game asks for one: the mugshot of the NPC
        // the fake player stands for.
        public static bool TryFace(ulong id, out Sprite face)
        {
            face = null;
            if (!On || !IsFake(id)) return false;
            var cast = Cast();
            var p = cast[(int)(id - FakeBase)];
            if (p.Face == null) return false;
            face = p.Face;
            return true;
        }

        // One inventory slot in the game's own item save format, loaded the way the game loads
        // items. Nothing is saved.
        private static DepartedPlayers.Slot Item(int index, string id, int qty)
        {
            // The id "m1911" is written as IntegerItemData with an extra Value field. Every other
            // id is written as plain ItemData.
            var isMoney = id == "m1911";
            var type = isMoney ? "IntegerItemData" : "ItemData";
            var extra = isMoney ? ",\"Value\":7" : "";
            var json = "{\"DataType\":\"" + type + "\",\"DataVersion\":0,\"GameVersion\":\"" +
                UnityEngine.Application.version + "\",\"ID\":\"" + id + "\",\"Quantity\":" + qty + extra + "}";
            ItemInstance item = null;
            // If loading fails, Item stays null, but the slot still keeps its JSON, id and
            // quantity.
            try { item = ItemDeserializer.LoadItem(json); } catch { }
            return new DepartedPlayers.Slot { Index = index, Json = json, Id = id, Quantity = qty, Item = item };
        }

        // Fake players show a mix of playing, online and offline.
        public static bool TryPresence(ulong id, out Friends.Presence presence)
        {
            presence = Friends.Presence.Offline;
            if (!On || !IsFake(id)) return false;
            var n = (int)(id - FakeBase);
            // The pattern repeats every three IDs: 900000 is Playing, 900001 is Online, 900002 is
            // Offline, 900003 is Playing again.
            presence = n % 3 == 0 ? Friends.Presence.Playing : n % 3 == 1 ? Friends.Presence.Online : Friends.Presence.Offline;
            return true;
        }


        // A portrait picked by position, for slots that show a face.
        public static bool TrySlotFace(int n, out Sprite face)
        {
            face = null;
            if (!On) return false;
            // n must not be negative, because the % keeps a negative sign and would index below
            // zero.
            var p = Cast()[n % CastSize];
            if (p.Face == null) return false;
            face = p.Face;
            return true;
        }

        /// <summary>
        /// Cast indexes in use: 0-7 players, 8-9 departed, 10-12 takings, 13-17 whitelist, 18-19
        /// bans, 20-23 crews.
        /// </summary>
        public static void AddPlayers(List<HostPlayers.Row> rows)
        {
            if (!On) return;
            var t = UnityEngine.Time.unscaledTime;
            // Fake rows get negative ClientIds from -2000 to -2007.
            for (var i = 0; i < 8; i++)
                rows.Add(new HostPlayers.Row
                {
                    Name = Name(i), SteamId = Id(i), ClientId = -2000 - i,
                    Ping = 28 + (i * 41) % 110 + (int)(UnityEngine.Mathf.PerlinNoise(i * 0.7f, t * 0.3f) * 18f),
                    Fake = true
                });
        }

        // Pretend players with pretend mod versions, so the version matching can be shown. One
        // player has an older version, and another has a warning that names what is missing.
        public static bool TryHello(ulong id, out ModHandshake.Hello hello)
        {
            hello = null;
            if (!On || !IsFake(id)) return false;
            var n = (int)(id - FakeBase);
            // Only indexes 1, 3 and 5 answer. Every other fake player returns false with no hello.
            if (n == 1) hello = new ModHandshake.Hello { Version = "2.2.0" };
            else if (n == 3) hello = new ModHandshake.Hello { Version = "2.0.0" };
            else if (n == 5) hello = new ModHandshake.Hello { Version = "2.2.0", Missing = new List<string> { "ItemSafety" } };
            return hello != null;
        }

        // These are the screenshot subjects: recently departed players and the latest takings.
        private static List<DepartedPlayers.Info> _departed;
        private static List<DepartedPlayers.Taken> _taken;
        private static object _builtFor;// the cast list the lists were built for; they are rebuilt when it changes

        private static void Rebuild()
        {
            var cast = Cast();
            // The lists are rebuilt only when Cast hands back a different list. In practice that
            // happens when the fallback gives way to the real cast, so the names follow.
            if (ReferenceEquals(_builtFor, cast)) return;
            _builtFor = cast;
            _departed = new List<DepartedPlayers.Info>();
            BuildDeparted(_departed);
            _taken = new List<DepartedPlayers.Taken>();
            BuildTaken(_taken);
        }

        public static void AddDeparted(List<DepartedPlayers.Info> list)
        {
            if (!On) return;
            Rebuild();
            // The same cached Info objects are added on every call.
            list.AddRange(_departed);
        }

        public static void AddTaken(List<DepartedPlayers.Taken> list)
        {
            if (!On) return;
            Rebuild();
            list.AddRange(_taken);
            // The whole list is sorted newest first, real entries included.
            list.Sort((a, b) => b.Utc.CompareTo(a.Utc));
        }

        private static void BuildDeparted(List<DepartedPlayers.Info> list)
        {
            // Timestamps are fixed when the lists are built, so "3 minutes ago" grows older on
            // screen until the next rebuild.
            var now = DateTime.UtcNow;
            list.Add(new DepartedPlayers.Info
            {
                SteamId = Id(8), Name = Name(8), SavedUtc = now.AddMinutes(-3), Cash = 1840f,
                Items = new List<DepartedPlayers.Slot>
                {
                    Item(0, "jar", 12), Item(1, "baggie", 20), Item(2, "m1911", 1), Item(3, "trimmers", 1)
                }
            });
            list.Add(new DepartedPlayers.Info
            {
                SteamId = Id(9), Name = Name(9), SavedUtc = now.AddMinutes(-26), Cash = 325f,
                Items = new List<DepartedPlayers.Slot>
                {
                    Item(0, "cuke", 4), Item(1, "energydrink", 2), Item(2, "paracetamol", 3)
                }
            });
        }

        private static void BuildTaken(List<DepartedPlayers.Taken> list)
        {
            var now = DateTime.UtcNow;
            list.Add(new DepartedPlayers.Taken
            {
                Utc = now.AddMinutes(-8), SteamId = Id(10), Name = Name(10),
                Summary = "12x Jar, 20x Baggie, 1x M1911, 1x Trimmers, $2,450",
                Record = new DepartedPlayers.TakeRecord
                {
                    SteamId = Id(10),
                    Slots = new List<DepartedPlayers.TakenSlot> { new DepartedPlayers.TakenSlot { Id = "jar", Quantity = 12 } },
                    Cash = 2450
                }
            });
            list.Add(new DepartedPlayers.Taken
            {
                Utc = now.AddMinutes(-41), SteamId = Id(11), Name = Name(11),
                Summary = "Gave back 4x Cuke, 2x Energy Drink", GiveBack = true
            });
            list.Add(new DepartedPlayers.Taken
            {
                Utc = now.AddHours(-2), SteamId = Id(12), Name = Name(12),
                Summary = "6x Viagor, 3x Paracetamol, $780"
            });
        }

        public static void AddWhitelist(List<BanList.Entry> list)
        {
            if (!On) return;
            for (var i = 13; i < 18; i++)
                list.Add(new BanList.Entry(Id(i), Name(i), null, ""));
        }

        public static void AddBans(List<BanList.Entry> list)
        {
            if (!On) return;
            list.Add(new BanList.Entry(Id(18), Name(18), DateTime.UtcNow.AddHours(20), "Burned down the motel"));
            list.Add(new BanList.Entry(Id(19), Name(19), null, ""));
        }

        public static void AddCrews(List<Crews.Crew> list)
        {
            if (!On) return;
            list.Add(new Crews.Crew
            {
                Name = "Friday crew",
                Members = new List<BanList.Entry>
                {
                    new BanList.Entry(Id(20), Name(20), null, ""),
                    new BanList.Entry(Id(21), Name(21), null, ""),
                    new BanList.Entry(Id(13), Name(13), null, ""),
                    new BanList.Entry(Id(14), Name(14), null, ""),
                    new BanList.Entry(Id(15), Name(15), null, "")
                }
            });
            list.Add(new Crews.Crew
            {
                Name = "Grow team",
                Members = new List<BanList.Entry>
                {
                    new BanList.Entry(Id(22), Name(22), null, ""),
                    new BanList.Entry(Id(23), Name(23), null, "")
                }
            });
        }

        // This is the answer to any fake button in the settings; the button does nothing.
        public static string Inert(string name) => name + " is a showcase player. Nothing happens";
    }
}
