/*
 * Holds the string keys for tutorial events, one constant per step, grouped under a dotted prefix:
 * station, vials, reagent, inputs, seed, output, spawn, refinery or meth.
 */
namespace BrateVo
{
    internal static class SonTutorialEvents
    {
        internal const string StationPlaced = "station.placed";
        internal const string StationOpened = "station.opened";
        internal const string VialsPurchased = "vials.purchased";
        internal const string ReagentPurchased = "reagent.purchased";
        /// <summary>
        /// The five inputs keys name the slot that received an item, and are separate from the
        /// meth.load keys used for the meth flow further down.
        /// </summary>
        internal const string PrimaryLoaded = "inputs.primary";
        internal const string SecondaryLoaded = "inputs.secondary";
        internal const string ReagentLoaded = "inputs.reagent";
        internal const string IngredientLoaded = "inputs.ingredient";
        internal const string ContainerLoaded = "inputs.container";
        /// <summary>
        /// PreparedCollected sits under the seed prefix while Collected uses output, so the two
        /// collection events never share a key.
        /// </summary>
        internal const string PreparedCollected = "seed.collected";
        internal const string Collected = "output.collected";
        internal const string TrashReleased = "seed.trash";
        internal const string Incubated = "spawn.incubated";
        internal const string CapRemoved = "seed.cap";
        internal const string PlungerDocked = "seed.docked";
        internal const string MethPoured = "refinery.meth.poured";
        internal const string CelluratorPoured = "refinery.cellurator.poured";
        internal const string PseudoUnpacked = "meth.unpack";
        internal const string MethBaseLoaded = "meth.load.base";
        internal const string MethGlucosLoaded = "meth.load.glucos";
        internal const string MethIngredientLoaded = "meth.load.ingredient";
        internal const string MethWrapperLoaded = "meth.load.wrapper";
        internal const string MethStarted = "meth.start";
        internal const string MethQueueFinished = "meth.queue.finished";
        internal const string MethNamed = "meth.named";
        internal const string MethReady = "meth.ready";
        internal const string MethCollected = "meth.collected";
        /// <summary>
        /// GlucosPurchased keeps the meth prefix, unlike the vials and reagent purchase keys above.
        /// </summary>
        internal const string GlucosPurchased = "meth.glucos.purchased";
    }
}
