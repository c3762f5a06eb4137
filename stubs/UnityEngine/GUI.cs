// Stand-in for UnityEngine.GUI (immediate-mode drawing): the matrix and colours are stored; drawing calls remember what was last drawn and show nothing.
namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static string LastDrawn { get; private set; }

        public static void Box(Rect position, string text) => LastDrawn = text;
    }
}
