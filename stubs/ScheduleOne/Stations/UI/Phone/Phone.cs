// Stand-in for Il2CppScheduleOne.UI.Phone.Phone: the player's phone: whether it can open, whether it is open, and its model.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Phone;

public class Phone : Il2CppScheduleOne.DevUtilities.PlayerSingleton<Phone>
{
    public bool _isOpenable_k__BackingField = true;
    public bool _IsOpen_k__BackingField;
    public GameObject phoneModel;
    public Il2CppSystem.Action onPhoneOpened;
    public Il2CppSystem.Action onPhoneClosed;

    public bool isOpenable
    {
        get => _isOpenable_k__BackingField;
        set => _isOpenable_k__BackingField = value;
    }

    public bool IsOpen
    {
        get => _IsOpen_k__BackingField;
        set => _IsOpen_k__BackingField = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIsOpen(bool o)
    {
        if (o && !isOpenable)
        {
            return;
        }
        if (IsOpen == o)
        {
            return;
        }
        IsOpen = o;
        if (o)
        {
            onPhoneOpened?.Invoke();
        }
        else
        {
            onPhoneClosed?.Invoke();
        }
    }
}
