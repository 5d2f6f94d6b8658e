using System;
using BiggerLobbies.Utils;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Networking;
using ScheduleOne.UI.Multiplayer;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Harmony patches for the game's own networking and lobby screen. Applied automatically
    /// when the mod is loaded.
    /// </summary>
    [HarmonyPatch]
    public static class LobbyHarmonyPatches
    {
        // the lobby screen's component, kept so the player count on it can be refreshed on demand
        private static LobbyInterface _ui;

        /// <summary>
        /// Once the lobby holds four or more players, opens Steam's invite screen directly while
        /// there is still room, and refuses when the lobby is full.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Lobby), nameof(Lobby.TryOpenInviteInterface))]
        private static bool Lobby_TryOpenInviteInterface_Prefix(Lobby __instance)
        {
            try
            {
                // Outside a lobby, or below four players, the game's own handling stays in charge.
                if (!__instance.IsInLobby || __instance.PlayerCount < 4)
                {
                    // Returning true lets the game's method run; false skips it.
                    return true;
                }

                // A full lobby skips both the game's method and the Steam invite screen.
                if (__instance.PlayerCount >= LobbySize.MaxPlayers)
                {
                    MelonLogger.Warning("Lobby already at max capacity!");
                    return false;
                }

                // Only a Steam lobby service can open the Steam invite screen.
                if (!(__instance._lobbyService.As<SteamLobbyService>() is SteamLobbyService svc))
                {
                    // A non-Steam lobby service leaves invites to the game.
                    return true;
                }

                svc.OpenInviteUI();
                return false;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to patch TryOpenInviteInterface: {e}");
                return true; // If patch fails, fall back to stock
            }
        }

        /// <summary>
        /// Grows the service's players array to 250 entries, keeping what it already holds.
        /// </summary>
        private static void EnsurePlayersArray(SteamLobbyService svc)
        {
            CSteamID[] old = svc._players;
            // 250 is a floor: a larger array is kept as is and nothing is ever shrunk.
            if (old != null && old.Length >= LobbySize.SteamMax)
            {
                return;
            }

            CSteamID[] grown = Shim.SteamIds(LobbySize.SteamMax);
            if (old != null)
            {
                // Existing entries keep their indices; the new tail holds default (zero)
                // CSteamIDs.
                for (int i = 0; i < old.Length; i++) grown[i] = old[i];
            }

            // Swaps in a new array object, so anything still holding the old reference keeps the
            // old size.
            svc._players = grown;
        }

        /// <summary>
        /// The game's players array is sized for a small lobby, so it is widened on Initialize,
        /// before every UpdateLobbyMembers and before CreateLobby.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.Initialize))]
        private static void Service_Initialize_Postfix(SteamLobbyService __instance)
        {
            try
            {
                EnsurePlayersArray(__instance);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to resize players array: {e}");
            }
        }

        /// <summary>
        /// A prefix, so the array is already wide when the original fills it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
        private static void Service_UpdateLobbyMembers_Prefix(SteamLobbyService __instance)
        {
            try
            {
                EnsurePlayersArray(__instance);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to resize players array: {e}");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        private static void Service_CreateLobby_Prefix(SteamLobbyService __instance, ref int maxPlayers)
        {
            // Only raises the request; a request above MaxPlayers is kept and then passed through
            // SteamLimit.
            if (maxPlayers < LobbySize.MaxPlayers)
            {
                maxPlayers = LobbySize.MaxPlayers;
            }

            // Keep the requested size within what Steam accepts for a lobby.
            maxPlayers = LobbySize.SteamLimit(maxPlayers);

            // A resize failure is only logged, and CreateLobby still runs with the adjusted size.
            try
            {
                EnsurePlayersArray(__instance);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to resize players array: {e}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), "OnLobbyCreated")]
        private static void Service_OnLobbyCreated_Postfix(LobbyCreated_t result)
        {
            try
            {
                // Lobbies created by CrossBranchLobby keep their own limits.
                if (CrossBranchLobby.Handling)
                {
                    return;
                }

                // A failed creation is left untouched.
                if (result.m_eResult != EResult.k_EResultOK)
                {
                    return;
                }

                CSteamID id = new CSteamID(result.m_ulSteamIDLobby);
                string max = LobbySize.MaxPlayers.ToString();

                // The member limit goes through SteamLimit, while max_players and num_slots carry
                // MaxPlayers unchanged.
                SteamMatchmaking.SetLobbyMemberLimit(id, LobbySize.SteamLimit(LobbySize.MaxPlayers));
                SteamMatchmaking.SetLobbyData(id, "max_players", max);
                SteamMatchmaking.SetLobbyData(id, "num_slots", max);

                Log.Info($"Lobby {result.m_ulSteamIDLobby} created with {LobbySize.MaxPlayers} slots");
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to set lobby limits: {e}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), "Start")]
        private static void LobbyInterface_Start_Postfix(LobbyInterface __instance)
        {
            try
            {
                ExpandSlots(__instance);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to expand lobby UI: {e}");
            }
        }

        /// <summary>
        /// Refreshes the slots, player cards and buttons on the lobby screen, so someone joining
        /// after the screen was built shows up in the count.
        /// </summary>
        public static void RefreshLobbyScreen()
        {
            try
            {
                // Unity's == reports a destroyed screen as null, so a screen torn down with its
                // scene is skipped.
                if (_ui == null || Shim.get_WasCollected(_ui))
                {
                    return;
                }

                ExpandSlots(_ui);
                _ui.UpdatePlayers();
                _ui.UpdateButtons();
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"Couldn't refresh the lobby screen: {e.Message}");
            }
        }

        private static void ExpandSlots(LobbyInterface ui)
        {
            // Stored before the checks below, so RefreshLobbyScreen keeps using this screen even
            // when the grid is missing.
            _ui = ui;
            GridLayoutGroup grid = ui.GetComponentInChildren<GridLayoutGroup>(true);
            if (grid == null)
            {
                MelonLogger.Error("Could not find GridLayoutGroup in LobbyInterface");
                return;
            }

            Transform container = grid.transform;
            // Needs the title plus at least one slot to use as the clone template.
            if (container.childCount < 2)
            {
                MelonLogger.Warning("Lobby UI has no player slot to clone");
                return;
            }

            int oldSlotCount = container.childCount - 1; // Child 0 is the title
            Transform templateSlot = container.GetChild(1);

            // Clone the template slot until there is one per seat Steam allows for this lobby size
            for (int i = oldSlotCount; i < LobbySize.SteamLimit(LobbySize.MaxPlayers); i++)
            {
                // Counting starts from the slots already present, so once the grid holds enough, a
                // repeat call adds none.
                GameObject newSlot = UnityEngine.Object.Instantiate(templateSlot.gameObject, container);
                // Numbered by position among the slots. With a title and four slots, the first
                // clone becomes "<template name> (5)".
                newSlot.name = $"{templateSlot.gameObject.name} ({container.childCount - 1})";
            }

            // let LobbySize remember the grid's layout
            LobbySize.RememberGrid(grid);

            // Update the reference array
            int slotCount = container.childCount - 1;
            // Rebuilt from every child after the title in sibling order, so PlayerSlots[k] is
            // child k + 1.
            RectTransform[] rects = Shim.Rects(slotCount);
            for (int i = 1; i < container.childCount; i++)
                rects[i - 1] = container.GetChild(i).GetComponent<RectTransform>();
            ui.PlayerSlots = rects;

            // Change the title to signal the increased player count
            UpdateTitle(ui);

            // Refresh the displayed cards now.
            try
            {
                // A failure here leaves the new slots and title in place.
                ui.UpdateUI();
            }
            catch
            {
            }
        }

        private static void UpdateTitle(LobbyInterface ui, int hidden = 0, int fake = 0)
        {
            if (ui.Lobby == null || ui.LobbyTitle == null)
            {
                return;
            }

            // Zero adds nothing. For example, 6 players, fake 2, hidden 3 and MaxPlayers 32 give
            // "Lobby (8/32) +3 [test]".
            string extra = hidden > 0 ? $" +{hidden}" : "";
            string testFlag = fake > 0 ? " [test]" : "";
            if (LobbySize.MaxPlayers > 20) // If bigger than the games initial screen
            {
                // Keeps the longer count text on one line.
                ui.LobbyTitle.enableWordWrapping = false;
            }

            ui.LobbyTitle.text = $"Lobby ({(ui.Lobby.PlayerCount + fake)}/{LobbySize.MaxPlayers}){extra}{testFlag}";
        }

        private static int CountActive(RectTransform[] slots)
        {
            // A null array counts as zero. activeSelf counts a slot even when a parent is
            // inactive.
            int n = 0;
            if (slots != null)
                for (int i = 0; i < slots.Length; i++) if (slots[i] != null && slots[i].gameObject.activeSelf) n++;
            return n;
        }

        /// <summary>
        /// Runs after the game refreshes the row of player cards and fits them across it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), "UpdatePlayers")]
        private static void LobbyInterface_UpdatePlayers_Postfix(LobbyInterface __instance)
        {
            try
            {
                // Start at zero so the title is still written when the fitting below throws.
                int hidden = 0, shown = 0, squeezed = 0;
                try
                {
                    RectTransform[] slots = __instance.PlayerSlots;
                    if (LobbySize.FakePlayers > 0)
                    {
                        int before = CountActive(slots);
                        shown = LobbySize.ShowFakePlayers(slots);
                        // Example: shown 5 with 3 slots newly activated gives squeezed 2.
                        squeezed = shown - (CountActive(slots) - before);
                    }
                    hidden = LobbySize.FitRow(slots) + squeezed;
                }
                catch (Exception e)
                {
                    // Only logged, so the title update below still runs.
                    MelonLogger.Error($"Failed to fit lobby row: {e}");
                }

                UpdateTitle(__instance, hidden, shown);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to update lobby title: {e}");
            }
        }

        /// <summary>
        /// Runs after the game refreshes the Invite and ready buttons.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), "UpdateButtons")]
        private static void LobbyInterface_UpdateButtons_Postfix(LobbyInterface __instance)
        {
            try
            {
                // The Invite button stays visible for the host while the lobby still has room.
                if (__instance.Lobby != null && __instance.InviteButton != null && __instance.Lobby.IsInLobby)
                {
                    // Hidden for non-hosts and for a full lobby; left alone outside a lobby.
                    __instance.InviteButton.gameObject.SetActive(
                        __instance.Lobby.IsHost && __instance.Lobby.PlayerCount < LobbySize.MaxPlayers
                    );
                }
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to patch UpdateButtons: {e}");
            }
        }
    }
}
