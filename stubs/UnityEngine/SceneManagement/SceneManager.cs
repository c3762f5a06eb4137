// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode): scenes the host loads by name; loading raises the events.
namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name, int buildIndex)
        {
            this.handle = handle;
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public int handle { get; }

        public string name { get; }

        public int buildIndex { get; }

        public bool IsValid() => handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;

        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object obj) => obj is Scene other && Equals(other);

        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        private static readonly System.Collections.Generic.List<Scene> Loaded = new();
        private static Scene _active;
        private static int _nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene> sceneUnloaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => _active;

        public static bool SetActiveScene(Scene scene)
        {
            if (!Loaded.Contains(scene))
            {
                return false;
            }
            var previous = _active;
            _active = scene;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneByName(string name) => Loaded.FirstOrDefault(s => s.name == name);

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, -1);

        public static Scene CreateScene(string sceneName, int buildIndex)
        {
            var scene = new Scene(++_nextHandle, sceneName, buildIndex);
            Loaded.Add(scene);
            return scene;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, Loaded.Count, mode);

        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, sceneBuildIndex, LoadSceneMode.Single);

        public static Scene LoadScene(string sceneName, int buildIndex, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in Loaded.ToList())
                {
                    UnloadScene(old);
                }
            }
            var scene = CreateScene(sceneName, buildIndex);
            if (mode == LoadSceneMode.Single || _active.handle == 0)
            {
                SetActiveScene(scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static void UnloadScene(Scene scene)
        {
            if (!Loaded.Remove(scene))
            {
                return;
            }
            foreach (var root in Object.LiveObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.scene == scene && !g.KeepAcrossScenes))
            {
                Object.Destroy(root);
            }
            if (_active == scene)
            {
                _active = Loaded.LastOrDefault();
            }
            sceneUnloaded?.Invoke(scene);
        }

        public static void UnloadSceneAsync(string sceneName)
        {
            var scene = GetSceneByName(sceneName);
            if (scene.IsValid())
            {
                UnloadScene(scene);
            }
        }

        public static void UnloadSceneAsync(Scene scene) => UnloadScene(scene);
    }
}
