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

    // Types the name on the naming screen and confirms it.
    internal static void Name(string name)
    {
        NewMixScreen.Instance.nameInputField.text = name;
        NewMixScreen.Instance.confirmButton.onClick.Invoke();
    }
}
