// Stand-in for Il2CppScheduleOne.Effects.Effect: a product effect (property) with its tier and value modifiers.
using UnityEngine;

namespace Il2CppScheduleOne.Effects
{
    public class Effect : ScriptableObject
    {
        public string ID { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public int Tier { get; set; } = 1;

        public float ValueMultiplier { get; set; }

        public float ValueChange { get; set; }

        public Color ProductColor { get; set; } = Color.white;
    }
}
