// Stand-in for UnityEngine.SceneManagement: the loaded scenes are a list the host sets (SceneManager.SetScenes);
// the first is the active one.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
    }

    public static class SceneManager
    {
        static readonly List<Scene> Scenes = new();
        public static int sceneCount => Scenes.Count;
        public static Scene GetSceneAt(int index) => Scenes[index];
        public static Scene GetActiveScene() => Scenes.Count > 0 ? Scenes[0] : default;

        // Host side (no Unity counterpart): the names of the loaded scenes, active first.
        public static void SetScenes(params string[] names)
        {
            Scenes.Clear();
            foreach (var n in names) Scenes.Add(new Scene { name = n, isLoaded = true });
        }
    }
}
