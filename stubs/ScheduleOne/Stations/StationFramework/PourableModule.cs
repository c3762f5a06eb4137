// Stand-in for Il2CppScheduleOne.StationFramework.PourableModule: a vessel module that pours its liquid into the fillable under its pour point, each physics step.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.PlayerTasks;
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class PourableModule : ItemModule
{
    public bool _IsPouring_k__BackingField;
    public float _NormalizedPourRate_k__BackingField;
    public string LiquidType = "Liquid";
    public float LiquidCapacity_L = 1f;
    public float DefaultLiquid_L = 1f;
    public Color LiquidColor = Color.white;
    public Color PourParticlesColor = Color.white;
    public float AngleFromUpToPour = 90f;
    public bool OnlyEmptyOverFillable;
    public float PourRate_L = 0.25f;
    public Transform PourPoint;
    public ParticleSystem[] PourParticles = new ParticleSystem[0];
    public LiquidContainer LiquidContainer;
    public Draggable Draggable;
    public DraggableConstraint DraggableConstraint;
    public Fillable activeFillable;
    public float timeSinceFillableHit;

    public bool IsPouring
    {
        get => _IsPouring_k__BackingField;
        set => _IsPouring_k__BackingField = value;
    }

    public float NormalizedPourRate
    {
        get => _NormalizedPourRate_k__BackingField;
        set => _NormalizedPourRate_k__BackingField = value;
    }

    public float LiquidLevel { get; set; }

    public float NormalizedLiquidLevel => LiquidCapacity_L <= 0f ? 0f : LiquidLevel / LiquidCapacity_L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        SetLiquidLevel(DefaultLiquid_L);
    }

    public void FixedUpdate()
    {
        UpdatePouring();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePouring()
    {
        var angle = Vector3.Angle(transform.up, Vector3.up);
        IsPouring = LiquidLevel > 0f && angle > AngleFromUpToPour && (!OnlyEmptyOverFillable || activeFillable != null);
        NormalizedPourRate = IsPouring ? 1f : 0f;
        if (IsPouring)
        {
            PourAmount(PourRate_L * NormalizedPourRate * Time.fixedDeltaTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PourAmount(float amount)
    {
        amount = Mathf.Min(amount, LiquidLevel);
        if (amount <= 0f)
        {
            return;
        }
        activeFillable?.AddLiquid(LiquidType, amount, LiquidColor);
        SetLiquidLevel(LiquidLevel - amount);
    }

    public void SetLiquidLevel(float level)
    {
        LiquidLevel = Mathf.Clamp(level, 0f, LiquidCapacity_L);
        LiquidContainer?.SetLiquidLevel(NormalizedLiquidLevel, false, false);
    }
}
