// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Canvases, UnityEvents and the uGUI components the plug-in uses (no layout groups; meshes are built but never drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        float scale = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool isRootCanvas { get { for (Transform t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false; return true; } }
        /// <summary>The canvas closest to the root, or this one.</summary>
        public Canvas rootCanvas
        {
            get { Canvas root = this; for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null) root = c; } return root; }
        }
        /// <summary>A root canvas takes it from an enabled CanvasScaler; a nested one from its root.</summary>
        public float scaleFactor
        {
            get
            {
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Scale() : scale;
            }
            set => scale = value;
        }
    }

    public sealed class CanvasRenderer : Component { }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal List<Delegate> listeners = new List<Delegate>();
        public void RemoveAllListeners() => listeners.Clear();
        /// <summary>Instantiate gives a cloned component its own event with the same listeners.</summary>
        internal UnityEventBase Copy() { UnityEventBase copy = (UnityEventBase)MemberwiseClone(); copy.listeners = new List<Delegate>(listeners); return copy; }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.RemoveAll(d => d.Equals(call));
        public void Invoke() { foreach (Delegate d in listeners.ToArray()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.RemoveAll(d => d.Equals(call));
        public void Invoke(T0 arg0) { foreach (Delegate d in listeners.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        internal float Scale()
        {
            if (uiScaleMode == ScaleMode.ConstantPixelSize) return scaleFactor;
            // ConstantPhysicalSize falls back to 1 here; Unity works that factor out from the
            // screen's DPI and the scaler's physical-unit settings.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0 || referenceResolution.y <= 0) return 1f;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            if (screenMatchMode == ScreenMatchMode.Expand) return Math.Min(w, h);
            if (screenMatchMode == ScreenMatchMode.Shrink) return Math.Max(w, h);
            // Matching blends the two ratios in log space: 0 follows the width, 1 the height.
            return (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(w, 2), (float)Math.Log(h, 2), matchWidthOrHeight));
        }
    }

    public class GraphicRaycaster : UIBehaviour { }

    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex v) => vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = vertices.Count;
            for (int i = 0; i < 4; i++) vertices.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => vertices[i] = vertex;
        /// <summary>One vertex per triangle corner.</summary>
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (int i in indices) stream.Add(vertices[i]); }
    }

    public class Graphic : UIBehaviour
    {
        Color colorField = Color.white;
        /// <summary>Set when something drawn changed; Engine.Frame rebuilds the mesh, as a canvas update would.</summary>
        internal bool dirty = true;
        public virtual Color color { get => colorField; set { colorField = value; dirty = true; } }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The nearest enabled canvas at or above this object.</summary>
        public Canvas canvas { get { for (Transform t = transform; t != null; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c != null && c.enabled) return c; } return null; } }

        /// <summary>A quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Fills the mesh of every changed, shown graphic and passes it through its mesh effects.</summary>
        internal static void RebuildDirty()
        {
            VertexHelper vh = new VertexHelper();
            foreach (Object o in Engine.objects.ToArray())
            {
                if (!(o is Graphic g) || !g.dirty || g.destroyed || !g.isActiveAndEnabled || g.canvas == null) continue;
                g.dirty = false;
                try
                {
                    vh.Clear();
                    g.OnPopulateMesh(vh);
                    foreach (Component c in g.go.components.ToArray()) if (c is BaseMeshEffect effect && effect.isActiveAndEnabled) effect.ModifyMesh(vh);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image draws Graphic's plain quad whatever its sprite, type, preserveAspect or
    /// pixelsPerUnitMultiplier; Unity's Image builds its mesh from the sprite and the chosen type,
    /// such as sliced or filled.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite spriteField;
        public Sprite sprite { get => spriteField; set { spriteField = value; dirty = true; } }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f),
            selectedColor = new Color(.96f, .96f, .96f), disabledColor = new Color(.78f, .78f, .78f, .5f), colorMultiplier = 1f, fadeDuration = .1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>
        /// The colours are only stored; Unity's Selectable tints targetGraphic with them as the
        /// pointer and selection state change, and interactable also feeds that state.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
        public virtual bool IsInteractable() => interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>A left click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>
    /// Setting isOn only stores the value; Unity's Toggle also raises onValueChanged, shows or
    /// hides its checkmark graphic and informs its toggle group.
    /// </summary>
    public class Toggle : Selectable { public bool isOn { get; set; } }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>Holds its settings only: nothing scrolls in the stand-in.</summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
    }

    /// <summary>Clips raycasts to its rect (see EventSystem.RaycastAll).</summary>
    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour { public virtual bool ignoreLayout { get; set; } }

    public abstract class BaseMeshEffect : UIBehaviour { public abstract void ModifyMesh(VertexHelper vh); }

    /// <summary>Keeps its settings; with nothing drawn it adds no vertices.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// Unity's Shadow adds a copy of the vertices, offset by effectDistance and tinted with
        /// effectColor, and Outline adds four such copies; here both leave the mesh unchanged.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }
}
