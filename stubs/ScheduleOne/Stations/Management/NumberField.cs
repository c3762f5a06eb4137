// Stand-in for Il2CppScheduleOne.Management.NumberField: a configuration field holding a number within limits.
namespace Il2CppScheduleOne.Management;

public class NumberField : ConfigField
{
    public float Value;
    public float MinValue;
    public float MaxValue = 100f;
    public bool WholeNumbers;

    public NumberField()
    {
    }

    public NumberField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    public void SetValue(float value, bool network)
    {
        Value = Math.Clamp(value, MinValue, MaxValue);
        ParentConfig?.InvokeChanged();
    }

    public void Configure(float minValue, float maxValue, bool wholeNumbers)
    {
        MinValue = minValue;
        MaxValue = maxValue;
        WholeNumbers = wholeNumbers;
    }
}
