// Stand-in for Il2CppScheduleOne.PlayerTasks.Task: a player minigame task with a name, an instruction, an outcome and a stop event.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.PlayerTasks;

public class Task : Il2CppScheduleOne.State.State
{
    public enum EOutcome
    {
        Cancelled,
        Success,
        Fail
    }

    public string TaskName = "Task";
    public string _CurrentInstruction_k__BackingField = string.Empty;
    public bool _TaskActive_k__BackingField;
    public EOutcome Outcome = EOutcome.Cancelled;
    public Il2CppSystem.Action onTaskSuccess;
    public Il2CppSystem.Action onTaskStop;
    public Clickable clickable;
    public Draggable draggable;
    public Il2CppSystem.Collections.Generic.List<Clickable> multiDragTargets = new Il2CppSystem.Collections.Generic.List<Clickable>();
    public bool isMultiDragging;

    public Task()
    {
        TaskActive = true;
    }

    public bool TaskActive
    {
        get => _TaskActive_k__BackingField;
        set => _TaskActive_k__BackingField = value;
    }

    public void DisableMultiDragging() => isMultiDragging = false;

    public void ForceEndClick(Clickable c)
    {
        c?.EndClick();
        if (clickable == c)
        {
            clickable = null;
        }
        if (draggable == c)
        {
            draggable = null;
        }
        multiDragTargets.Remove(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Success()
    {
        Outcome = EOutcome.Success;
        onTaskSuccess?.Invoke();
        StopTask();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StopTask()
    {
        if (!TaskActive)
        {
            return;
        }
        TaskActive = false;
        var manager = TaskManager.Instance;
        if (manager != null && manager.CurrentTask == this)
        {
            manager.EndTask();
        }
        onTaskStop?.Invoke();
    }
}
