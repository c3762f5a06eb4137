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

    // Drags the hotbar's stack of the item (or some of it) onto the slot, as the player drags with the mouse.
    internal static void Drag(string id, ItemSlotUI to, int amount = 0)
    {
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(ui => ui.assignedSlot.ItemInstance?.Definition.ID == id));
        if (amount > 0) ItemUIManager.Instance.SetDraggedAmount(amount);
        ItemUIManager.Instance.SlotClicked(to);
    }

    // Types the name on the naming screen and confirms it.
    internal static void Name(string name)
    {
        NewMixScreen.Instance.nameInputField.text = name;
        NewMixScreen.Instance.confirmButton.onClick.Invoke();
    }
}
