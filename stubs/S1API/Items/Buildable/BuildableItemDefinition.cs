// Stand-in for S1API.Items.Buildable.BuildableItemDefinition: a placeable item definition and the ghost visual that S1API's patch
// on the game's building adds to the item's ghost while placing it.
using HarmonyLib;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using UnityEngine;

namespace S1API.Items.Buildable
{
    public class BuildableItemDefinition : ItemDefinition
    {
        private static readonly Dictionary<string, BuildableItemDefinition> Built = new();

        internal BuildableItemDefinition(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition definition,
            Func<Transform, GameObject> ghostVisual, bool hideDonorGhost) : base(definition)
        {
            GhostVisual = ghostVisual;
            HideDonorGhost = hideDonorGhost;
            Built[definition.ID] = this;
        }

        public Func<Transform, GameObject> GhostVisual { get; }
        public bool HideDonorGhost { get; }

        [HarmonyPatch(typeof(BuildStart_Grid), nameof(BuildStart_Grid.CreateGhostModel))]
        private static class GhostVisualPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition itemDefinition, GridItem __result)
            {
                if (__result == null || itemDefinition == null || !Built.TryGetValue(itemDefinition.ID, out var definition) || definition.GhostVisual == null)
                {
                    return;
                }
                if (definition.HideDonorGhost)
                {
                    foreach (var renderer in __result.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.enabled = false;
                    }
                }
                definition.GhostVisual(__result.transform);
            }
        }
    }
}
