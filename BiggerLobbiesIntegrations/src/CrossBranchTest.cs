using HarmonyLib;
using Il2CppScheduleOne.Networking;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Debug: lets a friend on the other Steam branch join the lobby you host.
///
/// With a key set, while you host the lobby's reported version flips between your branch and the
/// other one each time the key is pressed. A new lobby goes back to your own version.
/// </summary>
[HarmonyPatch]
public static class CrossBranchTest
{
    // Appended to the game's version to make the other branch's version, and stripped off again.
    private const string Suffix = " Alternate";

    private static MelonPreferences_Entry<string> _keyEntry = null!;
    private static Key _key = Key.None;
    private static bool _advertisingOther;

    /// <summary>
    /// True while the hosted lobby advertises the other branch's version.
    /// </summary>
    public static bool Active => _advertisingOther;

    public static void Init(MelonPreferences_Category cat)
    {
        _keyEntry = cat.CreateEntry("DebugCrossBranchKey", "",
            "Debug: cross-branch join key",
            "Testing only. A key name (for example F8). While you host, it switches the lobby's " +
            "game version between yours and the other Steam branch's, so a friend on the other " +
            "branch can join. Leave empty to turn it off.");

        var name = _keyEntry.Value?.Trim() ?? "";
        if (name.Length == 0)
            return;

        // Enum.TryParse also accepts numbers such as "999", so IsDefined rejects values outside
        // Key, and None is rejected because Update treats it as off.
        if (!System.Enum.TryParse(name, ignoreCase: true, out _key)
            || _key == Key.None
            || !System.Enum.IsDefined(typeof(Key), _key))
        {
            MelonLogger.Warning($"DebugCrossBranchKey '{name}' isn't a key name; cross-branch test is off");
            // TryParse may have left a value in _key, so it is reset to keep Update off.
            _key = Key.None;
            return;
        }

        MelonLogger.Warning($"DebugCrossBranchKey is {_key}: while hosting, {_key} lets players on the other Steam " +
                            $"branch ({OtherVersion()}) join. Testing only.");
    }

    /// <summary>
    /// The game's own version with the suffix added, or with it removed if it already ends in it.
    /// </summary>
    private static string OtherVersion()
    {
        var version = Application.version;
        // "1.2.3" becomes "1.2.3 Alternate", and "1.2.3 alternate" becomes "1.2.3", since the
        // match ignores case.
        return version.EndsWith(Suffix, System.StringComparison.OrdinalIgnoreCase)
            ? version[..^Suffix.Length]
            : version + Suffix;
    }

    public static void Update()
    {
        if (_key == Key.None)
            return;
        var kb = Keyboard.current;
        // wasPressedThisFrame is true for one frame per press, so holding the key toggles once.
        if (kb == null || !kb[_key].wasPressedThisFrame)
            return;
        Toggle();
    }

    private static void Toggle()
    {
        if (!HostLobby.TryGet(out var lobby))
        {
            MelonLogger.Warning("Cross-branch test: you aren't hosting a Steam lobby, nothing to switch");
            return;
        }

        // The new state is only computed here; it is committed below once Steam confirms it.
        bool other = !_advertisingOther;
        var version = other ? OtherVersion() : Application.version;
        var ok = SteamMatchmaking.SetLobbyData(lobby, "version", version);
        var actual = SteamMatchmaking.GetLobbyData(lobby, "version");

        // Checks the read-back as well as the return value, so _advertisingOther only flips when
        // the lobby really reports the requested version.
        if (!ok || actual != version)
        {
            // Steam refused, so the current state is kept.
            MelonLogger.Warning($"Cross-branch test: Steam didn't take the change (asked for '{version}', lobby says '{actual}')");
            return;
        }

        _advertisingOther = other;
        MelonLogger.Warning(other
            ? $"Cross-branch test ON: lobby version is '{version}'. Only players on the OTHER branch can join now. Press {_key} again once they're in."
            : $"Cross-branch test OFF: lobby version is back to '{version}'. Players on your branch can join again.");
    }

    /// <summary>A new lobby is back on your own branch, so the switch is over with it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
    private static void OnLobbyCreated_Postfix()
    {
        // Leaves the flag alone while CrossBranchLobby.Handling is set.
        if (CrossBranchLobby.Handling || !_advertisingOther)
            return;
        _advertisingOther = false;
        MelonLogger.Warning("Cross-branch test: new lobby, back to your own version");
    }
}
