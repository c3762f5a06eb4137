// Stand-in for Il2CppScheduleOne.DevUtilities.StringIntPair: a serializable (string, int) pair.
namespace Il2CppScheduleOne.DevUtilities
{
    public class StringIntPair : Il2CppSystem.Object
    {
        public string String;
        public int Int;

        public StringIntPair()
        {
        }

        public StringIntPair(string str, int i)
        {
            String = str;
            Int = i;
        }
    }
}
