// Stand-in for the SteamManager script the game ships (Steamworks.NET's sample, in the global
// namespace; Il2Cpp.SteamManager on IL2CPP): only whether Steam started. Not the real script.
#if IL2CPP
namespace Il2Cpp;
#endif

/// <summary>Whether the game brought Steam up (StandIn.Steam.Initialized).</summary>
public static class SteamManager
{
    public static bool Initialized => StandIn.Steam.Initialized;
}
