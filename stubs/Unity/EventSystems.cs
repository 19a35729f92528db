// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// The event system: pointer data, handler interfaces, ExecuteEvents and the graphic raycast. No input module runs;
// a host sends events itself through ExecuteEvents.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here, unlike Unity's BaseEventData, which keeps it
        /// for its currentInputModule and selectedObject members.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerDrag { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition;
        public int depth, sortingOrder, index;
    }

    public class EventSystem : UIBehaviour
    {
        static EventSystem currentField;
        /// <summary>An active EventSystem, made on a DontDestroyOnLoad object "EventSystem" when there is none.</summary>
        public static EventSystem current
        {
            get
            {
                // Unity's own EventSystem.current never makes an event system: it stays null until
                // an enabled EventSystem sets it.
                if (currentField == null) currentField = FindObjectOfType<EventSystem>();
                if (currentField == null)
                {
                    GameObject go = new GameObject("EventSystem");
                    DontDestroyOnLoad(go);
                    currentField = go.AddComponent<EventSystem>();
                }
                return currentField;
            }
            set => currentField = value;
        }

        /// <summary>
        /// Every shown graphic with raycastTarget under an active screen-space overlay canvas that
        /// contains the point, inside every RectMask2D above it and accepted by the raycast
        /// filters on its object; topmost first (higher sorting order, then later drawn).
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Vector2 point = eventData.position;
            int depth = 0;
            // Every root overlay canvas is tried whether or not it has a GraphicRaycaster, while
            // Unity raycasts only through raycaster components, so a canvas without one gets no
            // hits there.
            foreach (Canvas canvas in Engine.objects.OfType<Canvas>().ToArray())
            {
                if (canvas.destroyed || !canvas.isActiveAndEnabled || canvas.renderMode != RenderMode.ScreenSpaceOverlay || !canvas.isRootCanvas) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)canvas.transform, point, null)) continue;
                Walk(canvas.transform, canvas.sortingOrder, new List<RectTransform>(), point, raycastResults, ref depth);
            }
            List<RaycastResult> sorted = raycastResults.OrderByDescending(r => r.sortingOrder).ThenByDescending(r => r.depth).ToList();
            raycastResults.Clear();
            for (int i = 0; i < sorted.Count; i++) { RaycastResult r = sorted[i]; r.index = i; raycastResults.Add(r); }
        }

        static void Walk(Transform t, int order, List<RectTransform> clips, Vector2 point, List<RaycastResult> results, ref int depth)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            Canvas nested = go.GetComponent<Canvas>();
            if (nested != null && nested.isActiveAndEnabled && nested.overrideSorting) order = nested.sortingOrder;
            RectMask2D mask = go.GetComponent<RectMask2D>();
            bool clip = mask != null && mask.isActiveAndEnabled && t is RectTransform;
            if (clip) clips.Add((RectTransform)t);
            foreach (Component c in go.components)
            {
                if (!(c is Graphic graphic) || !graphic.isActiveAndEnabled) continue;
                depth++;
                if (graphic.raycastTarget && Hits(graphic, point, clips)) results.Add(new RaycastResult { gameObject = go, screenPosition = point, depth = depth, sortingOrder = order });
            }
            foreach (Transform child in t.children) Walk(child, order, clips, point, results, ref depth);
            if (clip) clips.RemoveAt(clips.Count - 1);
        }

        static bool Hits(Graphic graphic, Vector2 point, List<RectTransform> clips)
        {
            RectTransform rect = graphic.rectTransform;
            if (rect == null || !RectTransformUtility.RectangleContainsScreenPoint(rect, point, null)) return false;
            foreach (RectTransform clip in clips) if (!RectTransformUtility.RectangleContainsScreenPoint(clip, point, null)) return false;
            // Only filters on the graphic's own object are asked here, unlike Unity's
            // Graphic.Raycast, which also asks filters such as CanvasGroup on parent objects up to
            // an override-sorting canvas.
            foreach (Component c in graphic.gameObject.components)
                if (c is ICanvasRaycastFilter filter && !(c is Behaviour b && !b.enabled) && !filter.IsRaycastLocationValid(point, null)) return false;
            return true;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, e) => h.OnPointerEnter((PointerEventData)e);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, e) => h.OnPointerExit((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, e) => h.OnBeginDrag((PointerEventData)e);
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, e) => h.OnDrag((PointerEventData)e);
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, e) => h.OnEndDrag((PointerEventData)e);

        /// <summary>The components of an active object that take the event; behaviours only while enabled.</summary>
        static List<T> Handlers<T>(GameObject target)
        {
            List<T> handlers = new List<T>();
            if (target == null || !target.activeInHierarchy) return handlers;
            foreach (Component c in target.components) if (c is T handler && !(c is Behaviour b && !b.isActiveAndEnabled)) handlers.Add(handler);
            return handlers;
        }

        /// <summary>Sends the event to every handler on the object; an exception is logged, as Unity does.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T handler in handlers)
                try { functor(handler, eventData); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Count > 0;
        }

        /// <summary>Sends the event to the first object up from root that handles it, and returns that object.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root == null ? null : root.transform; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root == null ? null : root.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }
    }
}
