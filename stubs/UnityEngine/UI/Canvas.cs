// Stand-in for Unity's uGUI engine side (namespace UnityEngine): Canvas, RenderMode, CanvasRenderer, CanvasGroup,
// RectTransform. Nothing is drawn. RectTransform lays out as Unity does: a child's rect comes from its parent's rect
// through anchorMin/anchorMax, sizeDelta and pivot, and its localPosition (x, y) from anchoredPosition (moving the
// Transform directly updates anchoredPosition the next time the layout is read). A root canvas in
// ScreenSpaceOverlay mode spans the screen in pixels: its transform is put at (width/2, height/2, 0) scaled by
// scaleFactor, so world corners below it are screen pixels (y up). That holds for a root canvas on a plain
// Transform too.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public sealed class Canvas : Behaviour
    {
        private static Material s_DefaultMaterial;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>The topmost enabled canvas above (or this one).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) root = c;
                }
                return root;
            }
        }

        public bool isRootCanvas => rootCanvas == this;

        public static Material GetDefaultCanvasMaterial() =>
            s_DefaultMaterial != null ? s_DefaultMaterial : (s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });

        /// <summary>The rect of a root overlay canvas' transform (placed on the screen first), if it is one.</summary>
        internal static bool TryScreenRect(Transform t, out Rect rect)
        {
            rect = default;
            Canvas canvas = t.parent == null ? t.GetComponent<Canvas>() : null;
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return false;
            float scale = Mathf.Max(0.0001f, canvas.scaleFactor);
            t.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            t.localRotation = Quaternion.identity;
            t.localScale = new Vector3(scale, scale, scale);
            Vector2 size = new Vector2(Screen.width, Screen.height) / scale;
            rect = new Rect(-size.x * 0.5f, -size.y * 0.5f, size.x, size.y);
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }

        /// <summary>The product of the alphas of the enabled CanvasGroups on this object and its parents.</summary>
        public float GetInheritedAlpha()
        {
            float alpha = 1f;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled) alpha *= group.alpha;
                }
            }
            return alpha;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class RectTransform : Transform
    {
        private static readonly Vector2 Half = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMin = Half, _anchorMax = Half, _pivot = Half, _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition, _written;

        private RectTransform() { }

        public Vector2 anchorMin { get => _anchorMin; set => Change(ref _anchorMin, value); }
        public Vector2 anchorMax { get => _anchorMax; set => Change(ref _anchorMax, value); }
        public Vector2 pivot { get => _pivot; set => Change(ref _pivot, value); }
        public Vector2 sizeDelta { get { Layout(); return _sizeDelta; } set => Change(ref _sizeDelta, value); }
        public Vector2 anchoredPosition { get { Layout(); return _anchoredPosition; } set => Change(ref _anchoredPosition, value); }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, _pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Mul(offset, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Mul(offset, _pivot);
            }
        }

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Mul(ParentRect().size, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The rect's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Layout();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        private void Change(ref Vector2 field, Vector2 value)
        {
            Layout();
            field = value;
            Layout();
        }

        /// <summary>The parent's rect; an empty rect at the origin for a root (a root overlay canvas is sized to the screen).</summary>
        private Rect ParentRect()
        {
            if (parent is RectTransform rt) return rt.rect;
            if (parent != null) return Canvas.TryScreenRect(parent, out Rect canvasRect) ? canvasRect : default;
            if (Canvas.TryScreenRect(this, out Rect own))
            {
                _sizeDelta = own.size;
                _pivot = Half;
            }
            return default;
        }

        /// <summary>Lays out the parents, then brings localPosition in line with anchoredPosition, first taking in a
        /// move made through the Transform.</summary>
        private void Layout()
        {
            (parent as RectTransform)?.Layout();
            Rect parentRect = ParentRect();
            Vector2 anchor = _anchorMin + Mul(_anchorMax - _anchorMin, _pivot);
            Vector2 reference = new Vector2(parentRect.x + parentRect.width * anchor.x, parentRect.y + parentRect.height * anchor.y);
            Vector3 local = localPosition;
            if ((Vector2)local != _written) _anchoredPosition = (Vector2)local - reference;
            local.x = reference.x + _anchoredPosition.x;
            local.y = reference.y + _anchoredPosition.y;
            localPosition = local;
            _written = local;
        }
    }
}
