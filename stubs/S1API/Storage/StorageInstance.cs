// Stand-in for S1API.Storage.StorageInstance: a mod-facing handle on a native storage entity.
using Il2CppScheduleOne.Storage;

namespace S1API.Storage
{
    public class StorageInstance
    {
        public StorageInstance(StorageEntity storage) => S1Storage = storage ?? throw new ArgumentNullException(nameof(storage));

        internal StorageEntity S1Storage { get; }
    }
}
