using System;
using BiggerLobbies.Utils;
using MelonLoader;
#if IL2CPP
using Il2CppTMPro;
#else
using TMPro;
#endif
using UnityEngine;
using UnityEngine.UI;

namespace BiggerLobbies.Integrations
{
    // Version stamp in the bottom-left corner of the screen. It is built from scratch and borrows
    // the font of any text already on screen.
    public static class VersionLabel
    {
        private static GameObject _root;
        private static float _nextTry;
        private static bool _failed;

        public static void Update()
        {
            if (_failed) return;
            // Build again only when there is no label yet or its native object was collected; a
            // live label ends the update here.
            if (_root != null && !_root.WasCollected) return;
            if (Time.unscaledTime < _nextTry) return;
            // Set before Build, so a screen with no text yet is searched at most once a second.
            _nextTry = Time.unscaledTime + 1f;
            try { Build(); }
            catch (Exception e) { _failed = true; MelonLogger.Warning("Couldn't show the version label: " + e.Message); }
        }

        private static void Build()
        {
            var sample = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            // No usable text on screen yet: _root stays null and the next try comes a second
            // later.
            if (sample == null || sample.font == null) return;

            var canvasObj = new GameObject("BiggerLobbies VersionLabel");
            // Kept across scene loads, so a label built once stays through menu and game.
            UnityEngine.Object.DontDestroyOnLoad(canvasObj);
            var canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            var scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A weight of 0.5 scales by width and height equally against the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            var textObj = new GameObject("Text");
            textObj.transform.SetParent(canvasObj.transform, false);
            var tmp = textObj.AddComponent<TextMeshProUGUI>();
            tmp.font = sample.font;
            tmp.text = "BiggerLobbies V2.2.0 by Veldenex";
            tmp.fontSize = 16f;
            tmp.color = new Color(1f, 1f, 1f, 0.55f);
            tmp.alignment = TextAlignmentOptions.BottomLeft;
            tmp.enableWordWrapping = false;
            // Plain text: the string is shown exactly as written.
            tmp.richText = false;
            // The label never takes clicks from the UI under it.
            tmp.raycastTarget = false;
            var rt = tmp.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
            rt.pivot = new Vector2(0, 0);
            rt.anchoredPosition = new Vector2(10f, 8f);
            rt.sizeDelta = new Vector2(600, 24);

            _root = canvasObj;
            Log.Info("Version label shown in the bottom-left corner");
        }
    }
}
