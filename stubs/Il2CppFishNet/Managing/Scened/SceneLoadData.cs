// Stand-in for Il2CppFishNet.Managing.Scened (SceneLoadData, SceneUnloadData): which scenes a networked load names.
namespace Il2CppFishNet.Managing.Scened
{
    public class SceneLoadData : Il2CppSystem.Object
    {
        public SceneLoadData()
        {
        }

        public SceneLoadData(string sceneName)
        {
            SceneNames = new[] { sceneName };
        }

        public string[] SceneNames { get; set; } = Array.Empty<string>();
    }

    public class SceneUnloadData : Il2CppSystem.Object
    {
        public SceneUnloadData()
        {
        }

        public SceneUnloadData(string sceneName)
        {
            SceneNames = new[] { sceneName };
        }

        public string[] SceneNames { get; set; } = Array.Empty<string>();
    }
}
