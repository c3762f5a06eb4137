// Stand-in for Il2CppScheduleOne.Property.Property: a named property with a code, a spawn point, its building grids, loading docks,
// employees and ownership (an owned business is listed among the businesses, not the owned properties).
using Il2CppScheduleOne.Delivery;

namespace Il2CppScheduleOne.Property
{
    public class Property : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> Properties = new();

        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();

        public string PropertyName = string.Empty;

        public string PropertyCode = string.Empty;

        public int EmployeeCapacity = 10;

        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee> Employees = new();

        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> BuildableItems = new();

        public UnityEngine.Transform SpawnPoint;

        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Grid> Grids = new();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LoadingDock> LoadingDocks = new(0);

        public Property()
        {
            Properties.Add(this);
        }

        protected virtual void Awake()
        {
            if (!Properties.Contains(this))
            {
                Properties.Add(this);
            }
        }

        public bool IsOwned { get; protected set; }

        public virtual void SetOwned()
        {
            IsOwned = true;
            if (!OwnedProperties.Contains(this))
            {
                OwnedProperties.Add(this);
            }
        }

        protected virtual void OnDestroy()
        {
            Properties.Remove(this);
            OwnedProperties.Remove(this);
        }
    }

    public class Business : Property
    {
        public static Il2CppSystem.Collections.Generic.List<Business> Businesses = new();

        public Business()
        {
            Businesses.Add(this);
        }

        protected override void Awake()
        {
            base.Awake();
            if (!Businesses.Contains(this))
            {
                Businesses.Add(this);
            }
        }

        public override void SetOwned() => IsOwned = true;

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Businesses.Remove(this);
        }
    }

    public class RV : Property
    {
        public bool _exploded;

        public UnityEngine.Transform FXContainer;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void BlowUp()
        {
            _exploded = true;
            if (FXContainer != null)
            {
                FXContainer.gameObject.SetActive(true);
            }
        }

        public void OnSleep()
        {
            if (_exploded && FXContainer != null)
            {
                FXContainer.gameObject.SetActive(false);
            }
        }
    }

    public class PropertyManager : Il2CppScheduleOne.DevUtilities.Singleton<PropertyManager>
    {
        public Property GetProperty(string code)
        {
            foreach (var property in Property.Properties)
            {
                if (property != null && string.Equals(property.PropertyCode, code, StringComparison.OrdinalIgnoreCase))
                {
                    return property;
                }
            }
            return null;
        }
    }
}
