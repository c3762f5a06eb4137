using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StrainONator.Tests;

// Job 13: the SON app on the phone, used as the player uses it: its icon, its buttons, its input fields.
[Collection(InWorldCollection.Name)]
public class PhoneAppTests
{
    [Fact]
    public void TheShopSellsTwoItemsFromTheBankAndOneForCashAndRefusesAnEmptyCartOrTooLittleMoney()
    {
        using var game = new InWorld();
        // This finishes every unlock step, so the shop can be used without the invitation and
        // registration.
        game.Command("son missioncomplete");
        var app = SonApp.Open(game);
        // The bank balance is read before any order. Only bank payments should move it.
        float bank = MoneyManager.Instance.sync___get_value_onlineBalance();

        app.Click("Cart");
        Assert.True(app.Shows("Your cart is empty."));
        Assert.False(app.Has("Proceed to Checkout"));

        app.Click("Shop");
        app.Click("All Products");
        app.Add("Empty Beaker");
        app.Add("Glucos");
        app.Click("View Cart");
        app.Click("Proceed to Checkout");
        // One Empty Beaker and one Glucos make a $510 total, and exactly that much leaves the bank
        // below.
        Assert.True(app.Shows("Total   $510"));
        app.Click("Place Order");
        Assert.True(app.Shows("Order Placed"));
        Assert.True(app.Shows("Paid from bank balance"));
        Assert.Equal(bank - 510f, MoneyManager.Instance.sync___get_value_onlineBalance());

        app.Click("Continue Shopping");
        app.Click("All Products");
        app.Add("Heisenberg-O-Nator");
        app.Click("View Cart");
        // The first input field on the cart screen is set to 9. The order then costs more than the
        // bank can pay.
        app.Type(0, "9");
        app.Click("Proceed to Checkout");
        app.Click("Place Order");
        // The bank order is refused. Switching to cash on collection lets the same cart go
        // through.
        Assert.True(app.Shows("Insufficient bank balance."));
        app.Choose("Cash on collection");
        Assert.True(app.Shows("Due on collection   $20,817"));
        app.Click("Place Order");
        Assert.True(app.Shows("Order Placed") && app.Shows("Cash on collection"));
        // A cash order never touches the bank, so the balance is still only $510 lower.
        Assert.Equal(bank - 510f, MoneyManager.Instance.sync___get_value_onlineBalance());

        app.Click("View Orders & Pickups");
        // Only two orders are listed, the bank one and the cash one. The refused attempt is not
        // among them.
        Assert.Equal(2, app.Texts().Count(t => t.StartsWith("Order SON")));
        var shipping = NPCManager.NPCRegistry.ToArray().Single(n => n.ID == "strainonator.sons.shipping").MSGConversation;
        // Each placed order sends its own booking message from the shipping contact, naming Barn.
        Assert.Equal(2, shipping._messageHistory.ToArray().Count(m => m.text.Contains(" booked for Barn.")));
        app.Click("Register");
        Assert.True(app.Shows("No eligible samples in inventory."));
    }
}

// The SON app as the player sees it: the phone taken out, the app opened by its home-screen icon, read through its texts.
internal sealed class SonApp
{
    private readonly InWorld _game;
    private readonly Transform _root;

    private SonApp(InWorld game, Transform root)
    {
        _game = game;
        _root = root;
    }

    /// <summary>
    /// The phone is opened first. The icon must be visible and pressable before it is clicked, as a
    /// player would need.
    /// </summary>
    public static SonApp Open(InWorld game)
    {
        PlayerSingleton<Phone>.Instance.SetIsOpen(true);
        HomeScreen home = PlayerSingleton<HomeScreen>.Instance;
        Button icon = home.appIcons.ToArray().Single(b => b.GetComponentInChildren<Text>().text == "SON");
        Assert.True(icon.gameObject.activeInHierarchy && icon.interactable);
        icon.onClick.Invoke();
        game.World.RunFrames(60);
        // The app's screens are looked up under the phone's child named "Strain-O-Nator".
        return new SonApp(game, PlayerSingleton<Phone>.Instance.transform.Find("Strain-O-Nator"));
    }

    /// <summary>
    /// Input field texts are included, so a typed value counts as shown.
    /// </summary>
    public string[] Texts() =>
        _root.GetComponentsInChildren<Text>().Select(t => t.text).Concat(_root.GetComponentsInChildren<InputField>().Select(i => i.text)).ToArray();

    /// <summary>
    /// This is a whole-text match, not a substring. "Total   $510" must be one Text exactly.
    /// </summary>
    public bool Shows(string text) => Texts().Contains(text);

    public bool Has(string label) => Buttons(_root).Any(b => Label(b) == label);

    /// <summary>
    /// First throws when no button has the label, which fails the test at the missing button.
    /// </summary>
    public void Click(string label) => Press(Buttons(_root).First(b => Label(b) == label));

    // The Add button on the catalog row of a product.
    public void Add(string product) =>
        Press(Buttons(_root.GetComponentsInChildren<HorizontalLayoutGroup>().Select(g => g.transform)
            .First(row => row.GetComponentsInChildren<Text>().Any(t => t.text == product))).First(b => Label(b) == "Add"));

    // Bought by bank from the shop and, with instant deliveries, taken from the van's opened storage into the hotbar.
    public void BuyFromVan(string product)
    {
        Click("Shop");
        Click("All Products");
        Add(product);
        Click("View Cart");
        Click("Proceed to Checkout");
        Click("Place Order");
        // 600 frames is ten seconds at the 60 frames per second used throughout, time for the
        // delivery to reach the van.
        _game.World.RunFrames(600);
        // Single fails unless exactly one vehicle holds items.
        var van = UnityEngine.Object.FindObjectsOfType<LandVehicle>().Single(v => v.Storage.ItemSlots.ToArray().Any(s => s.Quantity > 0));
        van.Storage.Open();
        // The first occupied storage slot is dragged into the last hotbar slot.
        CustomStrainTests.Drag(StorageMenu.Instance.SlotsUIs.First(u => u.assignedSlot?.Quantity > 0), HUD.Instance.slotUIs.Last());
        van.Storage.Close();
    }

    // Focus the screen's n-th input field, type, leave it.
    public void Type(int index, string typed)
    {
        InputField field = _root.GetComponentsInChildren<InputField>()[index];
        // The field is activated before and deactivated after setting the text, as focusing and
        // leaving it would do.
        field.ActivateInputField();
        field.text = typed;
        field.DeactivateInputField();
        _game.World.RunFrames(60);
    }

    // Tick the toggle on the row that names a choice.
    public void Choose(string choice)
    {
        _root.GetComponentsInChildren<HorizontalLayoutGroup>().Select(g => g.transform)
            .First(row => row.GetComponentsInChildren<Text>().Any(t => t.text == choice)).GetComponentInChildren<Toggle>().isOn = true;
        _game.World.RunFrames(60);
    }

    private void Press(Button button)
    {
        // The label is the failure message, so a disabled button is named in the test output.
        Assert.True(button.interactable, Label(button));
        button.onClick.Invoke();
        _game.World.RunFrames(60);
    }

    private static Button[] Buttons(Transform under) => under.GetComponentsInChildren<Button>();

    // A button's label, or the hint of a header icon button, as the app names the button after it.
    private static string Label(Button button) => button.name.StartsWith("SON_") ? button.name.Substring(4) : button.name;
}
