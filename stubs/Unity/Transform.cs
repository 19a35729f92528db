// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Transforms (the hierarchy and TRS math), rect transforms and RectTransformUtility.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        /// <summary>Lets a root canvas drive its rect transform before it is read.</summary>
        internal virtual void Sync() { }
        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get { Sync(); return lr; } set => lr = value; }
        public Vector3 localScale { get { Sync(); return ls; } set => ls = value; }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        /// <summary>The product of the scales up the hierarchy (rotation is ignored).</summary>
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentT == null ? p : parentT.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((parentT == null ? point : parentT.InverseTransformPoint(point)) - localPosition);
            Vector3 s = localScale;
            return new Vector3(s.x != 0 ? p.x / s.x : 0, s.y != 0 ? p.y / s.y : 0, s.z != 0 ? p.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        /// <summary>Moves the object in the hierarchy; activation follows the new parent, as in Unity.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentT) return;
            for (Transform t = parent; t != null; t = t.parentT) if (t == this) { Debug.LogError("A transform cannot be parented to itself or a child."); return; }
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            bool wasActive = go.activeInHierarchy;
            SceneData scene = root.go.scene;
            Detach();
            parentT = parent;
            if (parent != null) parent.children.Add(this);
            else { go.scene = scene; scene.roots.Add(this); }
            if (worldPositionStays)
            {
                Vector3 p = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(p.x != 0 ? worldScale.x / p.x : 0, p.y != 0 ? worldScale.y / p.y : 0, p.z != 0 ? worldScale.z / p.z : 0);
                rotation = worldRotation;
                position = worldPosition;
            }
            if (wasActive != go.activeInHierarchy) Engine.Propagate(go);
        }
        internal void Detach()
        {
            if (parentT != null) parentT.children.Remove(this);
            else go.scene?.roots.Remove(this);
            parentT = null;
        }

        List<Transform> Siblings => parentT != null ? parentT.children : root.go.scene.roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A direct child by name, or a path of names separated by '/'; inactive children count.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal virtual void CopyLocal(Transform source) { lp = source.lp; lr = source.lr; ls = source.ls; }
    }

    /// <summary>
    /// The position is kept as anchoredPosition and resolved against the parent rect whenever it
    /// is read, so anchors set after parenting take effect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        internal Vector2 anchorMinField = new Vector2(.5f, .5f), anchorMaxField = new Vector2(.5f, .5f), anchoredField, sizeField = new Vector2(100, 100), pivotField = new Vector2(.5f, .5f);

        public Vector2 anchorMin { get { Sync(); return anchorMinField; } set => anchorMinField = value; }
        public Vector2 anchorMax { get { Sync(); return anchorMaxField; } set => anchorMaxField = value; }
        public Vector2 anchoredPosition { get { Sync(); return anchoredField; } set => anchoredField = value; }
        public Vector2 sizeDelta { get { Sync(); return sizeField; } set => sizeField = value; }
        public Vector2 pivot { get { Sync(); return pivotField; } set => pivotField = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public Rect rect
        {
            get
            {
                Sync();
                Vector2 parentSize = parentT is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMaxField - anchorMinField) + sizeField;
                return new Rect(-pivotField.x * size.x, -pivotField.y * size.y, size.x, size.y);
            }
        }
        public override Vector3 localPosition
        {
            get { Sync(); Vector2 a = AnchorPoint(); return new Vector3(a.x + anchoredField.x, a.y + anchoredField.y, lp.z); }
            set { Sync(); Vector2 a = AnchorPoint(); anchoredField = new Vector2(value.x - a.x, value.y - a.y); lp.z = value.z; }
        }
        /// <summary>The point in the parent rect that anchoredPosition is measured from.</summary>
        Vector2 AnchorPoint()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.x + r.width * (anchorMinField.x + (anchorMaxField.x - anchorMinField.x) * pivotField.x),
                               r.y + r.height * (anchorMinField.y + (anchorMaxField.y - anchorMinField.y) * pivotField.y));
        }
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        /// <summary>
        /// A root screen-space canvas covers the screen: Screen size divided by the scale factor,
        /// placed so world units are screen pixels with (0,0) at the bottom-left.
        /// </summary>
        internal override void Sync()
        {
            if (parentT != null || go == null) return;
            Canvas canvas = go.GetComponent<Canvas>();
            // ScreenSpaceCamera is laid out here like an overlay, in screen pixels; in Unity a
            // canvas in that mode with a camera set sits in front of that camera at its plane
            // distance, in world units.
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return;
            float s = canvas.scaleFactor;
            ls = new Vector3(s, s, s); lr = Quaternion.identity; lp.z = 0;
            anchorMinField = anchorMaxField = Vector2.zero; pivotField = new Vector2(.5f, .5f);
            sizeField = new Vector2(Screen.width / s, Screen.height / s);
            anchoredField = new Vector2(Screen.width / 2f, Screen.height / 2f);
        }

        internal override void CopyLocal(Transform source)
        {
            base.CopyLocal(source);
            RectTransform r = (RectTransform)source;
            anchorMinField = r.anchorMinField; anchorMaxField = r.anchorMaxField; anchoredField = r.anchoredField; sizeField = r.sizeField; pivotField = r.pivotField;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point's ray (straight into the screen for a null camera) meets the rect's
        /// plane; the hit is returned in the rect's local space.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            if (distance <= 0) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
