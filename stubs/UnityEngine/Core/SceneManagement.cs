// Stand-in for Unity's UnityEngine.SceneManagement (engine core): a scene per load; LoadScene destroys the
// objects not kept by DontDestroyOnLoad and raises sceneLoaded.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        private static int s_NextHandle = 2;
        private static Scene s_Active = new Scene(1, "SampleScene");
        internal static readonly Scene DontDestroyScene = new Scene(-1, "DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static Scene GetActiveScene() => s_Active;

        /// <summary>Loads a scene at once: the root objects not kept on load are destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToArray())
            {
                if (go.Alive && go.transform.parent is null && !go.KeepOnLoad)
                {
                    go.DestroyNow();
                }
            }
            s_Active = new Scene(s_NextHandle++, sceneName);
            EngineHost.Raise(sceneLoaded, s_Active, LoadSceneMode.Single);
        }
    }
}
