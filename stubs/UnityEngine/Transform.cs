// Stand-in for the Unity engine (UnityEngine): Transform hierarchy (local/world position, rotation,
// scale, Find with '/' paths) and RectTransform layout fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal void CopyLocalFrom(Transform other)
        {
            localPosition = other.localPosition;
            _localRotation = other._localRotation;
            _localScale = other._localScale;
            if (this is RectTransform r && other is RectTransform o) r.CopyRectFrom(o);
        }

        internal void HandOverTo(Transform replacement)
        {
            foreach (Transform child in Children) child._parent = replacement;
            replacement.Children.AddRange(Children);
            Children.Clear();
            if (_parent != null)
            {
                int i = _parent.Children.IndexOf(this);
                _parent.Children[i] = replacement;
                replacement._parent = _parent;
                _parent = null;
            }
        }

        internal void AttachTo(Transform parent)
        {
            _parent = parent;
            parent.Children.Add(this);
        }

        internal void DetachFromParent()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (Transform t = p; t != null; t = t._parent)
                if (t == this) throw new InvalidOperationException("Cannot parent a transform to its own child.");
            bool wasActive = gameObject.Running;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            DetachFromParent();
            if (p != null) AttachTo(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.Running;
            if (!wasActive && nowActive) gameObject.ActivateTree();
            else if (wasActive && !nowActive) gameObject.DeactivateTree();
        }
        private static float Div(float a, float b) => Math.Abs(b) > 1e-9f ? a / b : a;

        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (Transform c in Children.ToList()) c.SetParent(null, true); }

        /// <summary>Finds a child by name, or by a path of names separated by '/'. Inactive
        /// children are found too.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
        public Transform FindChild(string n) => Find(n);

        internal string GetPath() => _parent == null ? gameObject.name : _parent.GetPath() + "/" + gameObject.name;

        // ---- space ----------------------------------------------------------------------------
        public Vector3 localPosition { get { return GetLocalPosition(); } set { SetLocalPosition(value); } }
        internal virtual Vector3 GetLocalPosition() => _localPosition;
        internal virtual void SetLocalPosition(Vector3 value) => _localPosition = value;
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 position
        {
            get { return _parent != null ? _parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return _parent != null ? _parent.rotation * _localRotation : _localRotation; }
            set { _localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value; }
        }
        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, _localScale) : _localScale;
        public Vector3 eulerAngles { get { return ToEuler(rotation); } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return ToEuler(_localRotation); } set { _localRotation = Quaternion.Euler(value); } }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; _localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void GetLocalPositionAndRotation(out Vector3 p, out Quaternion r) { p = localPosition; r = _localRotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent != null ? _parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent != null ? _parent.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(_localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        private static Vector3 ToEuler(Quaternion q)
        {
            // Inverse of Quaternion.Euler (z, then x, then y), in degrees 0..360.
            double sinX = 2.0 * (q.w * q.x - q.y * q.z);
            double x = Math.Abs(sinX) >= 1 ? Math.PI / 2 * Math.Sign(sinX) : Math.Asin(sinX);
            double y = Math.Atan2(2.0 * (q.w * q.y + q.x * q.z), 1 - 2.0 * (q.x * q.x + q.y * q.y));
            double z = Math.Atan2(2.0 * (q.w * q.z + q.x * q.y), 1 - 2.0 * (q.x * q.x + q.z * q.z));
            return new Vector3(Deg(x), Deg(y), Deg(z));
        }
        private static float Deg(double r) { double d = r * 180.0 / Math.PI; if (d < 0) d += 360.0; return (float)d; }
    }

    public partial class RectTransform : Transform
    {
        /// <summary>
        /// A parent that is not a RectTransform counts as a fixed 1920×1080 area centred on the
        /// origin; in Unity a root canvas sizes itself to the actual screen.
        /// </summary>
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private Vector2 _anchoredPosition;
        private float _z;

        internal void CopyRectFrom(RectTransform o)
        {
            anchorMin = o.anchorMin; anchorMax = o.anchorMax; pivot = o.pivot; sizeDelta = o.sizeDelta;
            _anchoredPosition = o._anchoredPosition; _z = o._z;
        }

        /// <summary>Kept as Unity keeps it: the anchored position is stored, the local position
        /// follows from the parent's rect, the anchors and the pivot.</summary>
        public Vector2 anchoredPosition { get { return _anchoredPosition; } set { _anchoredPosition = value; } }
        internal override Vector3 GetLocalPosition() { Vector2 a = AnchorReference; return new Vector3(_anchoredPosition.x + a.x, _anchoredPosition.y + a.y, _z); }
        internal override void SetLocalPosition(Vector3 value) { Vector2 a = AnchorReference; _anchoredPosition = new Vector2(value.x - a.x, value.y - a.y); _z = value.z; }
        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(_anchoredPosition.x, _anchoredPosition.y, _z); }
            set { _anchoredPosition = new Vector2(value.x, value.y); _z = value.z; }
        }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : ScreenSize;
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(-ScreenSize.x / 2f, -ScreenSize.y / 2f, ScreenSize.x, ScreenSize.y);

        /// <summary>The point in the parent's space that anchoredPosition is measured from.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = Vector2.Scale(pr.size, anchorMax - anchorMin) + sizeDelta;
                float ax = pr.x + pr.width * anchorMin.x, ay = pr.y + pr.height * anchorMin.y;
                float bx = pr.x + pr.width * anchorMax.x, by = pr.y + pr.height * anchorMax.y;
                // Anchor point interpolated by pivot, as Unity does.
                return new Vector2(ax + (bx - ax) * pivot.x, ay + (by - ay) * pivot.y);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize;
            int i = (int)axis;
            float anchored = i == 0 ? parentSize.x * (anchorMax.x - anchorMin.x) : parentSize.y * (anchorMax.y - anchorMin.y);
            if (i == 0) sizeDelta = new Vector2(size - anchored, sizeDelta.y); else sizeDelta = new Vector2(sizeDelta.x, size - anchored);
        }

        /// <summary>
        /// The array is not checked here, so a null or shorter-than-four array throws; Unity logs
        /// an error and writes nothing.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public static partial class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            bool any = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 c in corners)
                {
                    Vector3 p = root.InverseTransformPoint(c);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
    }
}
