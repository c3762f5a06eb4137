// Stand-in for Il2CppScheduleOne.ObjectScripts.MixingStationMk2: the faster mixing station.
namespace Il2CppScheduleOne.ObjectScripts;

public class MixingStationMk2 : MixingStation
{
}
