// Stand-in for Il2CppScheduleOne.Management.QualityField: a configuration field holding a quality, with a change event.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Management;

public class QualityField : ConfigField
{
    public EQuality Value = EQuality.Standard;
    public UnityEvent<EQuality> onValueChanged = new UnityEvent<EQuality>();

    public QualityField()
    {
    }

    public QualityField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValue(EQuality value, bool network)
    {
        Value = value;
        onValueChanged?.Invoke(value);
        ParentConfig?.InvokeChanged();
    }

}
