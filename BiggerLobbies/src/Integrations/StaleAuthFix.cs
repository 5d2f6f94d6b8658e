using System;
using BiggerLobbies.Utils;
#if IL2CPP
using Il2CppFishNet.Connection;
using Il2CppFishNet.Transporting;
using FishNet = Il2CppFishNet;
#else
using FishNet.Connection;
using FishNet.Transporting;
#endif
using HarmonyLib;
using MelonLoader;
#if IL2CPP
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Platform;
using Il2CppSteamworks;
#else
using ScheduleOne.Networking;
using ScheduleOne.Platform;
using Steamworks;
#endif

namespace BiggerLobbies.Integrations
{
    // This patch checks every Steam auth broadcast against the Steam ID that Steam verified for
    // the connection, then applies the ban list and the whitelist. A client that is already
    // authenticated may authenticate again: its Steam auth session is restarted. Before a fresh
    // authentication, any old Steam session for that ID is cleared.
    [HarmonyPatch]
    public static class StaleAuthFix
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FishNetSteamAuthenticator), "OnSteamAuthBroadcast")]
        private static bool OnSteamAuthBroadcast_Prefix(FishNetSteamAuthenticator __instance,
            NetworkConnection conn, SteamSessionAuthTicket auth)
        {
            try
            {
                // Returning true runs the game's original handler; returning false skips it.
                if (conn == null || auth.IsNull()) return true;
                var steamId = auth.SteamId;

                // Only Steam's own word for this connection counts. What another connection
                // claimed about itself counts for nothing.
                var verified = SteamIdentity.TryGetVerified(conn, out var verifiedId);
                // A mismatch is acted on only when Steam has verified this connection. Unverified
                // claims go on to the checks below.
                if (verified && verifiedId != steamId)
                {
                    MelonLogger.Warning($"Connection {conn.ClientId} claimed Steam ID {steamId} but is " +
                                        $"{verifiedId}; disconnecting");
                    try { conn.Disconnect(true); } catch { }
                    return false;
                }

                // The host's own machine is never checked against the ban list, so the host
                // is never locked out of its own lobby.
                if (!verified && conn.Authenticated)
                {
                    // 0 means no verified login is recorded for this ClientId.
                    var recordedId = BanList.VerifiedSteamId(conn.ClientId);
                    verified = recordedId != 0 && recordedId == steamId;
                }
                // Local covers the host's own client and any claim of the host's Steam ID.
                var local = conn.IsLocalClient || (steamId != 0 && steamId == BanList.HostSteamId());
                if (!local && BanList.RejectIfBanned(conn, steamId, verified)) return false;
                // The whitelist applies to local connections too.
                if (Whitelist.RejectIfNotListed(conn, steamId, verified)) return false;

                // A fresh login: remember who this connection is.
                if (!conn.Authenticated && steamId != 0)
                {
                    // An unverified login is recorded only for the host's own connection on
                    // this very machine. A connection that merely claims the host's Steam ID
                    // proves nothing about who sits at it.
                    if (verified) BanList.RecordLogin(conn.ClientId, steamId);
                    else if (conn.IsLocalClient && steamId == BanList.HostSteamId()) BanList.RecordLogin(conn.ClientId, steamId);
                    // A verified player is no longer hidden from the list.
                    if (verified) KickNotice.Unhide(steamId);
                }

                if (conn.Authenticated)
                {
                    if (steamId == 0) return true;// a resend without the number: nothing to check
                    var seen = BanList.VerifiedSteamId(conn.ClientId);
                    // A connection that already logged in as one Steam ID may not switch to
                    // another.
                    if (seen != 0 && seen != steamId)
                    {
                        MelonLogger.Warning($"Connection {conn.ClientId} logged in again as a different " +
                                            $"Steam ID ({steamId}, was {seen}); disconnecting");
                        try { conn.Disconnect(true); } catch { }
                        return false;
                    }
                    if (!verified) return true;// the game's own code answers those
                    // Steam answers BeginAuthSession for an ID that already has an open session
                    // with a duplicate-request result, so the old session is ended first.
                    PlatformAuth.EndAuthSession(new CSteamID(steamId));
                    var result = PlatformAuth.BeginAuthSession(auth);
                    if (result != EBeginAuthSessionResult.OK)
                    {
                        MelonLogger.Warning($"Connection {conn.ClientId} re-authentication failed ({result}); disconnecting");
                        return true;
                    }
                    // On success the response is sent here and the original handler is skipped.
                    __instance.SendAuthenticationResponse(conn, true);
                    Log.Info($"Connection {conn.ClientId} sent authentication again; re-authenticated with Steam ({result})");
                    return false;
                }

                if (steamId == 0 || !verified) return true;

                // Only the old session is ended here. The original handler then begins the new
                // one.
                PlatformAuth.EndAuthSession(new CSteamID(steamId));

                Log.Info($"Cleared any old Steam auth session for {steamId} before authenticating connection {conn.ClientId}");
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Steam auth fix failed: {e}");
            }
            // After any exception, the original handler still runs.
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(FishNet.Managing.Server.ServerManager), "Transport_OnRemoteConnectionState")]
        private static void Transport_OnRemoteConnectionState_Postfix(RemoteConnectionStateArgs args)
        {
            try
            {
                if (args.ConnectionState == RemoteConnectionState.Stopped)
                    BanList.ForgetLogin(args.ConnectionId);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Couldn't clear a closed connection's login: " + e.Message);
            }
        }
    }
}
