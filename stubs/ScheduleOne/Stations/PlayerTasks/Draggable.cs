// Stand-in for Il2CppScheduleOne.PlayerTasks.Draggable: an object in a task that the mouse drags through its rigidbody.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerTasks;

public class Draggable : Clickable
{
    public enum EDragProjectionMode
    {
        CameraForward,
        FlattenedCameraForward,
        Plane,
        FixedPlane
    }

    public enum ERotationAxis
    {
        Both,
        World_Y,
        Local_Y
    }

    public Rigidbody _Rb_k__BackingField;
    public float DragForceMultiplier = 30f;
    public float TorqueMultiplier = 25f;
    public float NormalRBDrag = 3f;
    public float HeldRBDrag = 15f;
    public Vector3 Origin;
    public bool LocationRestrictionEnabled;
    public bool DisableGravityWhenDragged;
    public bool AutoCalculateOffset = true;
    public Transform DragForceOrigin;
    public Transform CustomDragPlane;
    public EDragProjectionMode DragProjectionMode;
    public bool RotationEnabled = true;
    public ERotationAxis RotationAxis;
    public bool FlattenZOffset;

    public Rigidbody Rb
    {
        get => _Rb_k__BackingField;
        set => _Rb_k__BackingField = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StartClick(RaycastHit hit)
    {
        base.StartClick(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EndClick()
    {
        base.EndClick();
    }
}
