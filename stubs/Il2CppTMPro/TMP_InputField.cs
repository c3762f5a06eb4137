// Stand-in for Il2CppTMPro.TMP_InputField: a text input field (a Selectable); no text is kept here.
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
    }
}
