// Stand-in for S1API.Building.BuildEventArgs: which item was built and the GameObject it became.
using UnityEngine;

namespace S1API.Building
{
    public class BuildEventArgs : EventArgs
    {
        public BuildEventArgs(string itemId, GameObject gameObject)
        {
            ItemId = itemId;
            GameObject = gameObject;
        }

        public string ItemId { get; }
        public GameObject GameObject { get; }
    }
}
