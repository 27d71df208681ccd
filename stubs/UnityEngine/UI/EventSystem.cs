// Stand-in for Unity's uGUI event system (UnityEngine.EventSystems): EventSystem (current is the first enabled
// one), its input module, PointerEventData, RaycastResult, BaseRaycaster. RaycastAll clears the list, asks every
// active raycaster (none is made here) and sorts the hits topmost first: canvas sortingOrder, then depth.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class BaseInputModule : UIBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (BaseInputModule module in GetComponents<BaseInputModule>())
                {
                    if (module.isActiveAndEnabled) return module;
                }
                return null;
            }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in FindObjectsOfType<BaseRaycaster>())
            {
                if (raycaster.isActiveAndEnabled) raycaster.Raycast(eventData, raycastResults);
            }
            // A stable sort: equal hits keep the order their raycasters gave them.
            List<RaycastResult> ordered = raycastResults.OrderByDescending(r => r.sortingOrder).ThenByDescending(r => r.depth).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(ordered);
        }

        private void OnEnable() => s_Systems.Add(this);
        private void OnDisable() => s_Systems.Remove(this);
    }
}
