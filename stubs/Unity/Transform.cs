// Stand-in for Unity's Transform and RectTransform (UnityEngine): the parent/child hierarchy with TRS matrices, and
// the UI rect maths (anchors, pivot, sizeDelta, anchoredPosition) with root overlay canvases driven to the screen.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public virtual Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value.Normalized();
        }

        public virtual Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        internal Affine LocalMatrix => Affine.TRS(localPosition, localRotation, localScale);

        internal virtual Affine WorldMatrix => _parent == null ? LocalMatrix : _parent.WorldMatrix * LocalMatrix;

        internal virtual Quaternion WorldRotation => _parent == null ? localRotation : _parent.WorldRotation * localRotation;

        // Like Unity's lossyScale, exact without rotation and an approximation with it.
        internal virtual Vector3 WorldScale => _parent == null ? localScale : Vector3.Scale(_parent.WorldScale, localScale);

        public Vector3 position
        {
            get => WorldMatrix.MultiplyPoint(Vector3.zero);
            set => localPosition = _parent == null ? value : _parent.WorldMatrix.Inverse().MultiplyPoint(value);
        }

        public Quaternion rotation
        {
            get => WorldRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.WorldRotation) * value;
        }

        public Vector3 lossyScale => WorldScale;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Vector3 TransformPoint(Vector3 p) => WorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => WorldMatrix.Inverse().MultiplyPoint(p);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent && p is not null) return;
            for (Transform t = p; t != null; t = t._parent)
            {
                if (t == this)
                {
                    // Unity reports this through its own error log; this stub writes the message
                    // to standard error and leaves the parent unchanged.
                    System.Console.Error.WriteLine("Cannot make a transform a child of itself or of its own children.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            Detach();
            if (p != null)
            {
                _parent = p;
                p._children.Add(this);
            }
            if (worldPositionStays)
            {
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                position = pos;
            }
            // Moving under an active parent wakes behaviours that never ran Awake.
            if (gameObject != null && gameObject.activeInHierarchy) gameObject.AwakeTree();
        }

        private static float Div(float a, float b) => b != 0f ? a / b : a;

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        // A fresh copy goes under its new parent keeping its local values (Instantiate(original, parent)).
        internal void AttachCopy(Transform p)
        {
            _parent = p;
            p?._children.Add(this);
        }

        /// <summary>A descendant by a path of child names ("a/b/c"), inactive ones included.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t._children)
                {
                    if (c.Alive && c.gameObject.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetAsFirstSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(0, this);
        }

        public IEnumerator GetEnumerator()
        {
            // By index, as Unity does, so children removed on the way are not revisited.
            for (int i = 0; i < _children.Count; i++) yield return _children[i];
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        // The pivot's offset from the anchor reference point; localPosition follows from it and the parent rect.
        private Vector2 _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(_anchoredPosition.x, _anchoredPosition.y, _localPosition.z);
            set
            {
                _anchoredPosition = value;
                _localPosition.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        /// <summary>The root canvas that places this transform on the screen, if any.</summary>
        private Canvas DrivingCanvas
        {
            get
            {
                Canvas c = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
                return c != null && c.DrivesTransform ? c : null;
            }
        }

        public Rect rect
        {
            get
            {
                Canvas canvas = DrivingCanvas;
                if (canvas != null)
                {
                    float s = canvas.scaleFactor;
                    Vector2 screen = new Vector2(Screen.width / s, Screen.height / s);
                    return new Rect(-screen * 0.5f, screen);
                }
                Vector2 size = Vector2.Scale(ParentRect.size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }

        private Rect ParentRect => _parent is RectTransform p ? p.rect : default;

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 anchor = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
                return pr.position + Vector2.Scale(pr.size, anchor);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (DrivingCanvas != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 p = AnchorReference + _anchoredPosition;
                return new Vector3(p.x, p.y, _localPosition.z);
            }
            set
            {
                _anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                _localPosition.z = value.z;
            }
        }

        public override Quaternion localRotation
        {
            get => DrivingCanvas != null ? Quaternion.identity : base.localRotation;
            set => base.localRotation = value;
        }

        public override Vector3 localScale
        {
            get
            {
                Canvas canvas = DrivingCanvas;
                if (canvas == null) return base.localScale;
                float s = canvas.scaleFactor;
                return new Vector3(s, s, s);
            }
            set => base.localScale = value;
        }

        // A root overlay canvas ignores its parents: it sits at the screen centre scaled by scaleFactor.
        internal override Affine WorldMatrix => DrivingCanvas != null ? LocalMatrix : base.WorldMatrix;
        internal override Quaternion WorldRotation => DrivingCanvas != null ? Quaternion.identity : base.WorldRotation;
        internal override Vector3 WorldScale => DrivingCanvas != null ? localScale : base.WorldScale;

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Unity logs an error and returns when the array is null or shorter than four; this
            // stub has no such check, so such an array throws here.
            Rect r = rect;
            Affine m = WorldMatrix;
            corners[0] = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
