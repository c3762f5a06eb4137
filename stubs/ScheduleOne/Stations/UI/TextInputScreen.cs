// Stand-in for Il2CppScheduleOne.UI.TextInputScreen: the screen that asks for a line of text, with its submit callback.
namespace Il2CppScheduleOne.UI;

public class TextInputScreen : Il2CppScheduleOne.DevUtilities.Singleton<TextInputScreen>
{
    public class OnSubmit : Il2CppSystem.Object
    {
        private readonly System.Action<string> _action;

        public OnSubmit(System.Action<string> action)
        {
            _action = action;
        }

        public void Invoke(string text) => _action?.Invoke(text);

        public static explicit operator OnSubmit(System.Action<string> action) => action == null ? null : new OnSubmit(action);
    }

    public bool IsOpen;
    public string HeaderText = string.Empty;
    public string Text = string.Empty;
    public int MaxChars;
    public OnSubmit onSubmit;

    public void Open(string header, string text, OnSubmit onSubmit, int maxChars = 0)
    {
        HeaderText = header;
        Text = text ?? string.Empty;
        this.onSubmit = onSubmit;
        MaxChars = maxChars;
        IsOpen = true;
    }

    public void Close(bool enablePlayerControl = true)
    {
        IsOpen = false;
        onSubmit = null;
    }
}
