// Stand-in for MelonLoader.MelonMod: the mod's base class; the host calls its callbacks and gives it a logger and a Harmony instance.
namespace MelonLoader
{
    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;
        private HarmonyLib.Harmony _harmony;

        public MelonLogger.Instance LoggerInstance
        {
            get => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);
            set => _logger = value;
        }

        public HarmonyLib.Harmony HarmonyInstance
        {
            get => _harmony ??= new HarmonyLib.Harmony(Info?.Name ?? GetType().Assembly.GetName().Name);
            set => _harmony = value;
        }

        /// <summary>
        /// Settable and possibly null here, so the logger and Harmony names fall back to the type
        /// or assembly name; MelonLoader fills it from the assembly's MelonInfo attribute when it
        /// loads the mod.
        /// </summary>
        public MelonInfoAttribute Info { get; set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnLateInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnPreferencesSaved(string filepath)
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }

        public virtual void OnGUI()
        {
        }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
        }

        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
        }

        public virtual void OnPreSceneChange()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }

        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }

        public string Name { get; }
    }
}
