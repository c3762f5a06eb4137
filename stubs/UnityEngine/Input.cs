// Stand-in for UnityEngine.Input, KeyCode, Cursor and Screen: keys and buttons the host presses and releases (down or up for the next frame), the wheel's turn for the next frame; mouse, cursor and screen settings stored.
namespace UnityEngine
{
    public static class Input
    {
        /// <summary>
        /// These change only through Press and Release; unlike Unity, no real keyboard or mouse is
        /// read.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<KeyCode> Held = new();
        private static readonly System.Collections.Generic.Dictionary<KeyCode, int> Down = new();
        private static readonly System.Collections.Generic.Dictionary<KeyCode, int> Up = new();

        /// <summary>
        /// Settable here; in Unity this property is read-only and follows the real mouse.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        private static Vector2 _scroll;
        private static int _scrollFrame = -1;

        // The mouse wheel turned: the delta holds during the next frame.
        public static Vector2 mouseScrollDelta
        {
            get => _scrollFrame == Time.frameCount ? _scroll : Vector2.zero;
            set
            {
                _scroll = value;
                _scrollFrame = Time.frameCount + 1;
            }
        }

        // The player presses a key or button: held from now, down during the next frame.
        public static void Press(KeyCode key)
        {
            Held.Add(key);
            Down[key] = Time.frameCount + 1;
        }

        // The player lets it go: up during the next frame.
        public static void Release(KeyCode key)
        {
            Held.Remove(key);
            Up[key] = Time.frameCount + 1;
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>
        /// A Press during frame 10 stores 11, so this holds through frame 11 only; pressing again
        /// before then just moves that frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Down.TryGetValue(key, out var frame) && frame == Time.frameCount;

        public static bool GetKeyUp(KeyCode key) => Up.TryGetValue(key, out var frame) && frame == Time.frameCount;

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults the host may overwrite; in Unity both are read-only and report the real
        /// window size.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
