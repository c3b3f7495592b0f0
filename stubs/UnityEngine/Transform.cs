// Stand-in for UnityEngine (Unity): Transform hierarchy and RectTransform.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTr;
        internal readonly List<Transform> kids = new List<Transform>();
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.Normalized(); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parentTr == null ? lp : parentTr.TransformPoint(lp);
            set => lp = parentTr == null ? value : parentTr.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTr == null ? lr : parentTr.rotation * lr;
            set => lr = (parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value).Normalized();
        }
        /// <summary>
        /// Multiplies the local scales of this transform and each ancestor component by component
        /// and ignores rotation between the levels, so under a rotated parent with non-uniform
        /// scale it can differ from Unity, whose lossy scale comes from the full world matrix.
        /// </summary>
        public Vector3 lossyScale { get { var s = ls; for (var p = parentTr; p != null; p = p.parentTr) s = Vector3.Scale(s, p.ls); return s; } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(lp, lr, ls); return parentTr == null ? m : parentTr.localToWorldMatrix * m; } }

        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTr != null) t = t.parentTr; return t; } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>
        /// Enumerates a copy of the child list taken at the call, unlike Unity, whose enumerator
        /// reads the live children by index, so re-parenting children during the loop changes
        /// nothing here.
        /// </summary>
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var k in t.kids) if (k.go.name == part) { next = k; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentTr) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null; // a destroyed parent counts as none
            if (ReferenceEquals(p, parentTr)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make " + name + " a child of its own descendant"); return; }
            bool was = go.activeInHierarchy;
            var wp = position; var wr = rotation; var ws = lossyScale;
            int scene = root.go.sceneHandle;
            parentTr?.kids.Remove(this);
            parentTr = p;
            p?.kids.Add(this);
            if (p == null) go.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                // World scale is kept by dividing by the new parent's lossyScale axis by axis,
                // which ignores the parent's rotation, so it matches Unity only when the parent is
                // unrotated or uniformly scaled.
                var ps = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
            }
            StandInLoop.ActiveChanged(go, was);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var r = lr * Vector3.Scale(ls, position) + lp;
            return parentTr == null ? r : parentTr.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (parentTr != null) position = parentTr.InverseTransformPoint(position);
            var v = Quaternion.Inverse(lr) * (position - lp);
            return new Vector3(ls.x == 0 ? 0 : v.x / ls.x, ls.y == 0 ? 0 : v.y / ls.y, ls.z == 0 ? 0 : v.z / ls.z);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = lr * Quaternion.Euler(xAngle, yAngle, zAngle);

        internal void ReplaceWith(Transform n)
        {
            n.parentTr = parentTr; n.lp = lp; n.lr = lr; n.ls = ls;
            if (parentTr != null) parentTr.kids[parentTr.kids.IndexOf(this)] = n;
            n.kids.AddRange(kids);
            foreach (var k in kids) k.parentTr = n;
            kids.Clear(); parentTr = null;
            go.comps[go.comps.IndexOf(this)] = n;
            go.tr = n;
            wasDestroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);
        Rect ParentRect => parentTr is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorRef
        {
            get
            {
                var p = ParentRect;
                return new Vector2(p.x + (aMin.x + (aMax.x - aMin.x) * piv.x) * p.width, p.y + (aMin.y + (aMax.y - aMin.y) * piv.y) * p.height);
            }
        }
        public Vector2 anchoredPosition
        {
            get => (Vector2)lp - AnchorRef;
            set { var r = AnchorRef; lp = new Vector3(r.x + value.x, r.y + value.y, lp.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, lp.z); }
            set { anchoredPosition = value; lp.z = value.z; }
        }
        public Vector2 anchorMin { get => aMin; set { var a = anchoredPosition; aMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => aMax; set { var a = anchoredPosition; aMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { var a = anchoredPosition; piv = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var d = value - offsetMin; size -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var d = value - offsetMax; size += d; anchoredPosition += Vector2.Scale(d, piv); }
        }
        public Rect rect
        {
            get
            {
                var p = ParentRect;
                float w = size.x + (aMax.x - aMin.x) * p.width, h = size.y + (aMax.y - aMin.y) * p.height;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }
    }
}
