// Stand-in for S1API.PhoneCalls.CallManager: mod phone calls waiting for the game's call manager to be free.
using Il2CppScheduleOne.ScriptableObjects;

namespace S1API.PhoneCalls
{
    public static class CallManager
    {
        private static readonly Queue<PhoneCallData> Pending = new();

        public static int PendingCount => Pending.Count;

        private static void TryProcessQueue()
        {
            var manager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance;
            if (manager == null || manager.QueuedCallData != null || Pending.Count == 0) return;
            manager.QueueCall(Pending.Dequeue());
        }
    }
}
