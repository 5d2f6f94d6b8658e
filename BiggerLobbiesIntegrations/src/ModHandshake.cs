using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using MelonLoader;
#if IL2CPP
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
#else
using ScheduleOne.Networking;
using Steamworks;
#endif

using Utils = BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>Greets the host with our mod version and mod list so they see mods a player is missing or has extra.</summary>
[HarmonyPatch]
public static class ModHandshake
{
    /// <summary>
    /// Built by the host from one player's hello.
    /// </summary>
    public sealed class Hello
    {
        public string        Version = "";
        public HashSet<string> Mods  = new(StringComparer.OrdinalIgnoreCase);
        // Filled once we've seen both sides: mods we have that they don't, and mods they have that we don't.
        public List<string>   Missing = [];
        public List<string>   Extra   = [];
    }

    // Keyed by SteamID so a stray random message can't poison someone else's entry.
    private static readonly Dictionary<ulong, Hello> _hellos  = new();
    /// <summary>
    /// Cleared when the player leaves, so each stay warns at most once.
    /// </summary>
    private static readonly HashSet<ulong>           _warned  = new(); // players we've already warned about

    /// <summary>
    /// Shares "bl1|" with KickNotice. The second field keeps the two apart.
    /// </summary>
    private const string Prefix = "bl1|hello|";
    private const int    MaxBytes = 3000;          // well under the 4096-byte lobby-chat cap, with room for the nul

    private static MelonPreferences_Entry<string>? _ignored;

    public static void Init(MelonPreferences_Category cat)
    {
        // Mod names, comma-separated; they're left out when we compare our mods with a player's.
        _ignored = cat.CreateEntry("IgnoredModNames", "",
            "Ignored mod names", "Mod names, separated by commas, left out when " +
            "Host settings compares your mods with a player's. Add mods that only " +
            "change what one player sees.");
    }

    /// <summary>
    /// True only once that player's hello has been read since they last left.
    /// </summary>
    public static bool TryGet(ulong steamId, out Hello hello) => _hellos.TryGetValue(steamId, out hello!);

    // Mods that never cause mismatches.
    private static readonly string[] IgnoredBuiltIn = ["BiggerLobbies", "BiggerLobbies (Mono)", "MLVScan"];

