using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Steamworks;

using MelonLoader;
using BiggerLobbies.Utils;

namespace BiggerLobbies.Integrations
{
    /// <summary>
    /// Steam avatars for the lobby: your photo, your friends' and the players' avatars. Steam hands
    /// avatars over asynchronously and as bare RGBA, so this fetches by retrying (their cache either has
    /// the picture or the fetch is in flight), decodes once, caches by Steam ID, and paints the passed
    /// RawImage. A row with no avatar keeps the grey placeholder.
    /// </summary>
    public static class Avatars
    {
        static readonly Dictionary<ulong, Texture2D> _cache = new Dictionary<ulong, Texture2D>();
        static readonly HashSet<ulong> _requested = new HashSet<ulong>();
        static readonly List<(RawImage img, ulong id, int tries)> _pending = new List<(RawImage, ulong, int)>();
        static float _nextTry;
        /// <summary>
        /// At one try every 0.5 s, 60 tries is about 30 s.
        /// </summary>
        const int MaxTries = 60;   // ~30 s of not being ready before giving up

        /// <summary>Shows id's avatar on img, now or as soon as Steam can supply it.</summary>
        public static void Show(RawImage img, ulong id)
        {
            // The placeholder goes on first, so a reused image never shows the previous ID's
            // avatar while loading.
            img.color = new Color(0.25f, 0.25f, 0.25f, 1f);
            img.texture = null;
            // Any pending fetch for this image is dropped, so a late result for an earlier ID
            // can't paint over this one. One pending entry per image at most.
            _pending.RemoveAll(p => p.img == img);
            if (id == 0) return;
            // A canned showcase face, if installed, is taken first.
            if (Showcase.TryFace(id, out var face))
            {
                ShowSprite(img, face);
                return;
            }
            var tex = Get(id);
            if (tex != null) Apply(img, tex);
            else _pending.Add((img, id, 0));
        }


        /// <summary>Paints a face sprite like a decoded avatar.</summary>
        public static void ShowSprite(RawImage img, Sprite face)
        {
            var tex = face.texture; var r = face.textureRect;
            img.texture = tex;
            img.color = Color.white;
            // uvRect is in 0 to 1 texture units, so only the sprite's part of its atlas shows. For
            // example, a 64x64 sprite at (128,0) in a 256x256 texture gives (0.5, 0, 0.25, 0.25).
            img.uvRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
        }

        static void Apply(RawImage img, Texture2D tex)
        {
            img.texture = tex;
            img.color = Color.white;
            img.uvRect = new Rect(0f, 1f, 1f, -1f);   // Steam's rows come bottom-up
        }

        /// <summary>Retries any avatar not in hand yet. Called every frame; always cheap.</summary>
        public static void Update()
        {
            // Throttled to one pass every 0.5 s, however often it's called.
            if (_pending.Count == 0 || Time.unscaledTime < _nextTry) return;
            _nextTry = Time.unscaledTime + 0.5f;
            // Walking backwards keeps RemoveAt from skipping the next entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var (img, id, tries) = _pending[i];
                // Images destroyed with their row are forgotten rather than retried.
                if (img == null || img.WasCollected) { _pending.RemoveAt(i); continue; }
                var tex = Get(id);
                if (tex == null)
                {
                    if (tries + 1 >= MaxTries) _pending.RemoveAt(i);
                    else _pending[i] = (img, id, tries + 1);
                    continue;
                }
                Apply(img, tex);
                _pending.RemoveAt(i);
            }
        }

        static Texture2D Get(ulong id)
        {
            // A cached texture is reused unless Unity has destroyed it, in which case it is
            // decoded again.
            if (_cache.TryGetValue(id, out var tex) && tex != null && !tex.WasCollected) return tex;
            try
            {
                var steamId = new CSteamID(id);
                int handle = SteamFriends.GetMediumFriendAvatar(steamId);
                // A handle of 0 or below means no image is available yet.
                if (handle <= 0)
                {
                    // Steam has no picture yet; one request per account per session fetches it.
                    if (_requested.Add(id)) SteamFriends.RequestUserInformation(steamId, false);
                    return null;
                }
                if (!SteamUtils.GetImageSize(handle, out uint w, out uint h) || w == 0 || h == 0) return null;
                // RGBA is 4 bytes per pixel, so a 64x64 avatar takes 64*64*4 = 16384 bytes.
                int len = (int)(w * h) * 4;
                var raw = Shim.Bytes(len);
                if (!SteamUtils.GetImageRGBA(handle, raw, len)) return null;
                var t = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                t.LoadRawTextureData(raw);
                t.Apply();
                // Keeps cached textures from being freed when unused assets are unloaded, which
                // would otherwise force a re-decode after a scene change.
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _cache[id] = t;
                return t;
            }
            catch { return null; }
        }
    }
}
