/*
 * Picks a configured Kerbal Konstructs launch site, plus an optional runway site, as the home site
 * in the space-center and editor scenes, and can point the space-center camera at it. Start reads
 * the single NOMANISAN_HOME config node once, then calls AttemptApply every half second until
 * Apply succeeds or the attempts run out. Apply checks the required models, finds the Kerbal
 * Konstructs API by reflection and checks that each site is open and has a spawn point. Only then
 * does it set defaults, the editor selection or the camera focus. Failed checks leave a message in
 * waitingReason, which is logged once if every attempt fails.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// A new instance starts on every scene load, and Start returns at once outside the space-center
/// and editor scenes.
/// </summary>
[KSPAddon(KSPAddon.Startup.EveryScene, false)]
public sealed class NomanisanHome : MonoBehaviour {
    private const string Prefix = "[NomanisanIsland] ";

    private ConfigNode settings;
    private string launchName, runwayName;
    private bool setDefaults, selectOnEntry, focus, respectOtherSites;
    private Type kkType, managerType, parametersType, cameraType;
    /// <summary>
    /// Holds the last reason Apply could not finish. Some failures return false without setting it,
    /// so the message can come from an earlier attempt or be this initial text.
    /// </summary>
    private string waitingReason = "Kerbal Konstructs is not ready";

    /// <summary>
    /// Returns the fallback when the key is missing or its value does not parse as a bool;
    /// bool.TryParse ignores letter case.
    /// </summary>
    private static bool ReadBool(ConfigNode node, string key, bool fallback) {
        bool value; return bool.TryParse(node.GetValue(key), out value) ? value : fallback;
    }

    private IEnumerator Start() {
        if (HighLogic.LoadedScene != GameScenes.SPACECENTER && HighLogic.LoadedScene != GameScenes.EDITOR) yield break;
        // Eighty tries with half-second realtime waits give about forty seconds, and the game's
        // time scale does not affect the wait.
        for (int attempt = 0; attempt < 80; attempt++) {
            if (GameDatabase.Instance != null && HighLogic.CurrentGame != null) {
                // The config is read only on the first ready pass; later passes go straight to
                // AttemptApply.
                if (settings == null) {
                    ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("NOMANISAN_HOME");
                    if (nodes.Length == 0) yield break;
                    // No config node stops quietly, while two or more log a warning and stop.
                    if (nodes.Length != 1) { Debug.LogWarning(Prefix + "Expected exactly one NOMANISAN_HOME config; automatic selection is disabled."); yield break; }
                    settings = nodes[0];
                    if (!ReadBool(settings, "enabled", false)) yield break;
                    launchName = settings.GetValue("launchSite") ?? "";
                    runwayName = settings.GetValue("runwaySite") ?? "";
                    setDefaults = ReadBool(settings, "setDefaultSites", true);
                    selectOnEntry = ReadBool(settings, "selectOnEditorEntry", true);
                    focus = ReadBool(settings, "focusSpaceCenter", true);
                    respectOtherSites = ReadBool(settings, "respectOtherSites", true);
                    // The runway site is optional, but a launch site and at least one
                    // requiredModel entry are needed.
                    if (String.IsNullOrEmpty(launchName) || settings.GetValues("requiredModel").Length == 0) {
                        Debug.LogWarning(Prefix + "A launchSite and explicit requiredModel entries are required; original sites retained.");
                        yield break;
                    }
                }
                // True ends the coroutine; false falls through to the wait and another try.
                if (AttemptApply()) yield break;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Debug.LogWarning(Prefix + "Automatic home selection skipped: " + waitingReason + ". Original KSC facilities are available.");
    }

    private bool AttemptApply() {
        // Exceptions thrown through reflection Invoke arrive wrapped in TargetInvocationException,
        // so the inner exception is reported instead. Any exception counts as not ready yet and
        // leads to a retry.
        try { return Apply(); }
        catch (Exception ex) { Exception real = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex; waitingReason = real.GetType().Name + ": " + real.Message; return false; }
    }

    private bool Apply() {
        foreach (string model in settings.GetValues("requiredModel")) {
            // Each model must be a GameDatabase model URL under "NomanisanIsland/", without "..",
            // without the ".mu" extension, and already loaded. For example, "NomanisanIsland/Pad"
            // passes if loaded, but "NomanisanIsland/Pad.mu" fails.
            if (String.IsNullOrEmpty(model) || !model.StartsWith("NomanisanIsland/", StringComparison.Ordinal) || model.Contains("..") || model.EndsWith(".mu", StringComparison.OrdinalIgnoreCase) || GameDatabase.Instance.GetModelPrefab(model) == null) {
                waitingReason = "required Nomanisan model is missing or has an invalid path: " + model; return false;
            }
        }
        if (!ResolveApi()) return false;
        object kk = kkType.GetField("instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);
        if (kk == null) return false;
        object primary = GetOpenSite(launchName); if (primary == null) return false;
        // If a runway name is configured but that site is unusable, the whole apply waits; it does
        // not go on without the runway.
        object runway = String.IsNullOrEmpty(runwayName) ? null : GetOpenSite(runwayName);
        if (!String.IsNullOrEmpty(runwayName) && runway == null) return false;
        object parameters = parametersType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
        if (parameters == null) { waitingReason = "Kerbal Konstructs per-game settings are not initialized"; return false; }
        // Waits for the editor and, when focusing, for the space-center camera, so the later steps
        // have objects to act on.
        if (HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch == null) { waitingReason = "the craft editor is not initialized"; return false; }
        if (HighLogic.LoadedScene == GameScenes.SPACECENTER && focus && Resources.FindObjectsOfTypeAll<SpaceCenterCamera2>().Length == 0) { waitingReason = "the space-center camera is not initialized"; return false; }

        // Defaults are written before the selection check, so they change even when the user's
        // current selection is kept.
        if (setDefaults) {
            SetDefault(kk, "defaultVABlaunchsite", launchName);
            if (runway != null) SetDefault(kk, "defaultSPHlaunchsite", runwayName);
        }
        string selected = (string)managerType.GetMethod("getCurrentLaunchSite", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        // Returning true here ends the retries, leaving the other site selected.
        if (!MayReplace(selected)) { Debug.Log(Prefix + "Kept the user's selected launch site: " + selected); return true; }
        if (HighLogic.LoadedScene == GameScenes.EDITOR) {
            if (selectOnEntry) {
                // The SPH gets the runway site and other facilities get the launch site. In the
                // SPH with no runway configured, nothing is selected, but Apply still returns
                // true.
                object site = EditorDriver.editorFacility == EditorFacility.SPH ? runway : primary;
                if (site != null) { managerType.GetMethod("setLaunchSite", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { site }); Debug.Log(Prefix + "Selected launch site for " + EditorDriver.editorFacility + "."); }
            }
            return true;
        }
        if (focus) {
            // Focuses the runway only when it is the current selection. For example, a current
            // selection of stock "Runway" still focuses the primary site.
            object target = runway != null && selected == runwayName ? runway : primary;
            string siteName = target == runway ? runwayName : launchName;
            // Sets the focus flag and the last-used site name before moving the camera and
            // refreshing the cache.
            parametersType.GetField("focusLastLaunchSite", BindingFlags.Public | BindingFlags.Instance).SetValue(parameters, true);
            kkType.GetField("lastLaunchSiteUsed", BindingFlags.Public | BindingFlags.Instance).SetValue(kk, siteName);
            cameraType.GetMethod("SetSpaceCenterCam", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { target });
            kkType.GetMethod("UpdateCache", BindingFlags.Public | BindingFlags.Instance).Invoke(kk, null);
            Debug.Log(Prefix + "Focused Nomanisan Island. Native facility access and stock facility objects are preserved.");
        }
        return true;
    }

    private void SetDefault(object kk, string fieldName, string name) {
        FieldInfo field = kkType.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
        string current = field.GetValue(kk) as string; if (MayReplace(current)) field.SetValue(kk, name);
    }

    /// <summary>
    /// True when respectOtherSites is off, the value is empty, the value is a stock name
    /// ("LaunchPad", "Runway", "KSC"), or it is one of the configured names. For example,
    /// "OtherPad" with respectOtherSites on gives false.
    /// </summary>
    private bool MayReplace(string value) { return !respectOtherSites || String.IsNullOrEmpty(value) || value == "LaunchPad" || value == "Runway" || value == "KSC" || value == launchName || (!String.IsNullOrEmpty(runwayName) && value == runwayName); }

    /// <summary>
    /// Returns the site only when it passes three checks: Kerbal Konstructs has it registered, it
    /// is open, and KSP lists a space-center facility with the same name that has a transform and
    /// at least one spawn point.
    /// </summary>
    private object GetOpenSite(string name) {
        bool exists = (bool)managerType.GetMethod("checkLaunchSiteExists", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { name });
        if (!exists) { waitingReason = "required launch site is not registered: " + name; return null; }
        object site = managerType.GetMethod("GetLaunchSiteByName", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { name });
        if (site == null || !(bool)site.GetType().GetProperty("isOpen").GetValue(site, null)) { waitingReason = "required launch site is closed or unavailable: " + name; return null; }
        // Returns without a waitingReason when the planet system is not set up yet.
        if (PSystemSetup.Instance == null || PSystemSetup.Instance.SpaceCenterFacilities == null) return null;
        foreach (PSystemSetup.SpaceCenterFacility facility in PSystemSetup.Instance.SpaceCenterFacilities) {
            if (facility.facilityName == name && facility.facilityTransform != null && facility.spawnPoints != null && facility.spawnPoints.Length > 0) return site;
        }
        waitingReason = "KSP did not register a usable spawn for " + name; return null;
    }

    /// <summary>
    /// Looks up the four types once, all from the same assembly, and caches them. Each call then
    /// checks every member that Apply uses, so an incompatible version fails with a message rather
    /// than a later NullReferenceException.
    /// </summary>
    private bool ResolveApi() {
        if (kkType == null) {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type candidate = assembly.GetType("KerbalKonstructs.KerbalKonstructs", false);
                if (candidate != null) { kkType = candidate; managerType = assembly.GetType("KerbalKonstructs.Core.LaunchSiteManager", false); parametersType = assembly.GetType("KerbalKonstructs.Core.KKCustomParameters0", false); cameraType = assembly.GetType("KerbalKonstructs.Core.CameraController", false); break; }
            }
        }
        if (kkType == null || managerType == null || parametersType == null || cameraType == null) { waitingReason = "compatible Kerbal Konstructs APIs were not found"; return false; }
        string[] fields = new string[] { "instance", "defaultVABlaunchsite", "defaultSPHlaunchsite", "lastLaunchSiteUsed" };
        // Static and instance flags are combined because "instance" is static while the other
        // three fields are instance fields.
        foreach (string field in fields) if (kkType.GetField(field, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) == null) { waitingReason = "unsupported Kerbal Konstructs API: " + field; return false; }
        string[] methods = new string[] { "getCurrentLaunchSite", "checkLaunchSiteExists", "GetLaunchSiteByName", "setLaunchSite" };
        foreach (string method in methods) if (managerType.GetMethod(method, BindingFlags.Public | BindingFlags.Static) == null) { waitingReason = "unsupported Kerbal Konstructs API: " + method; return false; }
        if (kkType.GetMethod("UpdateCache", BindingFlags.Public | BindingFlags.Instance) == null || parametersType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static) == null || parametersType.GetField("focusLastLaunchSite", BindingFlags.Public | BindingFlags.Instance) == null || cameraType.GetMethod("SetSpaceCenterCam", BindingFlags.Public | BindingFlags.Static) == null) { waitingReason = "unsupported Kerbal Konstructs settings or camera API"; return false; }
        return true;
    }
}
