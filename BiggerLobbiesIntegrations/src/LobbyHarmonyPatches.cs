/*
 * Lets the game's lobby hold more than its built-in player count. It raises the size requested on
 * create and the member limit of a newly created Steam lobby, grows the service's _players array
 * to LobbySize.SteamMax, and clones player slots in the LobbyInterface grid. The array is grown at
 * Initialize, before UpdateLobbyMembers and before CreateLobby, so it is large enough whichever of
 * these runs first. The last expanded LobbyInterface is kept in _ui so RefreshLobbyScreen can redo
 * the expansion and redraw. The UpdatePlayers and UpdateButtons postfixes then fit the row, add
 * test players, set the title and show the invite button against LobbySize.MaxPlayers.
 */
using System;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.UI.Multiplayer;
using BiggerLobbies.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// With no target on the class, Harmony takes each method's own HarmonyPatch attribute as its
    /// target.
    /// </summary>
    [HarmonyPatch]
    public static class LobbyHarmonyPatches
    {
        /// <summary>
        /// Set by ExpandSlots and never cleared here, so it can outlive the Unity object it points
        /// to. RefreshLobbyScreen checks WasCollected before using it.
        /// </summary>
        private static LobbyInterface _ui;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Il2CppScheduleOne.Networking.Lobby), nameof(Il2CppScheduleOne.Networking.Lobby.TryOpenInviteInterface))]
        static bool Lobby_TryOpenInviteInterface_Prefix(Il2CppScheduleOne.Networking.Lobby __instance)
        {
            try
            {
                // Outside a lobby, or with fewer than 4 players, the game's own method runs
                // unchanged. For example, PlayerCount 3 returns true, and only from 4 up is the
                // invite handled here.
                if (!__instance.IsInLobby || __instance.PlayerCount < 4) return true;
                
                // At or above MaxPlayers the invite is refused, and returning false skips the
                // original too.
                if (__instance.PlayerCount >= LobbySize.MaxPlayers)
                {
                    MelonLogger.Warning("Lobby already at max capacity!");
                    return false;
                }
                
                var invitable = Shim.As<SteamLobbyService>(__instance._lobbyService);
                // When Shim.As yields null, the game's own method handles the invite instead.
                if (invitable == null) return true;
                // This call passes through the OpenInviteUI prefix in LobbyDedupePatches, which
                // may redirect the invite.
                invitable.OpenInviteUI();
                
                // false skips the game's TryOpenInviteInterface, so only the service's invite UI
                // is asked for.
                return false;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to patch TryOpenInviteInterface: {e}");
                // Any exception falls back to running the original method.
                return true;
            }
        }


        /// <summary>
        /// Grows _players to LobbySize.SteamMax entries. Existing entries are copied to the same
        /// indexes, and the rest stay as Shim.SteamIds made them. A null array is replaced
        /// outright, and an array already that long or longer is left alone, so repeat calls change
        /// nothing.
        /// </summary>
        static void EnsurePlayersArray(SteamLobbyService svc)
        {
            var players = svc._players;
            if (players != null && players.Length >= LobbySize.SteamMax) return;

            var bigger = Shim.SteamIds(LobbySize.SteamMax);
            if (players != null)
                for (var i = 0; i < players.Length; i++)
                    bigger[i] = players[i];
            svc._players = bigger;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.Initialize))]
        static void Service_Initialize_Postfix(SteamLobbyService __instance)
        {
            try { EnsurePlayersArray(__instance); }
            catch (Exception e) { MelonLogger.Error($"Failed to resize players array: {e}"); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.UpdateLobbyMembers))]
        static void Service_UpdateLobbyMembers_Prefix(SteamLobbyService __instance)
        {
            try { EnsurePlayersArray(__instance); }
            catch (Exception e) { MelonLogger.Error($"Failed to resize players array: {e}"); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.CreateLobby))]
        static void Service_CreateLobby_Prefix(SteamLobbyService __instance, ref int maxPlayers)
        {
            // Raise the requested size to ours, then make sure the players
            // array is big enough before members start arriving.
            if (maxPlayers < LobbySize.MaxPlayers) maxPlayers = LobbySize.MaxPlayers;
            // The value is first raised to MaxPlayers and then passed through SteamLimit. A
            // request above MaxPlayers is not lowered before that step. For example, 4 with
            // MaxPlayers 16 becomes SteamLimit(16).
            maxPlayers = LobbySize.SteamLimit(maxPlayers);

            try { EnsurePlayersArray(__instance); }
            catch (Exception e) { MelonLogger.Error($"Failed to resize players array: {e}"); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.OnLobbyCreated))]
        static void Service_OnLobbyCreated_Postfix(Il2CppSteamworks.LobbyCreated_t result)
        {
            try
            {
                if (CrossBranchLobby.Handling) return;
                if (result.m_eResult != Il2CppSteamworks.EResult.k_EResultOK) return;
                var lobby = new Il2CppSteamworks.CSteamID(result.m_ulSteamIDLobby);

                // Put our limit on the new lobby right away.
                var max = LobbySize.MaxPlayers.ToString();
                // The member limit goes through SteamLimit, but both data keys get MaxPlayers
                // unchanged as text, so the two can differ if SteamLimit returns another number.
                Il2CppSteamworks.SteamMatchmaking.SetLobbyMemberLimit(lobby, LobbySize.SteamLimit(LobbySize.MaxPlayers));
                Il2CppSteamworks.SteamMatchmaking.SetLobbyData(lobby, "max_players", max);
                Il2CppSteamworks.SteamMatchmaking.SetLobbyData(lobby, "num_slots", max);
                Log.Info($"Lobby {result.m_ulSteamIDLobby} created with {LobbySize.MaxPlayers} slots");
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to set lobby limits: {e}");
            }
        }

        /// <summary>
        /// Start is the first point the slots are expanded; RefreshLobbyScreen repeats it later.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.Start))]
        static void LobbyInterface_Start_Postfix(LobbyInterface __instance)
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

        /// <summary>Put the real player count back up while the screen is open.</summary>
        public static void RefreshLobbyScreen()
        {
            try
            {
                // Returns quietly when no screen has been expanded yet or its object is gone.
                if (_ui == null || _ui.WasCollected) return;
                // Re-expanding adds slots only up to the target count, and then UpdatePlayers and
                // UpdateButtons run with their postfixes below.
                ExpandSlots(_ui);
                _ui.UpdatePlayers();
                _ui.UpdateButtons();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Couldn't refresh the lobby screen: " + e.Message);
            }
        }

        static void ExpandSlots(LobbyInterface ui)
        {
            _ui = ui;
            // true includes inactive children, so a grid on a hidden screen is still found.
            var grid = ui.GetComponentInChildren<GridLayoutGroup>(true);
            if (grid == null)
            {
                MelonLogger.Error("Could not find GridLayoutGroup in LobbyInterface");
                return;
            }

            var container = grid.transform;
            // Child 0 is not a slot and slots start at child 1, so fewer than 2 children leaves
            // nothing to clone.
            if (container.childCount < 2)
            {
                MelonLogger.Warning("Lobby UI has no player slot to clone");
                return;
            }

            // existing counts the children after the first. With 5 children there are 4 slots, and
            // the loop clones child 1 until there are SteamLimit(MaxPlayers) slots. It adds none
            // when that many already exist.
            var existing = container.childCount - 1;
            var template = container.GetChild(1);

            for (var i = existing; i < LobbySize.SteamLimit(LobbySize.MaxPlayers); i++)
            {
                var slot = UnityEngine.Object.Instantiate(template.gameObject, container);
                // Names each clone by its 1-based slot number. With 4 slots and a template named
                // "Slot", the first clone is "Slot (5)".
                slot.name = $"{template.gameObject.name} ({container.childCount - 1})";
            }

            // Remember the grid's original layout before the screen shows.
            LobbySize.RememberGrid(grid);

            // PlayerSlots is rebuilt from every child after the first, in hierarchy order, so
            // entry i-1 is child i, covering the game's own slots and the clones alike.
            var slotCount = container.childCount - 1;
            var rects = Shim.Rects(slotCount);
            for (var i = 1; i < container.childCount; i++)
                rects[i - 1] = container.GetChild(i).GetComponent<RectTransform>();

            ui.PlayerSlots = rects;
            // Called with no hidden or test counts, so the title here shows just X/Y.
            UpdateTitle(ui);

            // Re-fit the row before the screen is drawn.
            try { ui.UpdateUI(); }
            catch { /* screen not ready this early */ }
        }

        /// <summary>
        /// hidden appends " +N", and fake both appends " [test]" and adds to X. For example,
        /// PlayerCount 3, fake 2, hidden 1 and MaxPlayers 24 give "Lobby (5/24) +1 [test]".
        /// </summary>
        static void UpdateTitle(LobbyInterface ui, int hidden = 0, int fake = 0)
        {
            if (ui.Lobby == null || ui.LobbyTitle == null) return;
            // Tack on what the one-row layout is hiding, so a host isn't
            // left wondering why the X/Y doesn't match their squeezed row.
            var extra = hidden > 0 ? $" +{hidden}" : "";
            var test = fake > 0 ? " [test]" : "";
            // Long titles ellipsise instead of wrapping over the grid.
            if (LobbySize.MaxPlayers > 20)
                ui.LobbyTitle.enableWordWrapping = false;
            ui.LobbyTitle.text = $"Lobby ({ui.Lobby.PlayerCount + fake}/{LobbySize.MaxPlayers}){extra}{test}";
        }

        /// <summary>
        /// Counts slots whose own activeSelf is true and skips null entries; a null array counts 0.
        /// </summary>
        static int CountActive(Il2CppReferenceArray<RectTransform> slots)
        {
            var n = 0;
            if (slots != null)
                for (var i = 0; i < slots.Length; i++)
                    if (slots[i] != null && slots[i].gameObject.activeSelf) n++;
            return n;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdatePlayers))]
        static void LobbyInterface_UpdatePlayers_Postfix(LobbyInterface __instance)
        {
            try
            {
                var squeezed = 0; // test players that found no free slot
                var shown = 0;    // 0 when test players are off
                var hidden = 0;   // players the squeezed row couldn't fit
                try
                {
                    var slots = __instance.PlayerSlots;
                    if (LobbySize.FakePlayers > 0)
                    {
                        var before = CountActive(slots);
                        shown = LobbySize.ShowFakePlayers(slots);
                        // Test players shown minus slots newly activated gives those left without
                        // a slot. For example, shown 3, active 5 before and 6 after gives squeezed
                        // 2.
                        squeezed = shown - (CountActive(slots) - before);
                    }
                    // FitRow runs whether or not test players are on, and its count of hidden
                    // players has the squeezed ones added to it.
                    hidden = LobbySize.FitRow(slots) + squeezed;
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Failed to fit lobby row: {e}");
                }
                // Still runs if fitting threw, using whatever counts had been set before the
                // failure.
                UpdateTitle(__instance, hidden, shown);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to update lobby title: {e}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LobbyInterface), nameof(LobbyInterface.UpdateButtons))]
        static void LobbyInterface_UpdateButtons_Postfix(LobbyInterface __instance)
        {
            try
            {
                // Missing objects, or not being in a lobby, leave the button as the game set it.
                if (__instance.Lobby == null || __instance.InviteButton == null) return;
                if (!__instance.Lobby.IsInLobby) return;
                // With MaxPlayers 16, a host at 15 players sees the button and a host at 16 does
                // not. A non-host never sees it.
                __instance.InviteButton.gameObject.SetActive(__instance.Lobby.IsHost && __instance.Lobby.PlayerCount < LobbySize.MaxPlayers);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to patch UpdateButtons: {e}");
            }
        }
    }
}
