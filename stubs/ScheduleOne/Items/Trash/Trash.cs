// Stand-in for Il2CppScheduleOne.Trash: trash prefabs by ID, and the manager that spawns and tracks trash items.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Trash
{
    public class TrashItem : MonoBehaviour
    {
        public string Id { get; set; } = string.Empty;

        public string ID => Id;

        public Guid GUID { get; set; }

        public void SetGUID(Guid guid) => GUID = guid;
    }

    public class TrashManager : NetworkSingleton<TrashManager>
    {
        public Il2CppReferenceArray<TrashItem> TrashPrefabs { get; set; } = new TrashItem[0];

        public Il2CppSystem.Collections.Generic.List<TrashItem> _trashItems = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TrashItem GetTrashPrefab(string id)
        {
            foreach (var prefab in TrashPrefabs)
            {
                if (prefab != null && prefab.ID == id)
                {
                    return prefab;
                }
            }
            return null;
        }

        public TrashItem CreateTrashItem(string id, Vector3 position, Quaternion rotation, Vector3 initialVelocity = default, string guid = "", bool startKinematic = false)
        {
            var prefab = GetTrashPrefab(id);
            if (prefab == null)
            {
                return null;
            }
            var item = Instantiate(prefab, position, rotation);
            item.gameObject.SetActive(true);
            item.SetGUID(string.IsNullOrEmpty(guid) ? Guid.NewGuid() : Guid.Parse(guid));
            var body = item.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = startKinematic;
                body.velocity = initialVelocity;
            }
            _trashItems.Add(item);
            return item;
        }
    }
}
