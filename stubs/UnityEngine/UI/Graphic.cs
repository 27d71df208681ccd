// Stand-in for Unity's uGUI graphics (UnityEngine.UI): Graphic and RawImage. Nothing is drawn; a graphic keeps
// its colour, texture and raycastTarget, and its CanvasRenderer is added with it on first use.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private CanvasRenderer _canvasRenderer;

        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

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
}
