using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppFishNet.Managing.Client;
using Il2CppFishNet.Managing.Server;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Dummy characters that walk in rings around you, for load testing. They are plain copies of the local
/// player's avatar: not networked and not saved.
///
/// Config, in MelonPreferences.cfg:
///   DebugDummyPlayers  = 0 up to LobbySize.Max (default 0)
///   FPS readout, logged every 10 s while in Main.
/// </summary>
public static class DebugDummies
{
    static MelonPreferences_Entry<int> _count;
    static readonly List<GameObject> _dummies = new List<GameObject>();
    /// <summary>
    /// -1 means no spawn is pending. Update only acts on a positive time.
    /// </summary>
    static float _spawnAfter = -1f;
    static Vector3 _centre;
    /// <summary>
    /// Starts at MaxValue so the first measured frame sets the minimum.
    /// </summary>
    static float _fpsWindowStart, _minFps = float.MaxValue;
    static int _frames;

    public static int Count => Math.Clamp(_count?.Value ?? 0, 0, LobbySize.Max);

    public static void Init(MelonPreferences_Category cat)
    {
        _count = cat.CreateEntry("DebugDummyPlayers", 0,
            "Debug: dummy characters",
            "Testing only. After a save loads, spawns this many copies of your character around you and " +
            "logs the frame rate every 10 s. They aren't real players, aren't networked and aren't saved. Leave at 0.");
        if (Count > 0)
        {
            MelonLogger.Warning(
                $"DebugDummyPlayers is {Count}: {Count} dummy characters will spawn around you after a save loads. " +
                "Set it back to 0 to play normally.");
        }
    }

    /// <summary>Spawn 10 s after Main loads, so spawning can't race scene setup.</summary>
    public static void OnSceneLoaded(string scene)
    {
        // Every scene load clears the list, so copies from an earlier scene never pile up.
        Despawn();
        // Real time, so a paused or slowed time scale doesn't delay the spawn.
        _spawnAfter = scene == "Main" && Count > 0 ? Time.realtimeSinceStartup + 10f : -1f;
    }

    public static void Update()
    {
        if (Count <= 0) return;
        try
        {
            if (_spawnAfter > 0 && Time.realtimeSinceStartup >= _spawnAfter)
            {
                // Cleared before Spawn, so a Spawn that throws isn't retried every frame.
                _spawnAfter = -1f;
                Spawn();
                ResetFps();
            }
            Walk();
            TrackFps();
        }
        catch (Exception e)
        {
            MelonLogger.Error($"[dummies] {e}");
            _spawnAfter = -1f;
        }
    }

    static void Spawn()
    {
        // Clears earlier copies first, so spawning twice never doubles the count.
        Despawn();
        var local = Player.Local;
        var avatar = local?.Avatar?.gameObject;
        if (local == null || avatar == null)
        {
            MelonLogger.Warning("[dummies] no local player yet; not spawning");
            return;
        }
        // The centre is fixed at spawn time. The rings don't follow the player afterwards.
        _centre = local.transform.position;

        // Copies of the local player's avatar.
        var n = Count;
        for (var i = 0; i < n; i++)
        {
            var go = UnityEngine.Object.Instantiate(avatar);
            go.name = $"BiggerLobbies_Dummy_{i + 1}";
            MakeVisible(go);
            _dummies.Add(go);
        }
        // Puts every copy in its starting place before the first Walk.
        Place(0f);
        Log.Info($"[dummies] spawned {_dummies.Count} dummy characters around you");
    }

    /// <summary>
    /// Render like the local player: layer 0 on every child, every renderer enabled and casting shadows,
    /// then the copy is activated.
    /// </summary>
    static void MakeVisible(GameObject go)
    {
        foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        go.SetActive(true);
    }

    /// <summary>
    /// Rings around the spawn point: 8 in the first, 6 more in each further ring, rings widening by 1.6,
    /// alternate rings turning opposite ways. No navmesh, no collisions - pure GameObject motion.
    /// </summary>
    static void Place(float t)
    {
        var i = 0;
        for (var ring = 0; i < _dummies.Count; ring++)
        {
            // Rings hold 8, 14, 20… at radii 3, 4.6, 6.2… For example, 30 dummies fill 8 + 14 and
            // put the last 8 in the third ring.
            var countInRing = 8 + ring * 6;
            var radius = 3f + ring * 1.6f;
            var side = ring % 2 == 0 ? 1f : -1f;
            for (var k = 0; k < countInRing && i < _dummies.Count; k++, i++)
            {
                var go = _dummies[i];
                // A destroyed copy keeps its index, so the others don't jump to new places.
                if (go == null) continue;
                // Ring 0 turns 0.25 rad/s; ring 1 turns 0.25 / 1.3 ≈ 0.19 rad/s. Time.time is
                // scaled, so the rings stop when the game is paused.
                var angle = k / (float)countInRing * Mathf.PI * 2f + side * t * 0.25f / (1f + ring * 0.3f);
                var pos = _centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Each copy faces along its direction of travel; side flips that direction for
                // reverse rings.
                var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * side;
                go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(tangent, Vector3.up));
            }
        }
    }

    static void Walk()
    {
        if (_dummies.Count == 0) return;
        Place(Time.time);
    }

    public static void Despawn()
    {
        foreach (var go in _dummies) if (go != null) UnityEngine.Object.Destroy(go);
        if (_dummies.Count > 0) Log.Info($"[dummies] removed {_dummies.Count} dummy characters");
        _dummies.Clear();
    }

    static void ResetFps()
    {
        _fpsWindowStart = Time.realtimeSinceStartup;
        _frames = 0;
        _minFps = float.MaxValue;
    }

    /// <summary>Average and lowest fps over 10 s windows, logged only while Main is loaded.</summary>
    static void TrackFps()
    {
        if (SceneManager.GetActiveScene().name != "Main") return;
        // Starts a window if no spawn has reset it yet.
        if (_fpsWindowStart <= 0) ResetFps();
        _frames++;
        var dt = Time.unscaledDeltaTime;
        // A zero delta is skipped to avoid dividing by zero.
        if (dt > 0) _minFps = Math.Min(_minFps, 1f / dt);
        var elapsed = Time.realtimeSinceStartup - _fpsWindowStart;
        if (elapsed < 10f) return;
        // For example, 600 frames over 10 s logs 60 fps average.
        Log.Info($"[dummies] {_dummies.Count} dummies: {_frames / elapsed:0} fps average, {_minFps:0} lowest (last {elapsed:0} s)");
        ResetFps();
    }
}
