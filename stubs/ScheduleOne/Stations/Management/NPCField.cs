// Stand-in for Il2CppScheduleOne.Management.NPCField: a configuration field holding an NPC, checked against a required type.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.NPCs;

namespace Il2CppScheduleOne.Management;

public class NPCField : ConfigField
{
    public NPC SelectedNPC;
    public System.Type TypeRequirement;

    public NPCField()
    {
    }

    public NPCField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNPC(NPC npc, bool network)
    {
        SelectedNPC = npc;
        ParentConfig?.InvokeChanged();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoesNPCMatchRequirement(NPC npc) => npc == null || TypeRequirement == null || TypeRequirement.IsInstanceOfType(npc);

}
