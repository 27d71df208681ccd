// Stand-in for Unity's UnityEngine.Transform (engine core): parent/children and local/world position, rotation
// and scale with real matrix math. Not sealed: RectTransform (UI area) derives from it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        protected Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// This multiplies the scales axis by axis and ignores rotation, unlike Unity, which reads
        /// the scale from the world matrix, so rotated non-uniformly scaled parents differ.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        internal Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        internal Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }
            for (Transform t = parent; t != null; t = t._parent)
            {
                if (ReferenceEquals(t, this))
                {
                    return; // would make a cycle
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPos = position, lossy = lossyScale;
            Quaternion worldRot = rotation;
            Detach();
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Div(lossy.x, ps.x), Div(lossy.y, ps.y), Div(lossy.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                gameObject.RefreshTree();
            }
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void Detach()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                t = t.Children.Find(c => c.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }
    }
}
