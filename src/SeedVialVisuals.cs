/*
 * Shows or hides the rack parts of a seed vial model, found among its child transforms by exact
 * node name.
 */
using UnityEngine;

namespace BrateVo
{
    internal static class SeedVialVisuals
    {
        internal static bool RackNode(string name)
            => name == "Seed rack cradle" || name == "Seed rack upright" || name == "Seed rack upright.001";

        internal static void SetRack(Transform vial, bool visible)
        {
            // True includes inactive children, so parts that were hidden can be found and shown
            // again.
            foreach (Transform node in vial.GetComponentsInChildren<Transform>(true))
            {
                if (RackNode(node.name)) { node.gameObject.SetActive(visible); }
            }
        }
    }
}
