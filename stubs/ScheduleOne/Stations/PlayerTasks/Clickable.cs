// Stand-in for Il2CppScheduleOne.PlayerTasks.Clickable: an object in a task that can be clicked while enabled.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerTasks;

public class Clickable : MonoBehaviour
{
    public bool ClickableEnabled = true;
    public bool IsHeld;
    public bool CanBeMultiDragged;
    public Vector3 originalHitPoint;

    public void SetOriginalHitPoint(Vector3 hitPoint) => originalHitPoint = hitPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartClick(RaycastHit hit)
    {
        if (!ClickableEnabled)
        {
            return;
        }
        IsHeld = true;
        SetOriginalHitPoint(hit.point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EndClick()
    {
        IsHeld = false;
    }
}
