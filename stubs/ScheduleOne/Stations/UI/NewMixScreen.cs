// Stand-in for Il2CppScheduleOne.UI.NewMixScreen: the screen that names a newly discovered mix; its confirm button reports the typed name and closes it.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.UI;

public class NewMixScreen : Il2CppScheduleOne.DevUtilities.Singleton<NewMixScreen>
{
    public bool IsOpen;
    public Il2CppSystem.Collections.Generic.List<Effect> Properties;
    public EDrugType DrugType;
    public float MarketValue;
    public Il2CppSystem.Action<string> onMixNamed;
    public Il2CppTMPro.TMP_InputField nameInputField;
    public UnityEngine.UI.Button confirmButton;

    public void ConfirmButtonClicked()
    {
        if (!IsOpen || string.IsNullOrWhiteSpace(nameInputField?.text))
        {
            return;
        }
        onMixNamed?.Invoke(nameInputField.text);
        Close();
    }

    public void Open(Il2CppSystem.Collections.Generic.List<Effect> properties, EDrugType drugType, float productMarketValue)
    {
        Properties = properties;
        DrugType = drugType;
        MarketValue = productMarketValue;
        IsOpen = true;
    }

    public void Close()
    {
        IsOpen = false;
    }
}
