// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Small builders shared by the stand-in's screens: overlay canvases, panels, labels and buttons.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Landfall.TABS
{
    internal static class ScreenUi
    {
        internal static Canvas Canvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        internal static void EventSystem()
        {
            new GameObject("EventSystem", typeof(EventSystem));
        }

        /// <summary>A rect under parent: anchor and pivot at the same point, or stretched over the parent when size is null.</summary>
        internal static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2? size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            if (size.HasValue)
            {
                rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
                rect.anchoredPosition = position;
                rect.sizeDelta = size.Value;
            }
            else
            {
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
            return rect;
        }

        internal static Image Panel(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2? size, Color color)
        {
            var image = Rect(name, parent, anchor, position, size).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        internal static TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 anchor, Vector2 position, Vector2? size, float fontSize)
        {
            var label = Rect(name, parent, anchor, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>A uGUI button with an Image and a child TMP label named "Text".</summary>
        internal static Button Button(string name, Transform parent, string label, Vector2 anchor, Vector2 position, Vector2 size, UnityAction onClick)
        {
            var image = Panel(name, parent, anchor, position, size, new Color(0.22f, 0.25f, 0.27f, 0.95f));
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Label("Text", image.transform, label, anchor, Vector2.zero, null, 28);
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }
    }
}
