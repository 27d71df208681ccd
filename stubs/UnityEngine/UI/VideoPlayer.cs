// Stand-in for Unity's UnityEngine.Video: VideoPlayer keeps its settings; Play starts it (when enabled and
// active) and it plays until Stop or until it is disabled. No clip is decoded and no frame is rendered.
namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture }

    public enum VideoAspectRatio { FitVertically, FitInside }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoRenderMode renderMode { get; set; }
        public Camera targetCamera { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = isActiveAndEnabled;
        public void Stop() => isPlaying = false;

        internal override void Message(string name)
        {
            if (name == "OnDisable") Stop();
        }
    }
}
