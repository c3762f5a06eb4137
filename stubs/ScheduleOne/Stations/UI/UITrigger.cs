// Stand-in for Il2CppScheduleOne.UI.UITrigger: a clickable UI element; nothing fires here.
namespace Il2CppScheduleOne.UI;

public class UITrigger : UnityEngine.MonoBehaviour
{
}
