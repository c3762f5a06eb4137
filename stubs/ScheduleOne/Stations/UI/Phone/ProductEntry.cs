// Stand-in for Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductEntry: one product row in the product manager app.
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp;

public class ProductEntry : UnityEngine.MonoBehaviour
{
    public ProductDefinition Definition;
    public bool destroyed;

    public void Initialize(ProductDefinition definition) => Definition = definition;
}
