// Stand-in for S1API.Items.Buildable.BuildableItemDefinition: a placeable item definition and the ghost visual shown while placing it.
using UnityEngine;

namespace S1API.Items.Buildable
{
    public class BuildableItemDefinition : ItemDefinition
    {
        internal BuildableItemDefinition(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition definition,
            Func<Transform, GameObject> ghostVisual, bool hideDonorGhost) : base(definition)
        {
            GhostVisual = ghostVisual;
            HideDonorGhost = hideDonorGhost;
        }

        public Func<Transform, GameObject> GhostVisual { get; }
        public bool HideDonorGhost { get; }
    }
}
