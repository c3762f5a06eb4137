// Stand-in for S1API.Entities.Schedule.NPCSchedule: an NPC's daily plan; a mod NPC's starts empty and can be switched off.
namespace S1API.Entities.Schedule
{
    public class NPCSchedule
    {
        public bool Enabled { get; set; } = true;
    }
}
