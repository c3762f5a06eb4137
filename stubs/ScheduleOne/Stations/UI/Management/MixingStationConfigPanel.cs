// Stand-in for Il2CppScheduleOne.UI.Management.MixingStationConfigPanel: the clipboard panel for mixing station configurations.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.UI.Management;

public class MixingStationConfigPanel : ConfigPanel
{
    public NPCFieldUI ChemistUI;
    public NumberFieldUI StartThresholdUI;
    public ObjectFieldUI DestinationUI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void BindInternal(Il2CppSystem.Collections.Generic.List<EntityConfiguration> configs)
    {
        var chemists = new Il2CppSystem.Collections.Generic.List<NPCField>();
        var thresholds = new Il2CppSystem.Collections.Generic.List<NumberField>();
        var destinations = new Il2CppSystem.Collections.Generic.List<ObjectField>();
        foreach (var config in configs)
        {
            var mixer = config?.TryCast<MixingStationConfiguration>();
            if (mixer == null)
            {
                continue;
            }
            chemists.Add(mixer.AssignedChemist);
            thresholds.Add(mixer.StartThrehold);
            destinations.Add(mixer.Destination);
        }
        ChemistUI?.Bind(chemists);
        StartThresholdUI?.Bind(thresholds);
        DestinationUI?.Bind(destinations);
    }
}
