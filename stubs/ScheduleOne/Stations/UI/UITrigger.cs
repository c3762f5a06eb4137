// Stand-in for Il2CppScheduleOne.UI.UITrigger: a UI element that fires its event when clicked while enabled.
using UnityEngine.Events;

namespace Il2CppScheduleOne.UI;

public class UITrigger : UnityEngine.MonoBehaviour
{
    public UnityEvent onClick = new UnityEvent();

    public void Trigger()
    {
        if (enabled)
        {
            onClick?.Invoke();
        }
    }
}
