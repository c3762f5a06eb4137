/*
 * Declares the mod's enumerations: UI language, pill-drop outcomes, ReGene inputs and phases,
 * refinery dispenser cycles, SON arrival-block reasons, delivery, pickup, journal and payment
 * states, phone icons, station sound cues and strain kinds. The only explicit values are the
 * aliases in StationSoundCue and StrainKind. Every other member's value is its position counted
 * from zero, so the first member of each enum is its default value.
 */
namespace BrateVo
{
    public enum ModLanguage
    {
        English,
        Spanish
    }

    internal enum PseudoPillDrop
    {
        None,
        Missed,
        Accepted
    }

    public enum ReGeneInputKind
    {
        PreparedWeedSeedVial,
        PreparedCocaSeedVial,
        LiquidPrototype
    }

    public enum ReGenePhase
    {
        Empty,
        Loading,
        Processor,
        Fill,
        Pour,
        Reaction,
        Draw,
        Transfer,
        Inject,
        Awaiting,
        SeedTreatment,
        Lift,
        Processing,
        Ding,
        Return,
        TrashRelease,
        Collect
    }

    internal enum RefineryDispenserCycle
    {
        Idle,
        Load,
        Unload,
        Restock
    }

    public enum SonArrivalBlockReason
    {
        None,
        PropertyNotOwned,
        NoLoadingDock,
        ParkedVehicle,
        IncomingDelivery,
        ReservedSpot,
        NativeSetupFailure,
        RouteBlocked
    }

    public enum SonDeliveryStatus
    {
        Scheduled,
        Arrived,
        Missed,
        Complete,
        Boxed
    }

    public enum SonJournalKind
    {
        Checkout,
        PickupBooking,
        Collection,
        Sample,
        DeliveryRefund,
        PickupRefund
    }

    public enum SonJournalPhase
    {
        Prepared,
        Committed,
        RolledBack
    }

    public enum SonPaymentMode
    {
        BankAtPurchase,
        CashOnCollection
    }

    internal enum SonPhoneSymbol
    {
        Home,
        Shop,
        Flask,
        Products,
        Cart,
        Truck,
        Back,
        Close,
        Check,
        Chevron
    }

    public enum SonPickupStatus
    {
        Scheduled,
        Arrived,
        Missed,
        Complete,
        Cancelled
    }

    public enum StationSoundCue
    {
        Stir,
        Processor,
        Latch,
        Draw,
        Servo,
        Glass,
        Complete,
        Inject,
        Pour,
        Lift,
        GlassSlide,
        BeakerArm,
        Pump,
        Drip,
        Burner,
        BoilFirst,
        BoilReagent,
        BoilCenter,
        Spore,
        MjLoop,
        CrankLoop,
        CokeLoop,
        Boil,
        /// <summary>
        /// Boil_ProcessActive is an alias with the same value as BoilFirst, so the two compare
        /// equal and a switch cannot give them separate case labels.
        /// </summary>
        Boil_ProcessActive = BoilFirst
    }

    public enum StrainKind
    {
        Weed,
        Coca,
        Meth,
        Spores,
        /// <summary>
        /// Every name from here on is an alias that shares the value of Weed or Coca rather than a
        /// new kind, so a StrainKind holds only four distinct values, and Meth and Spores have no
        /// aliases.
        /// </summary>
        MarryJane = Weed,
        Regular = Weed,
        Supplier = Weed,
        Hybrid = Weed,
        Conventional = Weed,
        Seed = Weed,
        ReGene = Weed,
        Lsd = Weed,
        Rare = Coca,
        ImportedSupplier = Coca,
        Cocaine = Coca,
        Synthetic = Coca,
        Super = Coca,
        Clone = Coca,
        Ghost = Coca,
        Base = Coca
    }
}
