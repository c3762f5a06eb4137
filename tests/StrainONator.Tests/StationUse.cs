using System.Linq;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;

namespace StrainONator.Tests;

// What the player does at a station: unlocks SON, drags from the hotbar into a slot, and names a new mix.
internal static class StationUse
{
    // SON's stations unlocked by the bypass command for the test's length (the setting is saved in the cfg that all share).
    internal static System.IDisposable Unlocked(InWorld game)
    {
        game.Command("bypasssonrequirements true");
        return new Relock(game);
    }

    private sealed record Relock(InWorld Game) : System.IDisposable
    {
        public void Dispose() => Game.Command("bypasssonrequirements false");
    }

    // Drags the hotbar's stack of the named item (or some of it) onto the slot, as the player drags with the mouse.
    internal static void Drag(string name, ItemSlotUI to, int amount = 0)
    {
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(ui => ui.assignedSlot.ItemInstance?.Definition.Name == name));
        if (amount > 0) ItemUIManager.Instance.SetDraggedAmount(amount);
        ItemUIManager.Instance.SlotClicked(to);
    }

    // The slot UI or button of that name on the screen.
    internal static T Find<T>(UnityEngine.Component screen, string name) where T : UnityEngine.Component =>
        screen.GetComponentsInChildren<T>(true).First(part => part.name == name);

    // Pours the task's vessel as the player does: presses on it, turns the wheel to tip it, moves the mouse until its spout is
    // over the receiver, holds while it pours, lets go.
    internal static void Pour(InWorld game, UnityEngine.Component station, string receiver)
    {
        game.World.RunFrames(40);
        var camera = Il2CppScheduleOne.PlayerScripts.PlayerCamera.Instance.Camera;
        var vessel = station.GetComponentsInChildren<Il2CppScheduleOne.StationFramework.PourableModule>().First();
        var target = station.GetComponentsInChildren<UnityEngine.Transform>().First(t => t.name == receiver);
        UnityEngine.Input.mousePosition = camera.WorldToScreenPoint(vessel.GetComponent<UnityEngine.Collider>().bounds.center);
        UnityEngine.Input.Press(UnityEngine.KeyCode.Mouse0);
        game.World.RunFrames(1);
        for (var notch = 0; notch < 7; notch++)
        {
            UnityEngine.Input.mouseScrollDelta = new UnityEngine.Vector2(0f, 1f);
            game.World.RunFrames(1);
        }
        var spoutToFunnel = target.position + UnityEngine.Vector3.up * 0.1f - vessel.PourPoint.position;
        UnityEngine.Input.mousePosition = camera.WorldToScreenPoint(vessel.Draggable.originalHitPoint + spoutToFunnel);
        game.World.RunFrames(300);
        UnityEngine.Input.Release(UnityEngine.KeyCode.Mouse0);
        game.World.RunFrames(1);
    }

    // Types the name on the naming screen and confirms it.
    internal static void Name(string name)
    {
        NewMixScreen.Instance.nameInputField.text = name;
        NewMixScreen.Instance.confirmButton.onClick.Invoke();
    }
}
