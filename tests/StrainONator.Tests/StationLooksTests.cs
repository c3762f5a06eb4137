/*
 * Places a spore chamber, points the player's camera at it, presses F6 and checks that the mixing
 * screen opens for that same station. It then looks toward a supplier spot, presses F6 again, uses
 * the drop-box entry in the genetics menu, and checks that the entry is marked Complete and that
 * no warning was logged. LookFrom and PressF6 stand in for the player's movement and key press.
 */
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StrainONator.Tests;

// Job 19: looking at a station or a supplier and pressing F6 opens the station's screen or the genetics panel's menu.
[Collection(InWorldCollection.Name)]
public class StationLooksTests
{
    [Fact]
    public void F6OnAPlacedStationOpensItsScreenAndOnASupplierTheGeneticsMenuWhoseActionIsDone()
    {
        using var game = new InWorld();
        game.Command("bypasssonrequirements true");
        game.Command("unlock all s&d");
        var chamber = PlacingTests.Place("strainonator.sporechamber", 12).Cast<MixingStation>();
        game.World.RunFrames(10);

        // Aims at the center of the chamber's first collider's bounds.
        LookFrom(new Vector3(6.75f, 0f, -2.5f), chamber.GetComponentsInChildren<Collider>().First().bounds.center);
        PressF6(game);
        Assert.True(MixingStationInterface.Instance.IsOpen);
        Assert.Same(chamber, MixingStationInterface.Instance.Station);
        MixingStationInterface.Instance.Close();

        LookFrom(new Vector3(-10f, 0f, 8f), new Vector3(-10f, 1f, 10f));
        PressF6(game);
        // The menu is found by its object name once F6 has opened it.
        var menu = GameObject.Find("SON_GeneticsSelectionMenu");
        Assert.Contains("Albert Hoover - Drop-box registration only", menu.GetComponentsInChildren<Text>().Select(t => t.text));
        menu.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "Send drop-box instructions to my phone").onClick.Invoke();
        game.World.RunFrames(10);
        Assert.Contains("Complete", GameObject.Find("SON_GeneticsSelectionMenu").GetComponentsInChildren<Text>().Select(t => t.text));
        // The whole run must not have logged any warning.
        Assert.DoesNotContain("[WARNING]", game.Log);
    }

    // The player walks to a spot and turns to look at a point.
    private static void LookFrom(Vector3 spot, Vector3 point)
    {
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        camera.transform.position = spot;
        // The rotation is worked out from the camera's own position, which may differ from the
        // spot just given to the player's transform.
        camera.Camera.transform.rotation = Quaternion.LookRotation(point - camera.Camera.transform.position);
    }

    private static void PressF6(InWorld game)
    {
        // The key is held for one frame so it registers as a press, then released; the 10 extra
        // frames let the screen open.
        Input.Press(KeyCode.F6);
        game.World.RunFrames(1);
        Input.Release(KeyCode.F6);
        game.World.RunFrames(10);
    }
}
