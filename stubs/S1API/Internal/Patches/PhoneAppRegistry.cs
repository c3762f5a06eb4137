// Stand-in for S1API.Internal.Patches.PhoneAppRegistry: the phone apps S1API found in loaded assemblies and installed.
using S1API.Internal.Utils;

namespace S1API.Internal.Patches
{
    public static class PhoneAppRegistry
    {
        public static List<PhoneApp.PhoneApp> RegisteredApps = new();

        public static void CreateApps()
        {
            foreach (Type type in ReflectionUtils.GetDerivedClasses<PhoneApp.PhoneApp>())
            {
                if (RegisteredApps.Any(app => app.GetType() == type)) continue;
                ReflectionUtils.Safely("Creating phone app " + type.Name, () =>
                {
                    var app = (PhoneApp.PhoneApp)Activator.CreateInstance(type, true);
                    RegisteredApps.Add(app);
                    app.Create();
                });
            }
            InstallUI();
        }

        public static void InstallUI()
        {
            foreach (PhoneApp.PhoneApp app in RegisteredApps.ToArray()) ReflectionUtils.Safely("Building phone app UI", () => app.InstallUI());
        }

        public static void Clear()
        {
            foreach (PhoneApp.PhoneApp app in RegisteredApps.ToArray()) ReflectionUtils.Safely("Closing phone app", app.Destroy);
            RegisteredApps.Clear();
        }
    }
}
