// Stand-in for UUVR's Uuvr.UuvrCore and its VR toggler: while the engine's XR device is active, keeps UUVR's
// UI manager and a VrCamera on the player camera (Camera.main); ToggleVr starts and stops the XR device.
using UnityEngine;

namespace Uuvr
{
    public class UuvrCore : MonoBehaviour
    {
        private VrTogglerManager _vrTogglerManager;
        private VrUi.VrUiManager _uiManager;

        public static UuvrCore Create()
        {
            var go = new GameObject("UUVR");
            DontDestroyOnLoad(go);
            return go.AddComponent<UuvrCore>();
        }

        private void Awake()
        {
            _vrTogglerManager = new VrTogglerManager();
        }

        private void Update()
        {
            if (EngineHost.XrDeviceActive)
            {
                if (_uiManager == null) _uiManager = VrUi.VrUiManager.Create(transform);
                Camera main = Camera.main;
                if (main != null && main.GetComponent<VrCamera.VrCamera>() == null)
                    main.gameObject.AddComponent<VrCamera.VrCamera>();
                return;
            }
            if (_uiManager != null) Destroy(_uiManager.gameObject);
            _uiManager = null;
            foreach (var vrCamera in FindObjectsOfType<VrCamera.VrCamera>()) Destroy(vrCamera);
        }

        private void OnDestroy()
        {
            if (_uiManager != null) Destroy(_uiManager.gameObject);
        }
    }

    public class VrTogglerManager
    {
        /// <summary>Starts VR with the preferred VR API's display, or stops it.</summary>
        public void ToggleVr()
        {
            if (EngineHost.XrDeviceActive)
            {
                EngineHost.XrDeviceActive = false;
                EngineHost.XrDeviceName = "";
                return;
            }
            bool openVr = ModConfiguration.Instance.PreferredVrApi.Value == ModConfiguration.VrApi.OpenVr;
            EngineHost.XrDeviceName = openVr ? "OpenVR Display" : "OpenXR Display";
            EngineHost.XrDeviceActive = true;
        }
    }
}
