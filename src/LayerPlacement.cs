using BepInEx.Configuration;
using UnityEngine;

namespace VoidCrewVRUIFix
{
    /// <summary>
    /// Where one layer sits relative to the head: left/right and up/down are angles from
    /// straight ahead, distance is in meters, and size is a multiplier.
    /// </summary>
    internal sealed class LayerPlacement
    {
        private const float EditingAlpha = 0.45f;

        public readonly string Title;
        public readonly string Description;
        public readonly ConfigEntry<bool> FollowsHead;
        public readonly ConfigEntry<float> LeftRight;
        public readonly ConfigEntry<float> UpDown;
        public readonly ConfigEntry<float> Distance;
        public readonly ConfigEntry<float> Size;

        /// <summary>Edit mode: every layer but the selected one is dimmed.</summary>
        public static bool Editing;
        public static LayerPlacement Selected;

        public LayerPlacement(string title, string description, ConfigEntry<bool> followsHead,
                              ConfigEntry<float> leftRight, ConfigEntry<float> upDown, ConfigEntry<float> distance,
                              ConfigEntry<float> size)
        {
            Title = title;
            Description = description;
            FollowsHead = followsHead;
            LeftRight = leftRight;
            UpDown = upDown;
            Distance = distance;
            Size = size;
        }

        /// <summary>
        /// Layers without a follow-head setting are always enabled.
        /// </summary>
        public bool Enabled => FollowsHead == null || FollowsHead.Value;

        /// <summary>Size multiplier, clamped to a sensible range.</summary>
        public float Scale => Mathf.Clamp(Size.Value, 0.3f, 3f);

        /// <summary>Dimmed while another layer is being adjusted.</summary>
        public float Alpha => Editing && Selected != this ? EditingAlpha : 1f;

        /// <summary>
        /// Where distance actually puts the layer: clamped, and never past most of the way
        /// to the panel.
        /// </summary>
        public float EffectiveDistance()
        {
            // Clamped to 0.3–3 m and capped at 85% of the panel distance, so a layer always stays
            // in front of the panel. With the panel at 2 m, a setting of 3 gives 1.7 m.
            return Mathf.Min(Mathf.Clamp(Distance.Value, 0.3f, 3f), 0.85f * PanelLayout.Distance);
        }

        /// <summary>Direction of this layer from the head, from its left/right and up/down angles.</summary>
        public Quaternion Rotation
        {
            get
            {
                // Pitch is negated so a positive up/down angle tilts upward; both angles are
                // clamped to ±60°.
                return Quaternion.Euler(
                    -Mathf.Clamp(UpDown.Value, -60f, 60f),
                    Mathf.Clamp(LeftRight.Value, -60f, 60f),
                    0f);
            }
        }

        /// <summary>Position and rotation of this layer relative to the head.</summary>
        public void Place(out Vector3 position, out Quaternion rotation)
        {
            rotation = Rotation;
            position = rotation * new Vector3(0f, 0f, EffectiveDistance());
        }

        /// <summary>
        /// Handlers are added on every call and never removed, so it should be called once per
        /// placement.
        /// </summary>
        public void OnChanged(System.Action changed)
        {
            if (FollowsHead != null)
            {
                FollowsHead.SettingChanged += (sender, args) => changed();
            }
            LeftRight.SettingChanged += (sender, args) => changed();
            UpDown.SettingChanged += (sender, args) => changed();
            Distance.SettingChanged += (sender, args) => changed();
            Size.SettingChanged += (sender, args) => changed();
        }

        public void ResetToDefaults()
        {
            if (FollowsHead != null)
            {
                // The casts assume the default types match the entry types.
                FollowsHead.Value = (bool)FollowsHead.DefaultValue;
            }
            LeftRight.Value = (float)LeftRight.DefaultValue;
            UpDown.Value = (float)UpDown.DefaultValue;
            Distance.Value = (float)Distance.DefaultValue;
            Size.Value = (float)Size.DefaultValue;
        }

        public string Describe()
        {
            // The distance shown is the effective one, while the size shown is the raw setting,
            // not the clamped scale.
            return string.Format("{0:0}° left/right, {1:0}° up/down, {2:0.00} m away, size x{3:0.0}",
                LeftRight.Value, UpDown.Value, EffectiveDistance(), Size.Value);
        }
    }
}
