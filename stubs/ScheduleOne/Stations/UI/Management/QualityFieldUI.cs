// Stand-in for Il2CppScheduleOne.UI.Management.QualityFieldUI: the clipboard row that shows and sets quality fields.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppTMPro;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Management;

public class QualityFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<QualityField> _Fields_k__BackingField = new Il2CppSystem.Collections.Generic.List<QualityField>();
    public TextMeshProUGUI FieldLabel;
    public Button[] QualityButtons = new Button[0];
    public EQuality ShownValue;

    public Il2CppSystem.Collections.Generic.List<QualityField> Fields
    {
        get => _Fields_k__BackingField;
        set => _Fields_k__BackingField = value;
    }

    public void Refresh(EQuality value) => ShownValue = value;

    public void ValueChanged(EQuality value)
    {
        if (Fields != null)
        {
            foreach (var field in Fields)
            {
                field.SetValue(value, true);
            }
        }
        Refresh(value);
    }
}
