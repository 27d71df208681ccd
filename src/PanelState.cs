using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// This is what a panel is positioned against: the game's camera or the headset.
    /// </summary>
    internal enum PanelAnchor
    {
        GameCamera,
        Head
    }

    /// <summary>
    /// A texture with its own pose and size, drawn relative to the head rather than the world.
    /// </summary>
    internal struct HeadLockedPicture
    {
        public Texture Texture;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector2 Size;
        public bool Flip;
        public float Alpha;
    }

    // What one display owner's UI is drawn with this frame: the camera it follows, and the
    // head-locked pictures drawn on top.
    internal struct PanelState
    {
        public bool Visible;
        public Camera Camera;
        public Vector3 CameraPosition;
        public Quaternion CameraRotation;
        public Color Fill;
        public HeadLockedPicture[] Pictures;
    }
}
