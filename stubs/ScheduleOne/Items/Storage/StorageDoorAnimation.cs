// Stand-in for Il2CppScheduleOne.Storage.StorageDoorAnimation: a storage door that is open or closed, or held in a forced state.
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StorageDoorAnimation : MonoBehaviour
    {
        public bool IsOpen { get; private set; }

        public bool? OverriddenState { get; private set; }

        public void OverrideState(bool open)
        {
            OverriddenState = open;
            IsOpen = open;
        }
    }
}
