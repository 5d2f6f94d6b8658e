/*
 * Spawns copies of the local player's avatar after the "Main" scene loads, keeps them circling the
 * host in rings and logs the frame rate. OnSceneLoaded clears any dummies and sets a spawn time 10
 * real seconds ahead. Update runs every frame: once that time passes it spawns the dummies, then
 * it re-places them from Time.time and adds the frame to the FPS tally. The dummy list, the ring
 * centre and the FPS window are static state shared by these methods. An exception in Update is
 * logged and cancels any pending spawn.
 */
using System;
using System.Collections.Generic;
using BiggerLobbies.Utils;
using MelonLoader;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations;

/// <summary>
/// Optional host-only performance test for crowded lobbies: clone the local
/// player's character avatar a configurable number of times, circle them
/// around the host, and log the frame rate every 10 seconds. Dummies are not
/// networked, not players, and go when a new scene loads.
///
/// Works by copying the local player's Avatar object.
/// </summary>
public static class DebugDummies
{
    static MelonPreferences_Entry<Int32> _count;
    /// <summary>
    /// A missing entry, as before Init runs, reads as 0, and 0 turns every per-frame step off.
    /// </summary>
    public static Int32 Count => Math.Clamp(_count?.Value ?? 0, 0, LobbySize.Max);

    public static void Init(MelonPreferences_Category cat)
    {
        _count = cat.CreateEntry("DebugDummyPlayers", 0,
            "Debug: dummy characters",
            "Testing only. After a save loads, spawns this many copies of your character around you and logs the frame rate every 10 s. They aren't real players, aren't networked and aren't saved. Leave at 0.");
        if (Count > 0)
        {
            MelonLogger.Warning($"DebugDummyPlayers is {Count}: {Count} dummy characters will spawn around you after a save loads. Set it back to 0 to play normally.");
        }
    }

    static float _spawnAfter = -1f;

    public static void OnSceneLoaded(String scene)
    {
        Despawn();
        // -1 means no spawn is pending. The real-time clock makes the 10 s delay ignore the game's
        // time scale.
        _spawnAfter = scene == "Main" && Count > 0 ? Time.realtimeSinceStartup + 10f : -1f;
    }

    public static void Update()
    {
        if (Count <= 0) return;
        try
        {
            if (_spawnAfter > 0f && Time.realtimeSinceStartup >= _spawnAfter)
            {
                // Cleared before spawning, so a failing Spawn is not retried on every frame.
                _spawnAfter = -1f;
                Spawn();
                // Starts a fresh window so the first report covers only frames with dummies
                // present.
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

    static readonly List<GameObject> _dummies = new List<GameObject>();
    static Vector3 _centre;

    static void Spawn()
    {
        Despawn();
        var local = Player.Local;
        var model = local != null ? local.Avatar?.gameObject : null;
        if (local == null || model == null)
        {
            MelonLogger.Warning("[dummies] no local player yet; not spawning");
            return;
        }
        // The centre is fixed at spawn, so the dummies keep circling this spot even after the host
        // walks away.
        _centre = local.transform.position;
        var n = Count;
        for (int i = 0; i < n; i++)
        {
            var clone = UnityEngine.Object.Instantiate(model);
            clone.name = $"BiggerLobbies_Dummy_{i + 1}";
            MakeVisible(clone);
            _dummies.Add(clone);
        }
        Place(0f);
        Log.Info($"[dummies] spawned {_dummies.Count} dummy characters around you");
    }

    static void MakeVisible(GameObject go)
    {
        // Put every part on the default layer and draw every renderer with shadows.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = 0;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        go.SetActive(true);
    }

    static void Place(float t)
    {
        int placed = 0;
        int ring = 0;
        while (placed < _dummies.Count)
        {
            // Each ring grows by 6 slots and 1.6 in radius. For 25 dummies, ring 0 takes 8 at
            // radius 3, ring 1 takes 14 at radius 4.6 and ring 2 takes the last 3 at radius 6.2.
            int slots = 8 + ring * 6;
            var radius = 3f + ring * 1.6f;
            float dir = ring % 2 == 0 ? 1f : -1f;
            for (int j = 0; j < slots && placed < _dummies.Count; j++, placed++)
            {
                var go = _dummies[placed];
                // A destroyed clone still uses up its slot, so the others keep their places.
                if (go == null) continue;
                // Slots are evenly spaced, plus a drift of 0.25 rad per second divided by (1 + 0.3
                // × ring). Ring 1 drifts about 0.19 rad/s, and odd rings turn the other way.
                float angle = j / (float)slots * (Single)Math.PI * 2f + dir * t * 0.25f / (1f + ring * 0.3f);
                var pos = _centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // This is the circle's tangent, flipped by dir, so each dummy faces its direction
                // of travel.
                var face = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * dir;
                go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(face, Vector3.up));
            }
            ring++;
        }
    }

    static void Walk()
    {
        if (_dummies.Count == 0) return;
        Place(Time.time);
    }

    public static void Despawn()
    {
        foreach (var go in _dummies)
            if (go != null) UnityEngine.Object.Destroy(go);
        if (_dummies.Count > 0) Log.Info($"[dummies] removed {_dummies.Count} dummy characters");
        _dummies.Clear();
    }

    // ---- the FPS tally --------------------------------------------------

    static float _fpsWindowStart, _minFps = float.MaxValue;
    static Int32 _frames;

    static void ResetFps()
    {
        _fpsWindowStart = Time.realtimeSinceStartup;
        _frames = 0;
        _minFps = float.MaxValue;
    }

    static void TrackFps()
    {
        // Frames outside the Main scene are not counted.
        if (SceneManager.GetActiveScene().name != "Main") return;
        if (_fpsWindowStart <= 0f) ResetFps();
        _frames++;
        var dt = Time.unscaledDeltaTime;
        // The lowest rate comes from the slowest single frame. A 0.05 s frame gives 20.
        if (dt > 0f) _minFps = Math.Min(_minFps, 1f / dt);
        var elapsed = Time.realtimeSinceStartup - _fpsWindowStart;
        if (elapsed < 10f) return;
        // The average is frames divided by elapsed time. For example, 600 frames over 10 s logs
        // 60.
        Log.Info($"[dummies] {_dummies.Count} dummies: {_frames / elapsed:0} fps average, {_minFps:0} lowest (last {elapsed:0} s)");
        ResetFps();
    }
}
