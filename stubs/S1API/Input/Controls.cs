// Stand-in for S1API.Input.Controls: whether a text field has the keyboard, so game hotkeys stay quiet.
namespace S1API.Input
{
    public static class Controls
    {
        public static bool IsTyping { get; set; }
    }
}
