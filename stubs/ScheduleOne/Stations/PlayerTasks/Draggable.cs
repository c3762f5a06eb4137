// Stand-in for Il2CppScheduleOne.PlayerTasks.Draggable: an object in a task that the mouse drags on its drag plane and the wheel turns.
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

    private Vector3 _grabOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StartClick(RaycastHit hit)
    {
        base.StartClick(hit);
        _grabOffset = transform.position - hit.point;
    }

    // While held: keeps the grabbed point under the mouse on the drag plane (the custom plane, else one facing the mouse
    // through the grabbed point) and turns by the mouse wheel about the plane's normal.
    public void Drag(Ray ray)
    {
        var normal = CustomDragPlane != null ? CustomDragPlane.forward : -ray.direction;
        var point = CustomDragPlane != null ? CustomDragPlane.position : originalHitPoint;
        var along = Vector3.Dot(ray.direction, normal);
        if (Math.Abs(along) > 1e-6f)
        {
            transform.position = ray.origin + ray.direction * (Vector3.Dot(point - ray.origin, normal) / along) + _grabOffset;
        }
        if (RotationEnabled && Input.mouseScrollDelta.y != 0f)
        {
            transform.rotation = Quaternion.AngleAxis(Input.mouseScrollDelta.y * 15f, normal) * transform.rotation;
        }
        if (Rb != null)
        {
            Rb.position = transform.position;
            Rb.rotation = transform.rotation;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EndClick()
    {
        base.EndClick();
    }
}
