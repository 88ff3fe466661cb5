/*
 * Checks the home add-on through whole scenes: the settings gate that keeps it silent, which
 * default and current launch sites it picks or leaves to the player, how it hangs the space centre
 * camera from an island pivot and keeps or releases it, how long it waits for an unregistered
 * site, and which required model paths it accepts.
 */
using System.Linq;
using KerbalKonstructs.Core;
using NomanisanGame;
using UnityEngine;
using Xunit;

public class HomeTests : GameTest
{
    /// <summary>
    /// Every add-on message carries this after the log type and colon.
    /// </summary>
    const string Prefix = "[NomanisanIsland] ";

    /// <summary>
    /// Each row swaps one settings line: disabling gives no warning, dropping the launch site line
    /// warns about required entries, and a second NOMANISAN_HOME block warns that exactly one is
    /// expected; in every case the default VAB site stays null.
    /// </summary>
    [Theory]
    [InlineData("enabled = true", "enabled = false", null)]
    [InlineData("launchSite = Nomanisan Launch Pad", "", "A launchSite and explicit requiredModel entries are required")]
    [InlineData("NOMANISAN_FACTORY", "NOMANISAN_HOME { enabled = true }\nNOMANISAN_FACTORY", "Expected exactly one NOMANISAN_HOME config")]
    public void SettingsGateKeepsBothAddOnsIdle(string line, string replacement, string warning)
    {
        Layouts.NewGame(GameDataWith(settings => settings.Replace(line, replacement)));
        Layouts.SpaceCenter();
        Layouts.Run(10);
        string[] warnings = log.Where(entry => entry.StartsWith("Warning")).ToArray();
        if (warning == null) Assert.Empty(warnings);
        else Assert.StartsWith("Warning: " + Prefix + warning, Assert.Single(warnings));
        Assert.Null(KK.defaultVABlaunchsite);
    }

    [Fact]
    public void DefaultSitesBecomeThePadAndRunwayUnlessThePlayerChoseOne()
    {
        Layouts.NewGame();
        // The stock name LaunchPad is overwritten with the island pad below, while a custom SPH
        // strip name is kept.
        KK.defaultVABlaunchsite = "LaunchPad";
        KK.defaultSPHlaunchsite = "Player Strip";
        Layouts.SpaceCenter();
        Layouts.Run(10);
        Assert.Equal(Pad, KK.defaultVABlaunchsite);
        Assert.Equal("Player Strip", KK.defaultSPHlaunchsite);
    }

    [Fact]
    public void EditorSelectsThePadInTheVabAndTheRunwayInTheSph()
    {
        Layouts.NewGame();
        Layouts.Editor(EditorFacility.VAB);
        Layouts.Run(10);
        Assert.Equal(Pad, LaunchSiteManager.getCurrentLaunchSite());
        Layouts.Editor(EditorFacility.SPH);
        Layouts.Run(10);
        Assert.Equal(Runway, LaunchSiteManager.getCurrentLaunchSite());
    }

    [Fact]
    public void EditorKeepsThePlayersOwnSite()
    {
        Layouts.NewGame();
        GameObject own = new GameObject("Player Pad");
        // Kept across the scene change so the site's transform still exists in the editor.
        Object.DontDestroyOnLoad(own);
        KKLaunchSite site = new KKLaunchSite { LaunchSiteName = "Player Pad", transform = own.transform, isOpen = true };
        LaunchSiteManager.RegisterLaunchSite(site);
        // Selected before the editor opens, so the add-on meets an existing choice and keeps it.
        LaunchSiteManager.setLaunchSite(site);
        Layouts.Editor(EditorFacility.VAB);
        Layouts.Run(10);
        Assert.Equal("Player Pad", LaunchSiteManager.getCurrentLaunchSite());
        Assert.Contains("Log: " + Prefix + "Kept the user's selected launch site: Player Pad", log);
    }

    static float IslandDistance()
    {
        // The start gives the blank terrain model an island-sized mesh; the main camera is 60 degrees, 16:9.
        return IslandOverview.FitDistance(new Bounds(Vector3.zero, new Vector3(2400f, 300f, 1600f)), 60f, 16f / 9f);
    }

    [Fact]
    public void SpaceCenterCameraHangsFromTheIslandPivotAtTheFittedDistance()
    {
        StartSpaceCenter();
        SpaceCenterCamera2 view = Object.FindObjectOfType<SpaceCenterCamera2>();
        Assert.Equal("NomanisanOverviewPivot", view.transform.parent.name);
        Assert.Equal("NomanisanIsland", view.transform.parent.parent.name);
        // Compared to two decimal places, which tolerates float rounding in the zoom.
        Assert.Equal(IslandDistance(), view.GetZoom(), 2);
        Assert.Equal(SpaceCenterCamera2.CameraMode.Translate, view.mode);
        Assert.True(KKCustomParameters0.instance.focusLastLaunchSite);
        Assert.Equal(Pad, KK.lastLaunchSiteUsed);
        // The logged distance is the fitted value formatted with F0, rounded to whole metres.
        Assert.Contains("Log: " + Prefix + "Island overview ready. Initial distance " + IslandDistance().ToString("F0") + " m.", log);
    }