    private static bool Ignored(string name)
    {
        // This mod's own names are always skipped, on both sides.
        if (IgnoredBuiltIn.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return true;
        // Any HUD mod only moves the HUD around for whoever uses it.
        if (name.IndexOf("hud", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // Read on every call, so edits apply at the next comparison. Empty entries from ",," or a
        // trailing comma match nothing.
        var ignoredNames = _ignored?.Value ?? "";
        return ignoredNames.Split(',').Any(n => n.Trim().Length > 0 && string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    // ----- compare two dotted versions numerically: "2.2.0" < "2.3.0" < "2.10.0" ------------------

    private static int Compare(string a, string b)
    {
        // Missing parts count as 0: "2.2" equals "2.2.0", and "2.10" beats "2.9.1" because 10 > 9.
        int[] x = VersionParts(a), y = VersionParts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>
    /// '|' splits fields and ',' splits the list, so "My,Mod|X" becomes "My ModX".
    /// </summary>
    private static string Clean(string? s) => (s ?? "").Replace("|", "").Replace(',', ' ').Trim();

    private static string Sanitize(string s, int max)
    {
        var sb = new StringBuilder();
        foreach (var c in s ?? "") // drop control chars and the angle brackets the chat rich-text would render as HTML
            if (!char.IsControl(c) && c != '<' && c != '>') sb.Append(c);
        var t = sb.ToString().Trim();
        // The cap counts UTF-16 characters, not bytes.
        return t.Length > max ? t[..max] : t;
    }

    // ----- a player left a lobby; forget their message so a rejoin starts afresh -------------------

    [HarmonyPrefix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.PlayerEnterOrLeave))]
    private static void PlayerEnterOrLeave_Prefix(LobbyChatUpdate_t result)
    {
        try
        {
            // 2+4+8+16 are LEFT | DISCONNECTED | KICKED | BANNED; a change without any of them (just ENTERED)
            // keeps their entry.
            if ((result.m_rgfChatMemberStateChange & 0b11110) == 0) return;
            // Both are cleared together, so a rejoining player is warned again.
            _hellos.Remove(result.m_ulSteamIDUserChanged);
            _warned.Remove(result.m_ulSteamIDUserChanged);
        }
        catch { }
    }

    // Names of our loaded mods, leaving out this mod itself.
    private static List<string> MyMods()
    {
        var mods = new List<string>();
        try
        {
            foreach (var m in MelonTypeBase<MelonMod>.RegisteredMelons)            // our registered mods
            {
                var name = Clean(m?.Info?.Name);
                if (name.Length == 0 ||
                    string.Equals(name, "BiggerLobbies", StringComparison.OrdinalIgnoreCase)) continue; // this mod, which the host has too
                // Names differing only by case are sent once.
                if (!mods.Contains(name, StringComparer.OrdinalIgnoreCase)) mods.Add(name);
            }
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't list your mods: " + e.Message); }
        return mods;
    }

    // ----- send our hello when we join lobby; one message, no spam ----------------------------------

    [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyEntered))]
    private static void OnLobbyEntered_Postfix(LobbyEnter_t result)
    {
        try
        {
            // A failed join sends nothing.
            if (result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return;

            var lobby = new CSteamID(result.m_ulSteamIDLobby);
            if (lobby.m_SteamID == 0) return;

            ulong me      = SteamUser.GetSteamID().m_SteamID;
            ulong hostId  = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            if (hostId == me) return;                                              // hosting — nothing to tell ourselves

            // Mod names that won't fit go unsent rather than SendLobbyChatMsg failing outright.
            var sb      = new StringBuilder($"{Prefix}{me}|{Clean("2.2.0")}|");
            // Marks where the list starts, so the first mod gets no leading comma.
            int prefixLen = sb.Length;
            foreach (var m in MyMods())
            {
                // Counted in UTF-8 bytes since names may be non-ASCII, plus one for the comma.
                // Stops at the first name that doesn't fit, so later shorter names go unsent too.
                if (Encoding.UTF8.GetByteCount(sb.ToString()) + Encoding.UTF8.GetByteCount(m) + 1 > MaxBytes) break;
                if (sb.Length > prefixLen) sb.Append(',');
                sb.Append(m);
            }

            var data = Encoding.UTF8.GetBytes(sb.ToString());                      // UTF-8, as the host reads it back
            var buffer = Utils.Shim.Bytes(data.Length + 1);                        // extra byte keeps it nul-terminated inside the lobby
            for (int i = 0; i < data.Length; i++) buffer[i] = data[i];
            // The length includes the trailing byte.
            SteamMatchmaking.SendLobbyChatMsg(new CSteamID(result.m_ulSteamIDLobby), buffer, buffer.Length);
            Utils.Log.Info($"Sent hello to the host: version {"2.2.0"}, {data.Length} bytes");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't send the hello to the host: " + e.Message); }
    }

    // ----- read a player's hello (host side) --------------------------------------------------------

    // Hellos arrive in the host's lobby or in an extra lobby CrossBranchLobby knows of; the sender must
    // also be a member of that lobby.

    private const int MaxModsPerHello = 200;                                                    // Don't let one message swamp us

    [HarmonyPostfix, HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyChatMessage))]
    private static void OnLobbyChatMessage_Postfix(LobbyChatMsg_t result)
    {
        try
        {
            if (!HostLobby.TryGet(out var hostLobby)) return;                       // not hosting
            // An extra lobby replaces the host lobby for the member check and the chat read below.
            if (CrossBranchLobby.IsExtra(result.m_ulSteamIDLobby)) hostLobby = new CSteamID(result.m_ulSteamIDLobby);
            else if (hostLobby.m_SteamID != result.m_ulSteamIDLobby) return;

            ulong sender = result.m_ulSteamIDUser;
            // The sender must be a member now, so a hello from someone who already left is
            // dropped.
            if (sender == 0 || sender == SteamUser.GetSteamID().m_SteamID || !IsMember(hostLobby, sender)) return;

            // Matches the lobby-chat cap, which covers a full MaxBytes hello.
            var buffer = Utils.Shim.Bytes(4096);
            int length = SteamMatchmaking.GetLobbyChatEntry(hostLobby, (int)result.m_iChatID, out _, buffer, buffer.Length, out _);
            if (length <= Prefix.Length) return;                                   // too short to be a hello
            if (length > buffer.Length) length = buffer.Length;
            var data = new byte[length];
            for (int i = 0; i < length; i++) data[i] = buffer[i];
            // UTF-8, matching the sender.
            var text = Encoding.UTF8.GetString(data).TrimEnd('\0');
            if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;        // some other chat line

            var parts = text[Prefix.Length..].Split('|');
            if (parts.Length < 2) return;                                          // needs a version at least
            // A Steam ID in the message must be the sender's own.
            if (ulong.TryParse(parts[0], out ulong idInMessage) && idInMessage != sender) return;

            var hello = new Hello { Version = Sanitize(parts[1], 32) };            // versions and names are capped in length
            if (parts.Length >= 3)
                foreach (var m in parts[2].Split(','))
                {
                    var name = Sanitize(m, 64);                                    // a chat rich-text tag leaking into a mod name puts
                    // Names past 200 are dropped without notice, and case-only duplicates collapse
                    // in the set.
                    if (name.Length > 0 && hello.Mods.Count < MaxModsPerHello) hello.Mods.Add(name); // markup into our log warnings
                }

            // Compared against our mod list as it is when the hello arrives.
            Compare(hello);
            // A later hello from the same player replaces the earlier one.
            _hellos[sender] = hello;

            Utils.Log.Info($"Hello from {DepartedPlayers.NameOf(sender)} ({sender}): version {hello.Version}, {hello.Mods.Count} other mod(s)" +
                           (hello.Missing.Count > 0 ? ", missing " + string.Join(", ", hello.Missing) : "") +
                           (hello.Extra.Count   > 0 ? ", extra "   + string.Join(", ", hello.Extra)   : ""));
            // Add returns false after the first warning, so repeats only log.
            if (hello.Missing.Count > 0 && _warned.Add(sender))
                MelonLogger.Warning($"{DepartedPlayers.NameOf(sender)} ({sender}) doesn't have these mods you use: {string.Join(", ", hello.Missing)}. " +
                                    $"Things may look different for them or go out of sync");
        }
        catch (Exception e) { MelonLogger.Warning("Couldn't read a player's hello: " + e.Message); }
    }

    // Mods we have that they don't, and ones they have that we don't — ignoring the host's ignored list and HUD mods.
    private static void Compare(Hello h)
    {
        // Both sides use the host's ignore list, since this runs on the host.
        var mine   = new HashSet<string>(MyMods().Where(m => !Ignored(m)),       StringComparer.OrdinalIgnoreCase);
        var theirs = new HashSet<string>(h.Mods.Where(m => !Ignored(m)),         StringComparer.OrdinalIgnoreCase);
        // Sorted so the same mismatch always logs in the same order.
        h.Missing = [.. mine.Where(m => !theirs.Contains(m)).OrderBy(m => m, StringComparer.OrdinalIgnoreCase)];
        h.Extra   = [.. theirs.Where(m => !mine.Contains(m)).OrderBy(m => m, StringComparer.OrdinalIgnoreCase)];
    }

    private static bool IsMember(CSteamID lobby, ulong id)
    {
        int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
        for (int i = 0; i < n; i++) if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID == id) return true;
        return false;
    }

    // Each dotted part read as a number, so pre-release tags like `4.1.2-beta.2` still compare fine; a part with no leading digits becomes 0.
    internal static int[] VersionParts(string v)
    {
        return (v ?? "").Split('.').Select(
            p =>
            {
                // "4.1.2-beta.2" reads as [4, 1, 2, 2]. Digits too large for an int also become 0.
                int n; return int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0;
            }).ToArray();
    }

    // Compares a player's version with ours: negative when theirs is older, positive when newer.

    public static int CompareToMine(string version) => Compare(version, "2.2.0");
}
