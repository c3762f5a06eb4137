// Stand-in for S1API's EventHelper: adds plain C# delegates as listeners of Unity events.
using UnityEngine.Events;

namespace S1API.Utils
{
    public static class EventHelper
    {
        public static void AddListener(Action listener, UnityEvent unityEvent) => unityEvent.AddListener(new UnityAction(listener));

        public static void AddListener<T>(Action<T> listener, UnityEvent<T> unityEvent) => unityEvent.AddListener(new UnityAction<T>(listener));
    }
}
