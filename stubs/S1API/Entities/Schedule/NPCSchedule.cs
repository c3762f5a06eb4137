// Stand-in for S1API.Entities.Schedule.NPCSchedule: a type of a namespace the mod imports without using its members (the import needs one type to resolve).
namespace S1API.Entities.Schedule
{
    public class NPCSchedule
    {
    }
}
