// Stand-in for Il2CppScheduleOne.UI.Items.ItemUI: the icon and quantity shown for an item instance.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Items;

public class ItemUI : MonoBehaviour
{
    public ItemInstance itemInstance;
    public Image IconImg;
    public Il2CppTMPro.TextMeshProUGUI QuantityLabel;

    public virtual void Setup(ItemInstance item)
    {
        itemInstance = item;
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateUI()
    {
        if (IconImg != null)
        {
            IconImg.sprite = itemInstance?.Definition?.Icon;
        }
        if (QuantityLabel != null)
        {
            QuantityLabel.text = itemInstance == null ? string.Empty : itemInstance.Quantity + "x";
        }
    }
}
