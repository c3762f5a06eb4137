// Stand-in for Il2CppScheduleOne.UI.DocumentViewerPage: a named page shown by the document viewer, with a viewed event.
using UnityEngine.Events;

namespace Il2CppScheduleOne.UI;

public class DocumentViewerPage : UnityEngine.MonoBehaviour
{
    public string Name = string.Empty;
    public UnityEvent OnPageViewed = new UnityEvent();
}
