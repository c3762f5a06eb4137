// Stand-in for Il2CppScheduleOne.Combat.CombatBehaviour: an NPC's fight behaviour holding its current weapon, target and attacks.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Combat
{
    public class CombatBehaviour : Il2CppScheduleOne.NPCs.Behaviour.Behaviour
    {
        public Il2CppScheduleOne.AvatarFramework.Equipping.AvatarWeapon currentWeapon;

        public int AttackCount { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWeapon(string weaponPath)
        {
            RpcLogic___SetWeapon_3615296227(weaponPath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetWeapon_3615296227(string weaponPath)
        {
            if (string.IsNullOrEmpty(weaponPath))
            {
                currentWeapon = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCombat()
        {
            Activate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void BehaviourUpdate()
        {
            if (Active && currentWeapon != null)
            {
                Attack();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack()
        {
            RpcLogic___Attack_2166136261();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___Attack_2166136261()
        {
            AttackCount++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Shoot()
        {
            if (currentWeapon == null)
            {
                return false;
            }
            AttackCount++;
            return true;
        }
    }
}
