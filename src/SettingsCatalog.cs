/*
 * Defines the ordered list of every setting that SettingsFile knows about. Each entry gives a key,
 * the TOML section it lives in (General, Processing, Unlock, Equipment, Materials, Strains or
 * Shipping), a display label and a description, and numeric entries also give a minimum and a
 * maximum. SettingsFile.Parse walks this list to pull each key out of its section and ignores any
 * key that is not listed here. Render walks the same list to write values back, so the order of
 * this list is the order in which keys are visited. When a key is first added to a file, Render
 * uses its description here as that key's TOML comment.
 */
using System.Collections.Generic;

namespace BrateVo
{
    /// <summary>
    /// Holds only the static catalog. Nothing shown here changes it after the type is initialized,
    /// so every reader of All sees the same entries in the same order.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>
        /// Order matters here, because Render puts the file header comment on the section of the
        /// first entry (General, from Language). SettingsFile looks up entries with Single on Path,
        /// using the same strings as the first arguments here, such as "BypassSONRequirements",
        /// "ChemicalRefineryPrice" and "Son.GlucosPrice". Those strings must therefore stay unique,
        /// or Single throws. If a key is renamed, the old value stays in existing files but is no
        /// longer read, and the new key falls back to its ModSettings default. Editing a
        /// description changes only keys added later, because Render keeps the comments already in
        /// the file.
        /// </summary>
        public static IReadOnlyList<SettingDefinition> All { get; } = new[]
        {
            new SettingDefinition(
                "Language",
                "General",
                "Language / Idioma",
                "English or neutral Latin American Spanish for mod descriptions, missions, dialogue and controls. " +
                "Item, character and custom names and physical beaker labels stay unchanged"),
            new SettingDefinition(
                "BypassSONRequirements",
                "General",
                "Bypass SON requirements",
                "Make the SON phone app and shop available without completing SON access requirements. " +
                "Does not complete quests, change rank or money, or replace earned unlocks. The bypasssonrequirements " +
                "command works even when developer commands are disabled"),
            new SettingDefinition(
                "EnableDeveloperConsole",
                "General",
                "Developer commands",
                "Enables start son, give onators <property>, give <mod item> <quantity>, max dealerfriends and " +
                "max supplierfriends. Use help son for commands and item grants. Start completes " +
                "current native missions once per second until the warehouse unlocks, unlocks shop items/weapons through native " +
                "rank and listing flags, then preserves Manny's invitation/dialogue setup. Give onators instantly delivers free supplies to the property's loading dock; item give uses native inventory grants. Max sets friendship to 100% for the selected group and " +
                "unlocks/maxes their connected customer prerequisites; supplierfriends also unlocks suppliers. " +
                "Enabling this alone does not start a quest"),
            new SettingDefinition(
                "EnableRVExplosion",
                "General",
                "RV explosion",
                "Allow the native RV explosion during story progression and start son. False suppresses the explosion " +
                "only; native mission completion and destroyed-property state are not reversed. Already destroyed RVs are not restored"),
            new SettingDefinition(
                "VerboseLogging",
                "General",
                "Detailed logs",
                "Show setup and performance details in SON's loader messages for troubleshooting. " +
                "Off keeps routine messages quiet; warnings and errors remain visible"),
            new SettingDefinition(
                "InstantGeneticsMixing",
                "Processing",
                "Instant base mixing",
                "Complete native genetics mixer batches instantly. Does not skip Heisenberg-O-Nator, Spore-O-Nator or MarryJane-O-Nator animations"),
            new SettingDefinition(
                "BaseLiquidMethQuality",
                "Processing",
                "Fresh liquid quality",
                "Quality of newly cooked liquid: 0 Trash, 1 Poor, 2 Standard, 3 Premium, 4 Heavenly. Does not change stored liquid",
                minimum: 0, maximum: 4),
            new SettingDefinition(
                "ChemicalRefineryProcessingSeconds",
                "Processing",
                "Heisenberg-O-Nator processing seconds",
                "Real seconds after both pours. One quality-level upgrade; one base, one Cellurator and one empty beaker. Existing batches retain their saved duration",
                minimum: 1, maximum: 3599),
            new SettingDefinition(
                "BlendOSporeProcessingSeconds",
                "Processing",
                "Spore-O-Nator processing seconds",
                "Real seconds per cycle. One syringe per side plus two mixers always returns two prototypes. Existing batches retain their saved duration",
                minimum: 1, maximum: 3599),
            new SettingDefinition(
                "Son.ReGeneProcessingSeconds",
                "Processing",
                "MarryJane-O-Nator processing seconds",
                "Real seconds for the automatic processing stage, excluding manual pouring and syringe transfer. Existing batches retain their saved duration",
                minimum: 1, maximum: 86400),
            new SettingDefinition(
                "Son.MethMixerProcessingSeconds",
                "Processing",
                "Crank-O-Nator processing seconds",
                "Real seconds for one ingredient cycle including vial docking, transfer and filling. Existing batches retain their saved duration",
                minimum: 1, maximum: 86400),
            new SettingDefinition(
                "Son.MinimumRank",
                "Unlock",
                "Developer minimum rank",
                "Native rank ordinal used by start son; Bagman is 4. The normal invitation always requires Bagman I and a personally completed three-ingredient mix",
                minimum: 0, maximum: 10),
            new SettingDefinition(
                "Son.MinimumRankTier",
                "Unlock",
                "Developer minimum rank tier",
                "One-based tier used by start son (I=1). The normal invitation threshold remains Bagman I",
                minimum: 1, maximum: 5),
            new SettingDefinition(
                "Son.RequirePersonalProduction",
                "Unlock",
                "Legacy personal quality requirement",
                "Retained for config compatibility. Normal invitations require a personally completed three-ingredient mix, not a quality threshold"),
            new SettingDefinition(
                "Son.RequiredProducedQuality",
                "Unlock",
                "Legacy produced quality",
                "Retained for config compatibility; no quality requirement is applied to the current invitation",
                minimum: 0, maximum: 4),
            new SettingDefinition(
                "Son.RequiredEmployees",
                "Unlock",
                "Legacy employee requirement",
                "Retained for config compatibility; employees are not required for the current invitation",
                minimum: 0, maximum: 1000),
            new SettingDefinition(
                "Son.InvitationDelayGameMinutes",
                "Unlock",
                "Legacy invitation delay",
                "Retained for config compatibility; the current invitation is sent on the next ready progression check",
                minimum: 0, maximum: 43200),
            new SettingDefinition(
                "ChemicalRefineryPrice",
                "Equipment",
                "Heisenberg-O-Nator price",
                "Equipment price in dollars for new purchases",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "PurchasePriceMultiplier",
                "Equipment",
                "Purchase price multiplier",
                "Multiplies configured SON supply and station purchase prices, including explicit CFG overrides, then rounds up to whole dollars. Registered strains cost a fixed $45 and are not discounted. Registration fees, saved orders and finished-product asking prices are unchanged. Set 1 for configured supply prices rounded up to whole dollars or 0 for free supplies",
                minimum: 0, maximum: 1),
            new SettingDefinition(
                "Son.BlendOSporePrice",
                "Equipment",
                "Spore-O-Nator price",
                "Equipment price in dollars for new purchases",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.ReGeneONatorPrice",
                "Equipment",
                "MarryJane-O-Nator price",
                "Equipment price in dollars for new purchases",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.MethMixerPrice",
                "Equipment",
                "Crank-O-Nator price",
                "SON equipment price in dollars for new purchases",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.GlucosPrice",
                "Materials",
                "Glucos price",
                "SON price in dollars for one clear Glucos vial for the Crank-O-Nator",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.MaryJanePrice",
                "Materials",
                "Mary Jane price",
                "Price in dollars for one additive bottle",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.EmptySeedVialPrice",
                "Materials",
                "Empty seed vial price",
                "Price in dollars for one custom empty vial",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.CelluratorPrice",
                "Materials",
                "Cellurator price",
                "Price in dollars for one refinery additive bottle",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.EmptyBeakerPrice",
                "Materials",
                "Empty beaker price",
                "Price in dollars for one receiver beaker",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.BasePseudoPrice",
                "Strains",
                "Pseudo base price",
                "Configured supply price for Base Pseudo pills, before the purchase multiplier; registered custom mixes cost a fixed $45",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "HeavenlyMethMinimumAskingPrice",
                "Strains",
                "Heavenly stock meth minimum asking price",
                "Minimum asking price for finished stock meth from SON's Heavenly refined liquid. Custom mixes use native game valuation without this floor. Higher player asking prices are preserved",
                minimum: 1, maximum: 999),
            new SettingDefinition(
                "Son.CustomSeedOrSyringePrice",
                "Strains",
                "Legacy seed and syringe base price",
                "Retained for CFG compatibility; registered strains now cost a fixed $45 from SON",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.PerIngredientPrice",
                "Strains",
                "Legacy price per mixing step",
                "Retained for CFG compatibility; no longer adds a surcharge to registered strain purchases",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.RegistrationFee",
                "Strains",
                "Registration fee",
                "Bank fee in dollars per strain when requesting sample pickup. Spore strains require two matching prototype syringes; other strains require one prototype. Existing bookings retain their fee",
                minimum: 0, maximum: 1000000, true),
            new SettingDefinition(
                "Son.DeliveryHour",
                "Shipping",
                "Arrival hour",
                "In-game opening hour (default 22). New orders inside the delivery window begin their configured arrival wait now; other orders wait until the next opening. Must differ from departure; existing visits keep their schedule",
                minimum: 0, maximum: 23),
            new SettingDefinition(
                "Son.DepartureHour",
                "Shipping",
                "Departure hour",
                "In-game 24-hour clock. Overnight windows are supported; must differ from arrival",
                minimum: 0, maximum: 23),
            new SettingDefinition(
                "Son.DepartureWarningMinutes",
                "Shipping",
                "Departure warning minutes",
                "In-game minutes before departure. Must be shorter than the arrival-to-departure window; zero disables the advance warning",
                minimum: 0, maximum: 1379),
            new SettingDefinition(
                "Son.DeliveryDelayGameMinutes",
                "Shipping",
                "Delivery delay game minutes",
                "In-game minutes before dispatching a new delivery or sample pickup. Counts only inside the shipping window; before opening it starts at opening. The scheduled time survives reload; existing bookings are unchanged. Native driving can add travel time. Zero removes the wait",
                minimum: 0, maximum: 1440),
            new SettingDefinition(
                "Son.DeliveryDelaySeconds",
                "Shipping",
                "Legacy delivery delay seconds",
                "Retained for configuration compatibility only. New bookings use DeliveryDelayGameMinutes instead. Previously saved real-second countdowns keep their recorded remaining wait",
                minimum: 0, maximum: 3600),
            new SettingDefinition(
                "Son.AnimateDeliveryVans",
                "Shipping",
                "Drive delivery vans",
                "Use native vehicle navigation at lots with a usable road-access marker. False uses direct dock arrival and departure; occupancy/payment protections remain enabled"),
            new SettingDefinition(
                "Son.VanTravelTimeoutSeconds",
                "Shipping",
                "Van travel timeout seconds",
                "Maximum real-time travel attempt before the vehicle is cleaned up. Cargo and prior payments remain recorded for retry",
                minimum: 10, maximum: 600),
            new SettingDefinition(
                "Son.BlockedRouteRetrySeconds",
                "Shipping",
                "Blocked-route retry seconds",
                "Minimum real seconds before retrying a failed van approach during its arrival window",
                minimum: 5, maximum: 600),
            new SettingDefinition(
                "Son.ShippingNotificationPopups",
                "Shipping",
                "Shipping phone alerts",
                "Show phone notification popups for shipping messages. False keeps all messages and reply options in the conversation without popups")
        };
    }
}
