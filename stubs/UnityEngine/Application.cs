// Stand-in for UnityEngine.Application: whether the running game has focus; the host may set it.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }
}
