// Stand-in for Unity's uGUI graphics (UnityEngine.UI): Graphic, RawImage and GraphicRaycaster. Nothing is drawn;
// a graphic keeps its colour, texture and raycastTarget, and its CanvasRenderer is added with it on first use.
// GraphicRaycaster (on a canvas) hits the active raycast-target graphics of that canvas whose world rectangle holds
// the pointer, for a canvas under a ScreenSpaceOverlay root (world units are screen pixels there), topmost first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private CanvasRenderer _canvasRenderer;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null) _canvasRenderer = GetComponent<CanvasRenderer>();
                if (_canvasRenderer == null) _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                return _canvasRenderer;
            }
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        private readonly Vector3[] _corners = new Vector3[4];

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled || canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) return;
            Graphic[] graphics = canvas.GetComponentsInChildren<Graphic>();
            // Later graphics in the hierarchy draw over earlier ones, so they come first.
            for (int depth = graphics.Length - 1; depth >= 0; depth--)
            {
                Graphic g = graphics[depth];
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.canvasRenderer.cull || g.canvas != canvas || g.rectTransform == null) continue;
                g.rectTransform.GetWorldCorners(_corners);
                Vector2 min = _corners[0], max = _corners[0];
                foreach (Vector3 c in _corners)
                {
                    min = new Vector2(Mathf.Min(min.x, c.x), Mathf.Min(min.y, c.y));
                    max = new Vector2(Mathf.Max(max.x, c.x), Mathf.Max(max.y, c.y));
                }
                if (!Rect.MinMaxRect(min.x, min.y, max.x, max.y).Contains(eventData.position)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = depth,
                    sortingOrder = canvas.sortingOrder, screenPosition = eventData.position,
                });
            }
        }
    }
}
