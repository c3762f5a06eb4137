// Stand-in for Il2CppScheduleOne.Calling.CallManager: holds the one phone call queued to ring next.
using Il2CppScheduleOne.ScriptableObjects;

namespace Il2CppScheduleOne.Calling
{
    public class CallManager : Il2CppScheduleOne.DevUtilities.Singleton<CallManager>
    {
        public PhoneCallData QueuedCallData { get; protected set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void QueueCall(PhoneCallData data) => QueuedCallData = data;

        public void ClearQueuedCall() => QueuedCallData = null;
    }
}
