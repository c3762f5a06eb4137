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
        Loading,
        Processor,
        Pour,
        Reaction,
        Draw,
        Transfer,
        Inject,
        SeedTreatment,
        Lift,
        Processing,
        Return,
        Collect
    }

    internal enum RefineryDispenserCycle
    {
        Idle,
        Load,
        Feed,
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
        BoilReagent,
        BoilFirst,
        BoilCenter,
        Spore,
        MjLoop,
        CrankLoop,
        CokeLoop,
        Boil_ProcessActive,
        Boil
    }

    public enum StrainKind
    {
        Weed,
        Coca,
        Meth,
        Spores,
        MarryJane,
        Regular,
        Rare,
        Supplier,
        ImportedSupplier,
        Hybrid,
        Cocaine,
        Synthetic,
        Super,
        Seed,
        ReGene,
        Lsd,
        Ghost,
        Conventional,
        Clone,
        Base
    }
}
