// Stand-in for Il2CppScheduleOne.PlayerTasks.TaskManager: the manager tracking the player's current task and when the last one ended.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.PlayerTasks;

public class TaskManager : Il2CppScheduleOne.DevUtilities.Singleton<TaskManager>
{
    public Task _CurrentTask_k__BackingField;
    public float _TimeOnLastTaskEnd_k__BackingField;

    public Task CurrentTask
    {
        get => _CurrentTask_k__BackingField;
        set => _CurrentTask_k__BackingField = value;
    }

    public bool IsTaskActive => CurrentTask != null && CurrentTask.TaskActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTask(Task task)
    {
        CurrentTask = task;
        if (task != null)
        {
            task.TaskActive = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndTask()
    {
        CurrentTask = null;
        _TimeOnLastTaskEnd_k__BackingField = UnityEngine.Time.time;
    }

    public void Update()
    {
        CurrentTask?.Update();
    }

    public void LateUpdate()
    {
        CurrentTask?.LateUpdate();
    }
}
