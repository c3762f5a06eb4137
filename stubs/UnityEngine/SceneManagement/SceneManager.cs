// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager): no scenes are loaded, so the active scene is the default one.
namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        public int handle { get; }

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object obj) => obj is Scene other && Equals(other);

        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;
    }
}
