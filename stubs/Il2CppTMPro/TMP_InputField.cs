// Stand-in for Il2CppTMPro.TMP_InputField: a text input field (a Selectable) that keeps the text typed into it.
namespace Il2CppTMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public TMP_InputField()
        {
        }

        public TMP_InputField(IntPtr pointer) : base(pointer)
        {
        }

        public string text { get; set; } = string.Empty;
    }
}
