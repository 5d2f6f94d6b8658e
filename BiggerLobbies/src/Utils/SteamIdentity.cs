using System.Runtime.CompilerServices;
#if IL2CPP
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Transporting;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppFishySteamworks;
using Il2CppFishySteamworks.Server;
using FishySteamworks = Il2CppFishySteamworks;
#else
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Transporting;
using FishNet.Transporting;
using FishNet.Transporting.Multipass;
using FishySteamworks;
using FishySteamworks.Server;
#endif
using MelonLoader;
#if IL2CPP
using Il2CppSteamworks;
#else
using Steamworks;
#endif
using UnityEngine;

namespace BiggerLobbies.Utils
{
    /// <summary>
    /// Steam identity of a connected client, resolved server side.
    ///
    /// The FishySteamworks transport is found either inside a Multipass or as the transport
    /// manager's own transport. Every path falls back to "not known" instead of throwing.
    /// </summary>
    public static class SteamIdentity
    {
        private static Multipass Mp()
        {
            try
            {
                // As is a plain reference cast, so a null manager or a non-Multipass transport
                // both give null.
                return InstanceFinder.TransportManager?.Transport.As<Multipass>();
            }
            catch
            {
                return null;
            }
        }

        private static FishySteamworks.FishySteamworks AsSteam(Transport t)
        {
            try
            {
                return t.As<FishySteamworks.FishySteamworks>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The FishySteamworks transport: the first Steam entry of the Multipass when there is one,
        /// otherwise the transport manager's own transport.
        /// </summary>
        public static FishySteamworks.FishySteamworks Transport()
        {
            try
            {
                Multipass mp = Mp();
                if (mp?._transports != null)
                {
                    for (int i = 0; i < mp._transports.Count; i++)
                    {
                        FishySteamworks.FishySteamworks s = AsSteam(mp._transports[i]);
                        if (s != null)
                        {
                            return s;
                        }
                    }

                    // A Multipass with no Steam entry returns null here. The manager's own
                    // transport is that Multipass, so casting it would also fail.
                    return null;
                }

                return AsSteam(InstanceFinder.TransportManager?.Transport);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The FishySteamworks server services, for anything that acts on a connection (kicking).</summary>
        public static ServerSocket Server()
        {
            try
            {
                Multipass mp = Mp();
                if (mp?._transports != null)
                {
                    for (int i = 0; i < mp._transports.Count; i++)
                    {
                        FishySteamworks.FishySteamworks f = AsSteam(mp._transports[i]);
                        if (f?._server != null)
                        {
                            return f._server;
                        }
                    }
                }

                // Also reached when a Multipass exists but none of its Steam entries has a server;
                // the cast of the Multipass itself then yields null.
                return AsSteam(InstanceFinder.TransportManager?.Transport)?._server;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a multipass client id to its socket and per-transport connection id. Refuses a
        /// non-Steam transport entry, so it never hands a connection id to the wrong transport's id map.
        /// </summary>
        private static bool Resolve(int clientId, out ServerSocket server, out int transportConnId)
        {
            server = null;
            // Without a Multipass the fishnet client id is the transport's own connection id, so
            // it passes through unchanged.
            transportConnId = clientId;
            Multipass mp = Mp();
            if (mp != null)
            {
                // A missing map or an id with no entry returns false rather than guessing which
                // transport owns it.
                if (!(mp._transports != null && mp._multipassToTransport != null) ||
                    !mp._multipassToTransport.TryGetValue(clientId, out Multipass.TransportIdData data))
                {
                    return false;
                }

                // Guards the stored index against the current transport list before indexing it.
                if (data.TransportIndex < 0 || data.TransportIndex >= mp._transports.Count)
                {
                    return false;
                }

                server = AsSteam(mp._transports[data.TransportIndex])?._server;
                transportConnId = data.TransportId;
                return server != null;
            }

            server = AsSteam(InstanceFinder.TransportManager?.Transport)?._server;
            return server != null;
        }

        /// <summary>The connected client's genuine SteamID; false when it is unknown.</summary>
        public static bool TryGetVerified(NetworkConnection conn, out ulong steamId)
        {
            steamId = 0;
            try
            {
                // The local client connection is never looked up and always reports unknown.
                if (conn == null || conn.IsLocalClient)
                {
                    return false;
                }

                if (!Resolve(conn.ClientId, out ServerSocket sock, out int transportConnId))
                {
                    return false;
                }

                if (sock?._steamIds == null)
                {
                    return false;
                }

                // Second maps transport connection id to SteamID, and First maps the other way. A
                // zero SteamID counts as unknown.
                if (!sock._steamIds.Second.TryGetValue(transportConnId, out CSteamID steam) || steam.m_SteamID == 0)
                {
                    return false;
                }

                steamId = steam.m_SteamID;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Maps a SteamID to its fishnet client id, for acting on a connection.</summary>
        public static bool TryGetClientId(ulong steamId, out int clientId)
        {
            // Stays -1 on every path that returns false.
            clientId = -1;
            try
            {
                if (steamId == 0)
                {
                    return false;
                }

                Multipass mp = Mp();
                if (mp?._transports != null)
                {
                    for (int i = 0; i < mp._transports.Count; i++)
                    {
                        ServerSocket sock = AsSteam(mp._transports[i])?._server;
                        if (sock?._steamIds == null)
                        {
                            continue;
                        }

                        // The first Steam transport that both knows the SteamID and maps it to a
                        // multipass id wins.
                        if (sock._steamIds.First.TryGetValue(new CSteamID(steamId), out int transportConnId) &&
                            mp.GetMultipassId(i, transportConnId, out int multipassId))
                        {
                            clientId = multipassId;
                            return true;
                        }
                    }

                    // When a Multipass exists, the manager's own transport is never tried.
                    return false;
                }

                ServerSocket s = AsSteam(InstanceFinder.TransportManager?.Transport)?._server;
                if (s?._steamIds != null && s._steamIds.First.TryGetValue(new CSteamID(steamId), out int id))
                {
                    // With no Multipass, the transport connection id is already the fishnet client
                    // id.
                    clientId = id;
                    return true;
                }
            }
            catch
            {
                // fall through, not known
            }

            return false;
        }
    }
}
