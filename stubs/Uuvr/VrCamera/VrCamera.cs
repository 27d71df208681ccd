// Stand-in for UUVR's Uuvr.VrCamera.VrCamera, added to the game camera while VR runs: its helper child
// camera "VrChildCamera" turns with the headset (EngineHost.HeadRotation) in RelativeTransform tracking.
// Start is patched by the plugin.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Uuvr.VrCamera
{
    public class VrCamera : MonoBehaviour
    {
        private Camera _camera;
        private Camera _childCamera;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            _camera = GetComponent<Camera>();
            var child = new GameObject("VrChildCamera");
            child.transform.SetParent(transform, false);
            _childCamera = child.AddComponent<Camera>();
            if (_camera == null) return;
            _childCamera.fieldOfView = _camera.fieldOfView;
            _childCamera.nearClipPlane = _camera.nearClipPlane;
            _childCamera.farClipPlane = _camera.farClipPlane;
            _childCamera.depth = _camera.depth;
        }

        private void Update()
        {
            if (_childCamera == null) return;
            if (ModConfiguration.Instance.CameraTracking.Value == ModConfiguration.CameraTrackingMode.RelativeTransform)
                _childCamera.transform.localRotation = EngineHost.HeadRotation;
        }

        private void OnDestroy()
        {
            if (_childCamera != null) Destroy(_childCamera.gameObject);
        }
    }
}
