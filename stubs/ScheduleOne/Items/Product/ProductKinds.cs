// Stand-in for the game's product kinds (Il2CppScheduleOne.Product): weed, meth, cocaine and shroom definitions with their appearance.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Product
{
    public class WeedAppearanceSettings : Il2CppSystem.Object
    {
        public WeedAppearanceSettings()
        {
        }

        public WeedAppearanceSettings(Color mainColor, Color secondaryColor, Color leafColor, Color stemColor)
        {
            MainColor = mainColor;
            SecondaryColor = secondaryColor;
            LeafColor = leafColor;
            StemColor = stemColor;
        }

        public Color MainColor { get; set; }

        public Color SecondaryColor { get; set; }

        public Color LeafColor { get; set; }

        public Color StemColor { get; set; }
    }

    public class MethAppearanceSettings : Il2CppSystem.Object
    {
        public MethAppearanceSettings()
        {
        }

        public MethAppearanceSettings(Color mainColor, Color secondaryColor)
        {
            MainColor = mainColor;
            SecondaryColor = secondaryColor;
        }

        public Color MainColor { get; set; }

        public Color SecondaryColor { get; set; }
    }

    public class CocaineAppearanceSettings : Il2CppSystem.Object
    {
        public CocaineAppearanceSettings()
        {
        }

        public CocaineAppearanceSettings(Color mainColor, Color secondaryColor)
        {
            MainColor = mainColor;
            SecondaryColor = secondaryColor;
        }

        public Color MainColor { get; set; }

        public Color SecondaryColor { get; set; }
    }

    public class WeedDefinition : ProductDefinition
    {
        public WeedAppearanceSettings appearance { get; set; }

        public override void GenerateAppearanceSettings() => appearance ??= new WeedAppearanceSettings(Color.green, Color.green, Color.green, Color.green);
    }

    public class MethDefinition : ProductDefinition
    {
        public MethAppearanceSettings _AppearanceSettings_k__BackingField;

        public MethAppearanceSettings AppearanceSettings => _AppearanceSettings_k__BackingField;

        public Color TintColor { get; set; } = Color.white;

        public Material CrystalMaterial { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GenerateAppearanceSettings()
        {
            _AppearanceSettings_k__BackingField ??= new MethAppearanceSettings(TintColor, TintColor);
            ApplyAppearanceSettings();
        }

        public void ApplyAppearanceSettings()
        {
            if (CrystalMaterial != null && AppearanceSettings != null)
            {
                CrystalMaterial.color = AppearanceSettings.MainColor;
            }
        }
    }

    public class CocaineDefinition : ProductDefinition
    {
        public CocaineAppearanceSettings AppearanceSettings { get; set; }

        public override void GenerateAppearanceSettings() => AppearanceSettings ??= new CocaineAppearanceSettings(Color.white, Color.white);
    }

    public class ShroomDefinition : ProductDefinition
    {
        public override void GenerateAppearanceSettings()
        {
        }
    }

    public class LiquidMethDefinition : Il2CppScheduleOne.ItemFramework.QualityItemDefinition
    {
        public Color StaticLiquidColor { get; set; } = Color.white;

        public Color LiquidVolumeColor { get; set; } = Color.white;

        public Color PourParticlesColor { get; set; } = Color.white;

        public Color CookableLiquidColor { get; set; } = Color.white;

        public Color CookableSolidColor { get; set; } = Color.white;
    }
}
