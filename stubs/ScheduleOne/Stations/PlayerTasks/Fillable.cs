// Stand-in for Il2CppScheduleOne.PlayerTasks.Fillable: a container in a task that receives poured liquid up to its capacity.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerTasks;

public class Fillable : MonoBehaviour
{
    public class Content : Il2CppSystem.Object
    {
        public string Label;
        public float Volume_L;
        public Color Color;
    }

    public Il2CppSystem.Collections.Generic.List<Content> _contents_k__BackingField = new Il2CppSystem.Collections.Generic.List<Content>();
    public float LiquidCapacity_L = 1f;
    public bool FillableEnabled = true;

    public Il2CppSystem.Collections.Generic.List<Content> contents
    {
        get => _contents_k__BackingField;
        set => _contents_k__BackingField = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        contents ??= new Il2CppSystem.Collections.Generic.List<Content>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLiquid(string label, float volume, Color color)
    {
        var room = LiquidCapacity_L - GetLiquidVolume();
        volume = Math.Min(volume, room);
        if (volume <= 0f)
        {
            return;
        }
        foreach (var content in contents)
        {
            if (content.Label == label)
            {
                content.Volume_L += volume;
                return;
            }
        }
        contents.Add(new Content { Label = label, Volume_L = volume, Color = color });
    }

    public float GetLiquidVolume()
    {
        var total = 0f;
        foreach (var content in contents)
        {
            total += content.Volume_L;
        }
        return total;
    }

    public void ResetContents() => contents.Clear();
}
