// Stand-in for Il2CppScheduleOne.NPCs.Behaviour.Behaviour: an NPC behaviour that can be activated and updated each tick and, active,
// each minute.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : Il2CppFishNet.Object.NetworkBehaviour
    {
        public Il2CppScheduleOne.NPCs.NPC Npc;

        public bool Active { get; protected set; }

        public virtual void Activate() => Active = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Deactivate() => Active = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void BehaviourUpdate()
        {
        }

        public virtual void ActiveMinPass()
        {
        }
    }
}
