// Stand-in for Il2CppScheduleOne.Product.ProductIconManager: keeps the baked icon of each product in each packaging.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Product
{
    public class ProductIconManager : Singleton<ProductIconManager>
    {
        public class ProductIcon : Il2CppSystem.Object
        {
            public string ProductID;

            public string PackagingID;

            public Sprite Icon;
        }

        public Il2CppSystem.Collections.Generic.List<ProductIcon> icons { get; set; } = new();

        public Sprite GetIcon(string productID, string packagingID, bool ignoreError = false)
        {
            foreach (var icon in icons)
            {
                if (icon != null && icon.ProductID == productID && icon.PackagingID == packagingID)
                {
                    return icon.Icon;
                }
            }
            if (!ignoreError)
            {
                Debug.LogError($"Failed to find icon for packaging ({packagingID}) containing product ({productID})");
            }
            return null;
        }
    }
}
