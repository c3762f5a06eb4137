// Stand-in for Il2CppScheduleOne.PlayerTasks.Task: a player minigame task with a name, an instruction, an outcome and a stop event; the mouse takes, drags and lets go of its clickables.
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

    // The player's mouse in the task: pressing over a clickable takes it, a held draggable follows the mouse, releasing lets go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        var camera = Il2CppScheduleOne.PlayerScripts.PlayerCamera.Instance?.Camera;
        if (camera == null)
        {
            return;
        }
        var ray = camera.ScreenPointToRay(UnityEngine.Input.mousePosition);
        if (UnityEngine.Input.GetMouseButtonDown(0) && clickable == null)
        {
            Clickable target = null;
            var nearest = default(UnityEngine.RaycastHit);
            foreach (var collider in UnityEngine.Object.FindObjectsOfType<UnityEngine.Collider>())
            {
                var owner = collider.GetComponentInParent<Clickable>();
                if (owner != null && owner.ClickableEnabled && collider.Raycast(ray, out var hit, 10f) && (target == null || hit.distance < nearest.distance))
                {
                    target = owner;
                    nearest = hit;
                }
            }
            if (target != null)
            {
                clickable = target;
                draggable = target as Draggable;
                target.StartClick(nearest);
            }
        }
        if (draggable != null && draggable.IsHeld)
        {
            draggable.Drag(ray);
        }
        if (UnityEngine.Input.GetMouseButtonUp(0) && clickable != null)
        {
            ForceEndClick(clickable);
        }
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
