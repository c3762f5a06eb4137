// Stand-in for Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp: the phone product manager app with an entry per product.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp;

public class ProductManagerApp : UnityEngine.MonoBehaviour
{
    public bool isOpen;
    public ProductEntry EntryPrefab;
    public Il2CppSystem.Collections.Generic.List<ProductTypeContainer> ProductTypeContainers = new Il2CppSystem.Collections.Generic.List<ProductTypeContainer>();
    public Il2CppSystem.Collections.Generic.List<ProductEntry> entries = new Il2CppSystem.Collections.Generic.List<ProductEntry>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOpen(bool open)
    {
        isOpen = open;
    }

    public bool LayoutDirty;

    public void DelayedRebuildLayout() => LayoutDirty = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateEntry(ProductDefinition definition)
    {
        if (definition == null)
        {
            return;
        }
        var parent = ProductTypeContainers.Count > 0 ? ProductTypeContainers[0]?.Container : transform;
        ProductEntry entry = EntryPrefab != null
            ? UnityEngine.Object.Instantiate(EntryPrefab, parent, false)
            : new UnityEngine.GameObject("ProductEntry").AddComponent<ProductEntry>();
        entry.Initialize(definition);
        entries.Add(entry);
    }
}
