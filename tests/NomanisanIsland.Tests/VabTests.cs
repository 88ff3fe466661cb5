/*
 * Checks the VAB add-on in the editor: its toolbar button, the factory room it builds at the spawn
 * point and rebuilds for new bounds, hiding the stock interior and fixtures while sparing parts
 * and UI, the factory reflection, the cutaway when the camera leaves the rock, and the stock scene
 * coming back on leaving, disabling or failure.
 */
using System.Linq;
using KSP.UI.Screens;
using NomanisanGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class VabTests : GameTest
{
    /// <summary>
    /// Name of the room's root transform, looked up with Find in the editor scene.
    /// </summary>
    const string Room = "Nomanisan factory editor scenery";
    /// <summary>
    /// Stock scenes whose renderers the add-on hides: the VAB scenery and the second tier scene in
    /// Layouts.
    /// </summary>
    static readonly string[] Stock = { "VABscenery", Layouts.VabTiers[1] };

    [Fact]
    public void ToolbarButtonOpensTheVabOrPostsAMessageAndGoesWithTheAddOn()
    {
        StartSpaceCenter();
        ApplicationLauncherButton button = Assert.Single(Resources.FindObjectsOfTypeAll<ApplicationLauncherButton>());
        Assert.Equal("NomanisanIsland/UI/IslandVAB", button.name);
        // SetTrue presses the button: with a VAB present it opens the building's menu, without one
        // it posts a screen message instead.
        button.SetTrue(true);
        Assert.Contains("Log: Vehicle Assembly Building menu opened.", log);
        Object.Destroy(Object.FindObjectOfType<VehicleAssemblyBuilding>());
        button.SetTrue(true);
        Assert.Contains(log, entry => entry.StartsWith("Log: Screen message: Open the Vehicle Assembly Building"));
        // Destroying the add-on's object must also remove its button, so the button lives no
        // longer than the add-on.
        Object.Destroy(Object.FindObjectOfType<NomanisanVAB>().gameObject);
        Assert.Empty(Resources.FindObjectsOfTypeAll<ApplicationLauncherButton>());
    }

    [Fact]
    public void FactoryRoomIsBuiltAtTheSpawnPointScaledAndRebuiltForNewBounds()
    {
        StartVab();
        Transform room = Find(Room);
        // The camera start distance 30 over 22 is the largest ratio.
        Assert.Equal(30f / 22f, room.localScale.x, 4);
        Assert.Equal(new[] { 0f, 0.08f, 0f }, new[] { room.position.x, room.position.y, room.position.z });
        // Only direct children count, in this order, including inactive ones.
        Assert.Equal(new[] { "Nomanisan DPC rocket factory", "Nomanisan DPC rocket berths", "Nomanisan cliff connection" },
                     room.GetComponentsInChildren<Transform>(true).Where(t => t.parent == room).Select(t => t.name));
        Assert.Equal(-24f, Find("Nomanisan cliff connection").localPosition.z);
        // Colliders off and layer 0 hold for every descendant, inactive ones included.
        Assert.All(room.GetComponentsInChildren<Collider>(true), collider => Assert.False(collider.enabled));
        Assert.All(room.GetComponentsInChildren<Transform>(true), t => Assert.Equal(0, t.gameObject.layer));
        Light lamp = room.GetComponentInChildren<Light>(true);
        // The lamp range scales with the room, 10 times 30/22, about 13.64, while intensity stays
        // 0.72.
        Assert.Equal(new[] { 10f * 30f / 22f, 0.72f }, new[] { lamp.range, lamp.intensity });
        Assert.Contains("Log: [NomanisanIsland] DPC rocket factory is the VAB interior.", log);
        // An 80-tall craft gives 82/41, so the scale is 2.
        NewBounds(80f);
        Engine.Frame();
        // The old room is destroyed rather than resized; Unity's == treats the destroyed transform
        // as null.
        Assert.True(room == null);
        Assert.Equal(2f, Find(Room).localScale.y, 4);
    }

    [Fact]
    public void StockInteriorIsHiddenButNotPartsOrUiAndComesBack()
    {
        Layouts.NewGame();
        Layouts.Editor(EditorFacility.VAB);
        // The single root object of the VAB scenery scene.
        GameObject scenery = InScene<Transform>("VABscenery").Single(t => t.parent == null).gameObject;
        // A part renderer and a renderer under a Canvas are planted in the stock scene; both must
        // stay visible.
        Renderer part = Layouts.Child(scenery, "Part").AddComponent<Renderer>();
        part.gameObject.AddComponent<Part>();
        GameObject canvas = Layouts.Child(scenery, "UI");
        canvas.AddComponent<Canvas>();
        Renderer ui = Layouts.Child(canvas, "Label").AddComponent<Renderer>();
        Layouts.Run(3);
        // Every other stock renderer, the planted two excluded, must be hidden.
        Renderer[] stock = Stock.SelectMany(InScene<Renderer>).Where(r => r != part && r != ui).ToArray();
        Assert.All(stock, renderer => Assert.True(renderer.forceRenderingOff));
        Assert.False(part.forceRenderingOff || ui.forceRenderingOff);
        Assert.All(Find(Room).GetComponentsInChildren<Renderer>(true), renderer => Assert.False(renderer.forceRenderingOff));
        Behaviour[] fixtures = Stock.SelectMany(InScene<Behaviour>).Where(b => b is Light || b is ReflectionProbe).ToArray();
        // Directional lights stay on, while other lights and reflection probes are switched off.
        Assert.All(fixtures, fixture => Assert.Equal(fixture is Light light && light.type == LightType.Directional, fixture.enabled));
        // A tier scene loaded later is hidden at once.
        Renderer later = null;
        Engine.LoadScene(Layouts.VabTiers[0], LoadSceneMode.Additive,
                         () => later = Layouts.Stock("Tier 2", false).transform.GetComponentInChildren<Renderer>(true));
        // Checked with no frame run after the load, so the hiding happens during the load itself.
        Assert.True(later.forceRenderingOff);
        Object.FindObjectOfType<NomanisanVAB>().enabled = false;
        // Disabling the add-on restores every hidden renderer, the late tier one included, and
        // re-enables every fixture.
        Assert.All(stock.Append(later), renderer => Assert.False(renderer.forceRenderingOff));
        Assert.All(fixtures, fixture => Assert.True(fixture.enabled));
    }

    [Fact]
    public void VabReflectionIsTheFactoryPanoramaUntilTheAddOnIsDisabled()
    {
        StartVab();
        Assert.Equal("Nomanisan DPC factory reflection", RenderSettings.customReflection.name);
        // The factory panorama is a 128-pixel cube map.
        Assert.Equal(128, RenderSettings.customReflection.width);
        Object.FindObjectOfType<NomanisanVAB>().enabled = false;
        // Assert.Same: the very stock cube map object is back, not a copy.
        Assert.Same(StockReflection, RenderSettings.customReflection);
    }

    [Fact]
    public void CutawayHidesRoofWallsAndConnectorWhileTheCameraIsOutsideTheRock()
    {
        StartVab();
        Transform view = EditorCamera.Instance.cam.transform;
        Vector3 start = view.position;
        GameObject connector = Find("Nomanisan cliff connection").gameObject;
        Renderer[] factory = Find("Nomanisan DPC rocket factory").GetComponentsInChildren<Renderer>(true);
        // Moving the camera 300 back along z takes it outside the rock: the first two factory
        // renderers are hidden, the third stays drawn and the connector is deactivated.
        view.position = start + new Vector3(0f, 0f, -300f);
        Engine.Frame();
        Assert.Equal(new[] { true, true, false }, factory.Select(r => r.forceRenderingOff));
        Assert.False(connector.activeSelf);
        view.position = start;
        Engine.Frame();
        Assert.All(factory, renderer => Assert.False(renderer.forceRenderingOff));
        Assert.True(connector.activeSelf);
    }

    [Fact]
    public void LeavingTheVabRemovesTheRoomAndPutsTheStockReflectionBack()
    {
        StartVab();
        // Switching the facility to the SPH is enough for one frame to remove the room and restore
        // the reflection.
        EditorDriver.editorFacility = EditorFacility.SPH;
        Engine.Frame();
        Assert.Null(Find(Room));
        Assert.Same(StockReflection, RenderSettings.customReflection);
    }

    [Fact]
    public void AFailedRoomTurnsTheAddOnOffAndRestoresTheStockInterior()
    {
        StartVab();
        // With the floor prefab destroyed, the rebuild that NewBounds triggers cannot succeed.
        Object.Destroy(GameDatabase.Instance.GetModelPrefab("NomanisanIsland/Models/Nomanisan_StageFloor"));
        NewBounds(80f);
        Layouts.Run(3);
        Assert.Contains(log, entry => entry.StartsWith("Error: [NomanisanIsland] Could not construct the rocket factory"));
        Assert.Null(Find(Room));
        // After the failure every stock renderer is drawn again.
        Assert.All(Stock.SelectMany(InScene<Renderer>), renderer => Assert.False(renderer.forceRenderingOff));
    }
}
