// Stand-in for S1API.PhoneApp.EOrientation: how a phone app's panel is laid out.
namespace S1API.PhoneApp
{
    public enum EOrientation
    {
        Horizontal,
        Vertical
    }
}
