// Stand-in for Il2CppScheduleOne.ObjectScripts.Pot: a placed pot holding soil, water, additives and a plant.
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Management;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class Pot : Il2CppScheduleOne.EntityFramework.GridItem
{
    public Plant Plant;
    public float SoilLevel;
    public float SoilCapacity = 20f;
    public float WaterLevel;
    public float WaterCapacity = 5f;
    public Il2CppSystem.Collections.Generic.List<string> AppliedAdditives = new Il2CppSystem.Collections.Generic.List<string>();
    public Transform TaskBounds;
    public PotConfiguration potConfiguration;

    public Pot()
    {
        potConfiguration = new PotConfiguration(this);
    }

    public void AddSoil(float amount) => SoilLevel = Math.Clamp(SoilLevel + amount, 0f, SoilCapacity);

    public float NormalizedSoilAmount => SoilCapacity <= 0f ? 0f : SoilLevel / SoilCapacity;

    public float NormalizedMoistureAmount => WaterCapacity <= 0f ? 0f : WaterLevel / WaterCapacity;
}
