// Stand-in for UUVR's Uuvr.VrUi.VrUiManager: UUVR's own UI handling, a camera that captures the UI into a
// texture. Start is patched by the plugin.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Uuvr.VrUi
{
    public class VrUiManager : MonoBehaviour
    {
        private Camera _uiCaptureCamera;

        public static VrUiManager Create(Transform parent)
        {
            var go = new GameObject("VrUiManager");
            go.transform.SetParent(parent, false);
            return go.AddComponent<VrUiManager>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            var go = new GameObject("VrUiCaptureCamera");
            go.transform.SetParent(transform, false);
            _uiCaptureCamera = go.AddComponent<Camera>();
            _uiCaptureCamera.targetTexture = new RenderTexture(Screen.width, Screen.height, 24);
        }

        private void OnDestroy()
        {
            if (_uiCaptureCamera == null) return;
            _uiCaptureCamera.targetTexture.Release();
            Destroy(_uiCaptureCamera.targetTexture);
            Destroy(_uiCaptureCamera.gameObject);
        }
    }
}
