// Stand-in for Il2CppScheduleOne.DevUtilities.IconGenerator: the scene rig the game renders item icons with (camera spot and containers).
namespace Il2CppScheduleOne.DevUtilities
{
    public class IconGenerator : Singleton<IconGenerator>
    {
        public UnityEngine.Transform CameraPosition;
        public UnityEngine.Transform ItemContainer;
        public UnityEngine.Transform MainContainer;
    }
}
