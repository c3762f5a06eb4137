// Stand-in for HireMe.UI.HireEmployeeInterface, the property menu of HireMe (another MelonLoader mod, for hiring employees): opened,
// it lists a row per property the game owns with its employee count and capacity, sorted by name. Only the members that
// Strain-O-Nator's HireMe compatibility binds by name.
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace HireMe.UI
{
    public class HireEmployeeInterface : MonoBehaviour
    {
        public Dictionary<Property, PropertyContainer> propertyContainers = new();

        public Dictionary<Property, List<Employee>> newPropertyAssignments = new();

        public HashSet<Property> ownedProperties = new();

        public GameObject propertyContainerPrefab;

        public Transform scrollablePropertyContainer;

        public bool isHandlingPayment;

        public void SetIsOpen(bool open)
        {
            gameObject.SetActive(open);
            if (!open)
            {
                return;
            }
            foreach (var property in Property.OwnedProperties)
            {
                ownedProperties.Add(property);
                if (!propertyContainers.ContainsKey(property))
                {
                    CreatePropertyContainer(property);
                }
                LoadCurrentEmployees(property);
            }
            SortProperties();
            RefreshUI();
        }

        public void CreatePropertyContainer(Property property)
        {
            var row = Instantiate(propertyContainerPrefab, scrollablePropertyContainer).GetComponent<PropertyContainer>();
            row.gameObject.SetActive(true);
            row.total = property.EmployeeCapacity;
            row.SetPropertyText(property.PropertyName);
            propertyContainers[property] = row;
        }

        public void LoadCurrentEmployees(Property property) => newPropertyAssignments[property] = property.Employees.ToArray().ToList();

        public void SortProperties()
        {
            var index = 0;
            foreach (var row in propertyContainers.OrderBy(pair => pair.Key.PropertyName).Select(pair => pair.Value))
            {
                row.transform.SetSiblingIndex(index++);
            }
        }

        public void RefreshUI()
        {
            foreach (var (property, row) in propertyContainers)
            {
                row.employees = newPropertyAssignments.TryGetValue(property, out var employees) ? employees.Count : 0;
                row.UpdateCountText();
            }
        }
    }

    // A property's row: its name and its employees out of its capacity.
    public class PropertyContainer : MonoBehaviour
    {
        public int total { get; set; }

        public int employees { get; set; }

        public void SetPropertyText(string text) => transform.Find("Name").GetComponent<Il2CppTMPro.TextMeshProUGUI>().text = text;

        public void UpdateCountText() => transform.Find("Count").GetComponent<Il2CppTMPro.TextMeshProUGUI>().text = employees + "/" + total;
    }
}
