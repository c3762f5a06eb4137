// Stand-in for Il2CppScheduleOne.Interaction.InteractionManager: the manager that says whether anything blocks interaction.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.Interaction;

public class InteractionManager : Il2CppScheduleOne.DevUtilities.Singleton<InteractionManager>
{
    public bool InteractionBlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAnythingBlockingInteraction() => InteractionBlocked;
}
