// Stand-in for Il2CppScheduleOne.Core.Items.Framework.BaseItemDefinition: the base of every item kind: ID, name, description, icon, category, legal status and stack limit.
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public class BaseItemDefinition : ScriptableObject
    {
        public string ID { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public Sprite Icon { get; set; }

        public int StackLimit { get; set; } = 10;

        public EItemCategory Category { get; set; }

        public ELegalStatus legalStatus { get; set; }
    }
}
