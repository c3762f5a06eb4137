// Stand-in for Il2CppScheduleOne.DevUtilities.CursorManager: remembers the cursor appearance last asked for.
namespace Il2CppScheduleOne.DevUtilities
{
    public class CursorManager : Singleton<CursorManager>
    {
        public enum ECursorType
        {
            Default,
            Finger,
            OpenHand,
            Grab,
            Scissors,
        }

        public ECursorType CurrentType { get; private set; }

        public void SetCursorAppearance(ECursorType type) => CurrentType = type;
    }
}
