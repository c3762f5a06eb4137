// Stand-in for Il2CppScheduleOne.PlayerTasks.DraggableConstraint: keeps a draggable inside its container, jointed to an anchor body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerTasks;

public class DraggableConstraint : MonoBehaviour
{
    public Transform Container;
    public Rigidbody Anchor;
    public bool ProportionalZClamp;
    public bool AlignUpToContainerPlane;
    public bool ClampUpDirection;
    public float UpDirectionMaxDifference = 45f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public void SetContainer(Transform container) => Container = container;
}
