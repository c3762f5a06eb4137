// Stand-in for Il2CppScheduleOne.PlayerTasks.Beaker: the chemistry station's beaker with its draggable.
namespace Il2CppScheduleOne.PlayerTasks;

public class Beaker : UnityEngine.MonoBehaviour
{
    public Draggable Draggable;
}
