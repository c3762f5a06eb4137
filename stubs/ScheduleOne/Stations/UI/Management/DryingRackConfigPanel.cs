// Stand-in for Il2CppScheduleOne.UI.Management.DryingRackConfigPanel: the clipboard panel for drying rack configurations, with a target quality row.
namespace Il2CppScheduleOne.UI.Management;

public class DryingRackConfigPanel : ConfigPanel
{
    public QualityFieldUI QualityUI;
}