    [Fact]
    public void OverviewUpkeepResetsToTranslateAndFollowsMovesWithinTheIsland()
    {
        StartSpaceCenter();
        SpaceCenterCamera2 view = Object.FindObjectOfType<SpaceCenterCamera2>();
        Transform pivot = view.transform.parent;
        // Free mode plus the reset key must come back to Translate after one frame.
        view.mode = SpaceCenterCamera2.CameraMode.Free;
        Engine.PressKey(view.keyReset);
        Engine.Frame();
        Assert.Equal(SpaceCenterCamera2.CameraMode.Translate, view.mode);
        // Moving the camera to facility 1 and spoiling zoomInitial is undone on the next frame:
        // same pivot object, fitted zoom restored.
        view.transform.SetParent(PSystemSetup.Instance.SpaceCenterFacilities[1].facilityTransform, false);
        view.zoomInitial = 100f;
        Engine.Frame();
        Assert.Same(pivot, view.transform.parent);
        Assert.Equal(IslandDistance(), view.zoomInitial, 2);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OverviewReleasesTheCameraWhenMovedElsewhereOrDisabled(bool moveAway)
    {
        Layouts.NewGame();
        Layouts.SpaceCenter();
        SpaceCenterCamera2 view = Object.FindObjectOfType<SpaceCenterCamera2>();
        // Read before any frame runs, so these are the stock values the add-on must put back when
        // it lets go.
        float zoom = view.zoomInitial, max = view.zoomMax, radius = view.movementRadius;
        Layouts.Run(10);
        Transform pivot = view.transform.parent;
        Transform elsewhere = new GameObject("Elsewhere").transform;
        // One row moves the camera off the pivot keeping its world position, the other disables
        // the add-on; both must destroy the pivot.
        if (moveAway) view.transform.SetParent(elsewhere, true);
        else Object.FindObjectOfType<NomanisanHome>().enabled = false;
        Engine.Frame();
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see.
        Assert.True(pivot == null);
        // When the add-on is disabled the camera is left with no parent at all.
        Assert.Equal(moveAway ? elsewhere : null, view.transform.parent);
        Assert.Equal(new[] { zoom, max, radius }, new[] { view.zoomInitial, view.zoomMax, view.movementRadius });
    }

    [Fact]
    public void WaitingRetriesEightyTimesHalfASecondApartThenWarnsWithTheReason()
    {
        // The pad is never registered, so the add-on keeps waiting until it gives up.
        Layouts.NewGame(registerSites: false);
        Layouts.SpaceCenter();
        RunUntilLogged("Warning");
        // Assert.Single on the whole log proves the retries themselves log nothing.
        Assert.Equal("Warning: " + Prefix + "Automatic home selection skipped: required launch site is not registered: " + Pad +
                     ". Original KSC facilities are available.", Assert.Single(log));
        // 80 tries half a second apart make about 40 seconds of real time; the range brackets
        // that.
        Assert.InRange(Engine.RealTime, 39.5f, 42f);
    }

    /// <summary>
    /// Rows cover a folder outside the island, a path that climbs out and back in with .., a .mu
    /// extension and a missing model; all are refused, so the path must match as written, not after
    /// normalising.
    /// </summary>
    [Theory]
    [InlineData("Other/Models/Nomanisan_IslandTerrain")]
    [InlineData("NomanisanIsland/../NomanisanIsland/Models/Nomanisan_IslandTerrain")]
    [InlineData("NomanisanIsland/Models/Nomanisan_IslandTerrain.mu")]
    [InlineData("NomanisanIsland/Models/Missing")]
    public void RequiredModelMustBeALoadedModelUnderTheIslandFolder(string model)
    {
        Layouts.NewGame(GameDataWith(settings => settings.Replace("requiredModel = NomanisanIsland/Models/Nomanisan_IslandTerrain", "requiredModel = " + model)));
        Layouts.Editor(EditorFacility.VAB);
        RunUntilLogged("Warning");
        Assert.Contains("Warning: " + Prefix + "Automatic home selection skipped: required Nomanisan model is missing or has an invalid path: " +
                        model + ". Original KSC facilities are available.", log);
        // No launch site is selected when the model check fails.
        Assert.Null(LaunchSiteManager.getCurrentLaunchSite());
    }
}
