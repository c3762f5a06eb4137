/*
 * Holds each cfg value with its default. Validate checks, against this instance, every value that
 * SettingsCatalog lists, then the nested SON settings. PurchasePrice scales a price by the
 * multiplier.
 */
namespace BrateVo
{
    /// <summary>The values of Strain-o-nator.cfg; SettingsCatalog describes each one.</summary>
    public sealed class ModSettings
    {
        public ModLanguage Language { get; set; } = ModLanguage.English;
        public bool BypassSONRequirements { get; set; }
        public bool EnableDeveloperConsole { get; set; }
        public bool EnableRVExplosion { get; set; } = true;
        public bool VerboseLogging { get; set; }
        public bool InstantGeneticsMixing { get; set; }
        public int BaseLiquidMethQuality { get; set; } = 2;
        public float ChemicalRefineryProcessingSeconds { get; set; } = 150f;
        public float BlendOSporeProcessingSeconds { get; set; } = 20f;
        public decimal ChemicalRefineryPrice { get; set; } = 2_312.5m;
        public decimal PurchasePriceMultiplier { get; set; } = 1m;
        public float HeavenlyMethMinimumAskingPrice { get; set; } = 120f;
        public SonSettings Son { get; set; } = new();

        public void Validate()
        {
            foreach (SettingDefinition setting in SettingsCatalog.All)
            {
                setting.Validate(setting.Read(this));
            }
            Son.Validate();
        }

        /// <summary>
        /// Rounds up to a whole unit after scaling: 2,312.5 with multiplier 1 gives 2,313, and 10
        /// with 1.25 gives 12.5, which becomes 13.
        /// </summary>
        public decimal PurchasePrice(decimal price) =>
            decimal.Ceiling(price * PurchasePriceMultiplier);
    }
}
