// Stand-in for UnityEngine's Transform and RectTransform, written for this project: the
// parent and child hierarchy in sibling order, local and world position, rotation and scale
// kept consistent with each other, and RectTransform's anchors, size and corners as plain math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null)
                    t = t._parent;
                return t;
            }
        }

        public int childCount
        {
            get { return _children.Count; }
        }

        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Vector3 lossyScale
        {
            get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); }
        }

        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            // Applies world rotation and lossyScale to the point, which matches Unity's full
            // matrix only while no rotated parent has uneven scale, a case where Unity's result is
            // skewed.
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self)
                _localRotation = _localRotation * turn;
            else
                rotation = turn * rotation;
        }

        public void Rotate(Vector3 axis, float angle)
        {
            Rotate(axis, angle, Space.Self);
        }

        public void Rotate(Vector3 eulers)
        {
            _localRotation = _localRotation * Quaternion.Euler(eulers);
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent)
                return;
            for (Transform t = p; t != null; t = t._parent)
            {
                if (t == this)
                    throw new InvalidOperationException("A transform can't be its own ancestor.");
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            List<Transform> nodes = Subtree();
            bool[] before = EngineLoop.ActiveStates(nodes);
            int oldScene = root.gameObject._sceneHandle;
            if (_parent != null)
                _parent._children.RemoveAll(c => ReferenceEquals(c, this));
            _parent = p;
            if (p != null)
            {
                p._children.Add(this);
                if (p.gameObject._isPrefab != gameObject._isPrefab)
                {
                    foreach (Transform t in nodes)
                        t.gameObject._isPrefab = p.gameObject._isPrefab;
                }
            }
            else
            {
                gameObject._sceneHandle = oldScene;
            }
            // Only world position and rotation are kept; localScale stays as it was, unlike Unity,
            // which also adjusts localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
            EngineLoop.ApplyActivation(nodes, before);
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public int GetSiblingIndex()
        {
            // A root always reports 0 here, unlike Unity, where it gives the object's place among
            // the scene's roots.
            return _parent == null ? 0 : _parent._children.FindIndex(c => ReferenceEquals(c, this));
        }

        public void SetSiblingIndex(int index)
        {
            // Roots are not reordered here, unlike Unity, which orders the scene's root objects.
            if (_parent == null)
                return;
            List<Transform> list = _parent._children;
            list.RemoveAll(c => ReferenceEquals(c, this));
            if (index < 0)
                index = 0;
            if (index > list.Count)
                index = list.Count;
            list.Insert(index, this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// <summary>Finds a child by name, or a descendant by a "A/B" path, inactive ones included.</summary>
        public Transform Find(string n)
        {
            if (n == null)
                return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part && !child._destroyed)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator()
        {
            return _children.ToArray().GetEnumerator();
        }

        internal List<Transform> Subtree()
        {
            List<Transform> nodes = new List<Transform>();
            Collect(this, nodes);
            return nodes;
        }

        private static void Collect(Transform t, List<Transform> nodes)
        {
            nodes.Add(t);
            foreach (Transform child in t._children)
                Collect(child, nodes);
        }

        internal virtual void CopyLocalFrom(Transform source)
        {
            _localPosition = source._localPosition;
            _localRotation = source._localRotation;
            _localScale = source._localScale;
        }

        internal void ReplaceWithRect()
        {
            RectTransform rect = new RectTransform();
            rect._gameObject = _gameObject;
            rect.CopyLocalFrom(this);
            rect._parent = _parent;
            if (_parent != null)
                _parent._children[_parent._children.IndexOf(this)] = rect;
            foreach (Transform child in _children)
            {
                child._parent = rect;
                rect._children.Add(child);
            }
            _children.Clear();
            _gameObject._components[_gameObject._components.IndexOf(this)] = rect;
            _gameObject._transform = rect;
            _destroyed = true;
        }
    }

    public partial class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition;

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { _anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { _anchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { _pivot = value; }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { _sizeDelta = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return _anchoredPosition; }
            set { _anchoredPosition = value; }
        }

        public Vector2 offsetMin
        {
            get { return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
            }
        }

        /// <summary>The rectangle in local space: the parent's size spanned by the anchors, plus sizeDelta, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = _sizeDelta + Vector2.Scale(_anchorMax - _anchorMin, ParentSize());
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize()
        {
            RectTransform p = parent as RectTransform;
            if (p != null)
                return p.rect.size;
            // A RectTransform with no RectTransform parent is sized against a fixed 1920 by 1080
            // here, unlike Unity, where a canvas gets its size from its render mode and the
            // screen.
            return new Vector2(1920f, 1080f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Writes into the given array with no check, so a null or shorter array throws, unlike
            // Unity, which logs an error and returns.
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            if (axis == Axis.Horizontal)
                _sizeDelta.x = size - parentSize.x * (_anchorMax.x - _anchorMin.x);
            else
                _sizeDelta.y = size - parentSize.y * (_anchorMax.y - _anchorMin.y);
        }

        internal override void CopyLocalFrom(Transform source)
        {
            base.CopyLocalFrom(source);
            RectTransform r = source as RectTransform;
            if (r == null)
                return;
            _anchorMin = r._anchorMin;
            _anchorMax = r._anchorMax;
            _pivot = r._pivot;
            _sizeDelta = r._sizeDelta;
            _anchoredPosition = r._anchoredPosition;
        }
    }
}
