// Stand-in for Il2CppScheduleOne.Effects.Effect: a product effect (property) with its id, name and value modifiers.
using UnityEngine;

namespace Il2CppScheduleOne.Effects
{
    public class Effect : ScriptableObject
    {
        public string ID { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public float ValueMultiplier { get; set; }

        public float ValueChange { get; set; }
    }
}
