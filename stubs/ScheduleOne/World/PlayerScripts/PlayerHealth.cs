// Stand-in for Il2CppScheduleOne.PlayerScripts.Health.PlayerHealth: the player's health points.
namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerHealth : UnityEngine.MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;

        public float CurrentHealth { get; set; } = MAX_HEALTH;
    }
}
