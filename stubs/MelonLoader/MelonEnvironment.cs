// Stand-in for MelonLoader.Utils.MelonEnvironment: the folders MelonLoader sets up; the host points them.
namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = System.IO.Path.GetFullPath("UserData");
    }
}
