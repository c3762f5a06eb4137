// Stand-in for Il2CppScheduleOne.PlayerTasks.Beaker: the chemistry station's beaker with its draggable and fillable.
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class Beaker : UnityEngine.MonoBehaviour
{
    public Draggable Draggable;
    public Fillable Fillable;
    public LiquidContainer Container;
}
