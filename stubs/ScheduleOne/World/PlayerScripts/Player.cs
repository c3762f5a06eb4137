// Stand-in for Il2CppScheduleOne.PlayerScripts.Player: the local player and all live players, with health and arrest state.
namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; set; }

        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();

        public Player()
        {
            PlayerList.Add(this);
            if (Local == null)
            {
                Local = this;
            }
        }

        protected virtual void Awake()
        {
            if (!PlayerList.Contains(this))
            {
                PlayerList.Add(this);
            }
            if (Local == null)
            {
                Local = this;
            }
        }

        protected virtual void OnDestroy()
        {
            PlayerList.Remove(this);
            if (ReferenceEquals(Local, this))
            {
                Local = null;
            }
        }

        public bool IsArrested { get; set; }

        public PlayerHealth Health { get; set; } = new PlayerHealth();
    }
}
