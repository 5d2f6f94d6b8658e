// Every stand-in namespace, imported once for all stand-in files (the IL2CPP build prefixes some).
global using UnityEngine;
global using UnityEngine.Events;
global using UnityEngine.EventSystems;
global using UnityEngine.InputSystem;
global using UnityEngine.Rendering;
global using UnityEngine.SceneManagement;
global using UnityEngine.UI;
global using MelonLoader;
global using MelonLoader.Utils;
#if IL2CPP
global using Il2CppSteamworks;
#else
global using Steamworks;
#endif
#if IL2CPP
global using Il2CppFishNet;
global using Il2CppFishNet.Connection;
global using Il2CppFishNet.Managing;
global using Il2CppFishNet.Managing.Client;
global using Il2CppFishNet.Managing.Server;
global using Il2CppFishNet.Managing.Transporting;
global using Il2CppFishNet.Transporting;
global using Il2CppFishNet.Transporting.Multipass;
global using Il2CppFishySteamworks;
global using Il2CppFishySteamworks.Server;
#else
global using FishNet;
global using FishNet.Connection;
global using FishNet.Managing;
global using FishNet.Managing.Client;
global using FishNet.Managing.Server;
global using FishNet.Managing.Transporting;
global using FishNet.Transporting;
global using FishNet.Transporting.Multipass;
global using FishySteamworks;
global using FishySteamworks.Server;
#endif
#if IL2CPP
global using Il2CppTMPro;
#else
global using TMPro;
#endif
#if IL2CPP
global using Il2CppScheduleOne.State;
global using Il2CppScheduleOne.UI;
global using Il2CppScheduleOne.UI.MainMenu;
global using Il2CppScheduleOne.UI.Multiplayer;
#else
global using ScheduleOne.State;
global using ScheduleOne.UI;
global using ScheduleOne.UI.MainMenu;
global using ScheduleOne.UI.Multiplayer;
#endif
#if IL2CPP
global using Il2CppScheduleOne.AvatarFramework;
global using Il2CppScheduleOne.DevUtilities;
global using Il2CppScheduleOne.GameTime;
global using Il2CppScheduleOne.Growing;
global using Il2CppScheduleOne.ItemFramework;
global using Il2CppScheduleOne.Networking;
global using Il2CppScheduleOne.NPCs;
global using Il2CppScheduleOne.NPCs.Behaviour;
global using Il2CppScheduleOne.ObjectScripts;
global using Il2CppScheduleOne.Persistence;
global using Il2CppScheduleOne.Platform;
global using Il2CppScheduleOne.PlayerScripts;
#else
global using ScheduleOne.AvatarFramework;
global using ScheduleOne.DevUtilities;
global using ScheduleOne.GameTime;
global using ScheduleOne.Growing;
global using ScheduleOne.ItemFramework;
global using ScheduleOne.Networking;
global using ScheduleOne.NPCs;
global using ScheduleOne.NPCs.Behaviour;
global using ScheduleOne.ObjectScripts;
global using ScheduleOne.Persistence;
global using ScheduleOne.Platform;
global using ScheduleOne.PlayerScripts;
#endif
