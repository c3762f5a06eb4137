// Stand-in for UnityEngine.GUI (immediate-mode drawing): the matrix and colours are stored; drawing calls remember what was last drawn and show nothing.
namespace UnityEngine
{
    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static Color color { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static int depth { get; set; }

        public static string LastDrawn { get; private set; }

        public static void Box(Rect position, string text) => LastDrawn = text;

        public static void Label(Rect position, string text) => LastDrawn = text;

        public static bool Button(Rect position, string text)
        {
            LastDrawn = text;
            return false;
        }
    }
}
