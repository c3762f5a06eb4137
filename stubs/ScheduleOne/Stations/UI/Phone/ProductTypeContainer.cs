// Stand-in for Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductTypeContainer: the product manager section for one drug type.
namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp;

public class ProductTypeContainer : UnityEngine.MonoBehaviour
{
    public UnityEngine.RectTransform Container;
}
