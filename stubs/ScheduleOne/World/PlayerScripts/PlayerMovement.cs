// Stand-in for Il2CppScheduleOne.PlayerScripts.PlayerMovement: whether the player may move, and the per-frame move step.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        private bool _canMove = true;

        public bool CanMove
        {
            get => _canMove;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _canMove = value;
        }

        public UnityEngine.Vector3 Movement { get; private set; }

        public UnityEngine.Vector3 RequestedMovement { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Move()
        {
            Movement = CanMove ? RequestedMovement : UnityEngine.Vector3.zero;
            if (CanMove && transform != null)
            {
                transform.position += Movement;
            }
        }
    }
}
