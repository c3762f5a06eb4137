using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppTMPro;

namespace BrateVo;

internal static class SonTutorialPresentation
{
    // Progress is the first missing completion bit, not a count of mutable values.
    internal static int CurrentStep(int mask, int count)
    {
        // The count is capped at 30 so 1 << index stays within int's positive bits. Example: mask
        // 0b1011 with count 4 returns 2, and all bits set returns -1.
        if (count is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(count));
        for (var index = 0; index < count; index++)
            if ((mask & 1 << index) == 0) return index;
        return -1;
    }
}
