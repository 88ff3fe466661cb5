/*
 * Makes a configured island launch site the home site in the Space Center and craft editor scenes,
 * and frames the Space Center camera over the island. NomanisanHome's Start coroutine polls every
 * half second, up to 80 times. It reads the single NOMANISAN_HOME config node once, then calls
 * Apply until Apply succeeds. Each failed attempt records waitingReason, and that reason is logged
 * if the attempts run out. Apply reaches Kerbal Konstructs only through reflection members
 * resolved in ResolveApi, and sets default and current sites only where MayReplace allows. In the
 * Space Center, Apply hands the camera to an IslandOverview. That object snapshots the camera on
 * construction, reparents it in Frame, and restores what it still owns in Release, which
 * LateUpdate and OnDisable trigger.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.EveryScene, false)]
public sealed class NomanisanHome : MonoBehaviour
{
    const string Prefix = "[NomanisanIsland] ";
    /// <summary>
    /// Stays null until a poll finds both GameDatabase and a current game. Once set, later attempts
    /// skip re-reading the config.
    /// </summary>
    ConfigNode settings;
    string launchName, runwayName;
    /// <summary>
    /// Each flag defaults to true when its key is missing or cannot be parsed.
    /// </summary>
    bool setDefaults, selectOnEntry, focus, respectOtherSites;
    Type kkType, managerType, parametersType, cameraType;
    /// <summary>
    /// Every failing step overwrites this, so the final warning reports the most recent cause
    /// rather than the first one.
    /// </summary>
    string waitingReason = "Kerbal Konstructs is not ready";
    /// <summary>
    /// Non-null only after Frame has succeeded; LateUpdate checks it every frame.
    /// </summary>
    IslandOverview overview;
    const string TerrainModel = "NomanisanIsland/Models/Nomanisan_IslandTerrain";
    const string IslandGroup = "NomanisanIsland";

    /// <summary>
    /// bool.TryParse fails on a missing key (null) or on text such as "yes", so both of those yield
    /// the fallback.
    /// </summary>
    static bool ReadBool(ConfigNode node, string key, bool fallback)
    {
        bool value;
        return bool.TryParse(node.GetValue(key), out value) ? value : fallback;
    }

    IEnumerator Start()
    {
        // In any other scene the coroutine ends at once.
        if (HighLogic.LoadedScene != GameScenes.SPACECENTER && HighLogic.LoadedScene != GameScenes.EDITOR)
            yield break;
        // 80 attempts with half-second realtime waits give up after roughly 40 seconds.
        for (int attempt = 0; attempt < 80; attempt++)
        {
            if (GameDatabase.Instance != null && HighLogic.CurrentGame != null)
            {
                if (settings == null)
                {
                    var nodes = GameDatabase.Instance.GetConfigNodes("NOMANISAN_HOME");
                    // With no node the feature stays silently off. More than one node is treated
                    // as ambiguous.
                    if (nodes.Length == 0)
                        yield break;
                    if (nodes.Length != 1)
                    {
                        Debug.LogWarning(Prefix + "Expected exactly one NOMANISAN_HOME config; automatic selection is disabled.");
                        yield break;
                    }
                    settings = nodes[0];
                    // "enabled" defaults to false, so a node must opt in explicitly.
                    if (!ReadBool(settings, "enabled", false)) yield break;
                    launchName = settings.GetValue("launchSite") ?? "";
                    runwayName = settings.GetValue("runwaySite") ?? "";
                    setDefaults = ReadBool(settings, "setDefaultSites", true);
                    selectOnEntry = ReadBool(settings, "selectOnEditorEntry", true);
                    focus = ReadBool(settings, "focusSpaceCenter", true);
                    respectOtherSites = ReadBool(settings, "respectOtherSites", true);
                    // Here the code only checks that requiredModel entries exist; Apply validates
                    // each entry again on every attempt.
                    if (string.IsNullOrEmpty(launchName) || settings.GetValues("requiredModel").Length == 0)
                    {
                        Debug.LogWarning(Prefix + "A launchSite and explicit requiredModel entries are required; original sites retained.");
                        yield break;
                    }
                }
                // True ends polling. False, including an exception caught by AttemptApply, waits
                // for another half second.
                if (AttemptApply()) yield break;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Debug.LogWarning(Prefix + "Automatic home selection skipped: " + waitingReason + ". Original KSC facilities are available.");
    }

    bool AttemptApply()
    {
        try { return Apply(); }
        catch (Exception ex)
        {
            // Reflection Invoke wraps thrown exceptions in TargetInvocationException, so the inner
            // exception is unwrapped to name the real error. The exception is swallowed and the
            // attempt is simply retried.
            var cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            waitingReason = cause.GetType().Name + ": " + cause.Message;
            return false;
        }
    }

    bool Apply()
    {
        // Each model path must start with NomanisanIsland/, contain no "..", not end in .mu, and
        // already be loaded as a prefab.
        foreach (string model in settings.GetValues("requiredModel"))
        {
            if (string.IsNullOrEmpty(model) || !model.StartsWith("NomanisanIsland/", StringComparison.Ordinal) ||
                model.Contains("..") || model.EndsWith(".mu", StringComparison.OrdinalIgnoreCase) ||
                GameDatabase.Instance.GetModelPrefab(model) == null)
            {
                waitingReason = "required Nomanisan model is missing or has an invalid path: " + model;
                return false;
            }
        }
        if (!ResolveApi()) return false;
        // The static instance field is read with null; if it is null, the attempt retries and the
        // previous waitingReason is kept.
        var kk = kkType.GetField("instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);
        if (kk == null) return false;
        var site = GetOpenSite(launchName);
        if (site == null) return false;
        // runwaySite is optional. If it is named, though, it must pass GetOpenSite, or the whole
        // attempt waits.
        var runway = string.IsNullOrEmpty(runwayName) ? null : GetOpenSite(runwayName);
        if (!string.IsNullOrEmpty(runwayName) && runway == null) return false;
        var settingsInstance = parametersType
            .GetProperty("instance", BindingFlags.Public | BindingFlags.Static)
            .GetValue(null, null);
        if (settingsInstance == null)
        {
            waitingReason = "Kerbal Konstructs per-game settings are not initialized";
            return false;
        }

        if (HighLogic.LoadedScene == GameScenes.EDITOR && EditorLogic.fetch == null)
        {
            waitingReason = "the craft editor is not initialized";
            return false;
        }
        // Defaults are written before the current site is checked, so they can change even when
        // the user's current selection is kept.
        if (setDefaults)
        {
            SetDefault(kk, "defaultVABlaunchsite", launchName);
            if (runway != null) SetDefault(kk, "defaultSPHlaunchsite", runwayName);
        }
        string current = (string)managerType.GetMethod("getCurrentLaunchSite",
            BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        // Returning true stops polling, so a kept user-chosen site stays untouched for the rest of
        // this scene.
        if (!MayReplace(current))
        {
            Debug.Log(Prefix + "Kept the user's selected launch site: " + current);
            return true;
        }
        if (HighLogic.LoadedScene == GameScenes.EDITOR)
        {
            if (selectOnEntry)
            {
                // The SPH gets the runway and the VAB gets the launch site. In the SPH with no
                // runway configured, nothing is selected, but the attempt still counts as done.
                object editorSite = EditorDriver.editorFacility == EditorFacility.SPH ? runway : site;
                if (editorSite != null)
                {
                    managerType.GetMethod("setLaunchSite", BindingFlags.Public | BindingFlags.Static)
                        .Invoke(null, new[] { editorSite });
                    Debug.Log(Prefix + "Selected launch site for " + EditorDriver.editorFacility + ".");
                }
            }
            // The editor path ends here; camera framing happens only in the Space Center.
            return true;
        }

        if (focus)
        {
            // The runway is focused only when it is configured and currently selected. For
            // example, if current is "Runway" and runwayName differs, the launch site is focused.
            object target = runway != null && current == runwayName ? runway : site;
            string targetName = target == runway ? runwayName : launchName;
            Transform root = FindGroup(targetName);
            SpaceCenterCamera2 view = FindObjectOfType<SpaceCenterCamera2>();
            Camera mainCamera = FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera;
            CelestialBody home = FlightGlobals.GetHomeBody();
            // If any piece is not ready (the group transform, an active camera, aspect above 0,
            // field of view strictly between 0 and 179, or the home PQS), the attempt returns
            // false to retry.
            if (root == null || view == null || !view.isActiveAndEnabled || view.GetCameraTransform() == null ||
                mainCamera == null || mainCamera.aspect <= 0f || mainCamera.fieldOfView <= 0f || mainCamera.fieldOfView >= 179f ||
                home == null || home.pqsController == null)
            {
                waitingReason = "waiting for the island group and the initialized Space Center camera";
                return false;
            }
            var model = GameDatabase.Instance.GetModelPrefab(TerrainModel);
            if (model == null) { waitingReason = "the island terrain is unavailable"; return false; }
            // Zero width or depth means the model has no meshes, because Measure then returns
            // default bounds.
            var terrain = IslandOverview.Measure(model);
            if (terrain.size.x <= 0f || terrain.size.z <= 0f) { waitingReason = "the island terrain bounds are unavailable"; return false; }
            // The constructor snapshots the camera before anything changes it, so Release has the
            // values to restore.
            var candidate = new IslandOverview(view, root, terrain);
            try
            {
                parametersType.GetField("focusLastLaunchSite", BindingFlags.Public | BindingFlags.Instance)
                    .SetValue(settingsInstance, true);
                kkType.GetField("lastLaunchSiteUsed", BindingFlags.Public | BindingFlags.Instance).SetValue(kk, targetName);
                // Frame runs after SetSpaceCenterCam, so its parenting and zoom values are the
                // last ones written to the camera.
                cameraType.GetMethod("SetSpaceCenterCam", BindingFlags.Public | BindingFlags.Static).Invoke(null, new[] { target });
                candidate.Frame(mainCamera, home.pqsController);
                kkType.GetMethod("UpdateCache", BindingFlags.Instance | BindingFlags.Public).Invoke(kk, null);
                overview = candidate;
            }
            catch { candidate.Release(); throw; }
            Debug.Log(Prefix + "Island overview ready. Initial distance " + view.GetZoom().ToString("F0") + " m.");
        }
        return true;
    }

    /// <summary>
    /// Walks up from the named facility's transform to the nearest ancestor named IslandGroup.
    /// Returns null if the site is absent or lies outside that group.
    /// </summary>
    static Transform FindGroup(string siteName)
    {
        foreach (var site in PSystemSetup.Instance.SpaceCenterFacilities)
            if (site.facilityName == siteName)
                for (Transform current = site.facilityTransform; current != null; current = current.parent)
                    if (current.name == IslandGroup) return current;
        return null;
    }

    void LateUpdate()
    {
        // Once StillOwnsView reports false (objects destroyed, or the camera moved outside the
        // island group), the camera state is restored and the overview dropped.
        if (overview != null && !overview.StillOwnsView()) ReleaseOverview();
    }

    void ReleaseOverview()
    {
        // Returns at once when there is no overview, so the LateUpdate and OnDisable calls cannot
        // release twice.
        if (overview == null) return;
        overview.Release();
        overview = null;
    }

    void OnDisable()
    {
        ReleaseOverview();
    }

    /// <summary>
    /// Writes the named public instance field only when its current value passes MayReplace.
    /// </summary>
    void SetDefault(object kk, string fieldName, string name)
    {
        var field = kkType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
        string value = field.GetValue(kk) as string;
        if (MayReplace(value)) field.SetValue(kk, name);
    }

    /// <summary>
    /// With respectOtherSites off, this is always true. Otherwise only empty values, LaunchPad,
    /// Runway, KSC, or this config's own sites are replaceable; "MyCustomPad", for example, is
    /// kept.
    /// </summary>
    bool MayReplace(string value)
    {
        return !respectOtherSites || string.IsNullOrEmpty(value) || value == "LaunchPad" ||
               value == "Runway" || value == "KSC" || value == launchName ||
               (!string.IsNullOrEmpty(runwayName) && value == runwayName);
    }

    /// <summary>
    /// A site must pass three gates: registered with Kerbal Konstructs, open, and backed by a KSP
    /// facility that has a transform and at least one spawn point. The returned value is the Kerbal
    /// Konstructs site object.
    /// </summary>
    object GetOpenSite(string name)
    {
        bool exists = (bool)managerType.GetMethod("checkLaunchSiteExists",
            BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { name });
        if (!exists)
        {
            waitingReason = "required launch site is not registered: " + name;
            return null;
        }
        object site = managerType.GetMethod("GetLaunchSiteByName",
            BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { name });
        if (site == null || !(bool)site.GetType().GetProperty("isOpen").GetValue(site, null))
        {
            waitingReason = "required launch site is closed or unavailable: " + name;
            return null;
        }
        // This path returns null without updating waitingReason.
        if (PSystemSetup.Instance == null || PSystemSetup.Instance.SpaceCenterFacilities == null) return null;
        foreach (var facility in PSystemSetup.Instance.SpaceCenterFacilities)
        {
            if (facility.facilityName == name && facility.facilityTransform != null &&
                facility.spawnPoints != null && facility.spawnPoints.Length > 0)
                return site;
        }
        waitingReason = "KSP did not register a usable spawn for " + name;
        return null;
    }

    /// <summary>
    /// Scans the loaded assemblies only until the main type is found, and takes the other three
    /// types from that same assembly. Types are cached, but every call re-verifies the members.
    /// </summary>
    bool ResolveApi()
    {
        if (kkType == null)
        {
            foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = candidate.GetType("KerbalKonstructs.KerbalKonstructs", false);
                if (found == null) continue;
                kkType = found;
                managerType = candidate.GetType("KerbalKonstructs.Core.LaunchSiteManager", false);
                parametersType = candidate.GetType("KerbalKonstructs.Core.KKCustomParameters0", false);
                cameraType = candidate.GetType("KerbalKonstructs.Core.CameraController", false);
                break;
            }
        }
        if (kkType == null || managerType == null || parametersType == null || cameraType == null)
        {
            waitingReason = "compatible Kerbal Konstructs APIs were not found";
            return false;
        }
        // Both Static and Instance flags are passed because "instance" is static while the other
        // three fields are instance fields.
        foreach (string field in new[] { "instance", "defaultVABlaunchsite", "defaultSPHlaunchsite", "lastLaunchSiteUsed" })
            if (kkType.GetField(field, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance) == null)
            { waitingReason = "unsupported Kerbal Konstructs API: " + field; return false; }
        foreach (string method in new[] { "getCurrentLaunchSite", "checkLaunchSiteExists", "GetLaunchSiteByName", "setLaunchSite" })
            if (managerType.GetMethod(method, BindingFlags.Public | BindingFlags.Static) == null)
            { waitingReason = "unsupported Kerbal Konstructs API: " + method; return false; }
        if (kkType.GetMethod("UpdateCache", BindingFlags.Public | BindingFlags.Instance) == null ||
            parametersType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static) == null ||
            parametersType.GetField("focusLastLaunchSite", BindingFlags.Public | BindingFlags.Instance) == null ||
            cameraType.GetMethod("SetSpaceCenterCam", BindingFlags.Public | BindingFlags.Static) == null)
        { waitingReason = "unsupported Kerbal Konstructs settings or camera API"; return false; }
        return true;
    }
}

/// <summary>
/// Owns one takeover of the Space Center camera: the constructor snapshots it, Frame computes and
/// applies the view, StillOwnsView polices it each frame, and Release restores it.
/// </summary>
internal sealed class IslandOverview
{
    /// <summary>
    /// A non-public field fetched by reflection. When it is null, every step that touches it is
    /// skipped.
    /// </summary>
    static readonly FieldInfo InitialTransform = typeof(SpaceCenterCamera2).GetField("initialPosition",
        BindingFlags.NonPublic | BindingFlags.Instance);
    /// <summary>
    /// Fill is the share of the view the island spans, Pitch is the elevation in degrees, and
    /// NominalAltitude is added to the surface height when placing the pivot.
    /// </summary>
    const float Fill = 0.84f, Pitch = 24f, NominalAltitude = 10f;
    readonly SpaceCenterCamera2 camera;
    readonly Transform group;
    readonly Transform originalParent, originalInitial;
    readonly string oldName;
    readonly float oldStart, oldMax, oldSpeed, oldRadius, oldAltitude, oldPitch, oldHeading;
    readonly SpaceCenterCamera2.CameraMode oldMode;
    readonly Bounds terrain;
    Transform anchor;
    /// <summary>
    /// Computed in Frame. Release compares the camera's values against these to tell whether
    /// something else has changed them.
    /// </summary>
    float distance, limit, speed, radius;
    bool applied;

    internal IslandOverview(SpaceCenterCamera2 camera, Transform group, Bounds terrain)
    {
        this.camera = camera;
        this.group = group;
        this.terrain = terrain;
        originalParent = camera.transform.parent;
        originalInitial = InitialTransform == null ? null : InitialTransform.GetValue(camera) as Transform;
        oldName = camera.initialPositionTransformName;
        oldStart = camera.zoomInitial;
        oldMax = camera.zoomMax;
        oldSpeed = camera.zoomSpeed;
        oldRadius = camera.movementRadius;
        oldAltitude = camera.altitudeInitial;
        oldPitch = camera.elevationInitial;
        oldHeading = camera.rotationInitial;
        oldMode = camera.mode;
    }

    /// <summary>
    /// Transforms the 8 corners of each mesh's local bounds into the model root's space and grows
    /// an axis-aligned box around them. Inactive children are included. With no meshes, the result
    /// is zero-size default bounds.
    /// </summary>
    internal static Bounds Measure(GameObject model)
    {
        var result = default(Bounds);
        bool seeded = false;
        foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null) continue;
            Bounds box = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 point = model.transform.InverseTransformPoint(filter.transform.TransformPoint(Corner(box, i)));
                // Seeding from the first corner keeps the default bounds, centred at the origin,
                // out of the result.
                if (!seeded) { result = new Bounds(point, Vector3.zero); seeded = true; }
                else result.Encapsulate(point);
            }
        }
        return result;
    }

    /// <summary>
    /// Bit 0 picks x, bit 1 picks y and bit 2 picks z, using min for 0 and max for 1. For example,
    /// index 5 (binary 101) gives (max.x, min.y, max.z).
    /// </summary>
    static Vector3 Corner(Bounds box, int index)
    {
        Vector3 min = box.min, max = box.max;
        return new Vector3((index & 1) == 0 ? min.x : max.x, (index & 2) == 0 ? min.y : max.y, (index & 4) == 0 ? min.z : max.z);
    }

    /// <summary>
    /// Rotates each corner offset into a frame pitched by Pitch. It then takes the smallest
    /// distance d with |x| ≤ halfWidth·(d+z) and |y| ≤ halfHeight·(d+z), which is
    /// max(|x|/halfWidth, |y|/halfHeight) − z. Example: with a 60° field of view and 16:9 aspect,
    /// halfWidth ≈ 0.862, so a corner at x=1000, y=0, z=0 needs about 1160.
    /// </summary>
    internal static float FitDistance(Bounds box, float fov, float aspect)
    {
        float halfHeight = Mathf.Tan(0.5f * fov * Mathf.Deg2Rad) * Fill, halfWidth = halfHeight * aspect;
        var inverse = Quaternion.Inverse(Quaternion.Euler(Pitch, 0f, 0f));
        float result = 0f;
        for (int i = 0; i < 8; i++)
        {
            Vector3 offset = inverse * (Corner(box, i) - box.center);
            result = Mathf.Max(result, Mathf.Max(Mathf.Abs(offset.x) / halfWidth, Mathf.Abs(offset.y) / halfHeight) - offset.z);
        }
        return result;
    }

    internal void Frame(Camera mainCamera, PQS pqs)
    {
        distance = FitDistance(terrain, mainCamera.fieldOfView, mainCamera.aspect);
        // Limit, speed and radius never drop below the camera's old values. For example, a
        // distance of 1160 gives a zoom limit of at least 2320 and a speed of at least 139.
        limit = Mathf.Max(oldMax, distance * 2f);
        speed = Mathf.Max(oldSpeed, distance * 0.12f);
        radius = Mathf.Max(oldRadius, Mathf.Max(terrain.extents.x, terrain.extents.z));
        // The focus is one unit above the terrain centre, in the group's local space.
        Vector3 focus = terrain.center + Vector3.up;
        Vector3 probe = group.TransformPoint(new Vector3(focus.x, 0f, focus.z));
        // The probe sits on the group plane under the focus, and the PQS surface distance at that
        // point minus the planet radius gives height.
        float height = (float)(pqs.GetSurfaceHeight(pqs.transform.InverseTransformPoint(probe)) - pqs.radius);
        var pivot = new GameObject("NomanisanOverviewPivot");
        anchor = pivot.transform;
        anchor.SetParent(group, false);
        // The pivot is placed height + NominalAltitude below the focus; a height of 40, for
        // example, puts it 50 units down.
        anchor.localPosition = focus - Vector3.up * (height + NominalAltitude);
        Apply();
    }

    void Apply()
    {
        // The flag is set first, so Release restores the camera even if a later line throws.
        applied = true;
        camera.transform.SetParent(anchor, false);
        // The camera reads this name as a path to its initial transform, given here as
        // group/anchor.
        camera.initialPositionTransformName = group.name + "/" + anchor.name;
        if (InitialTransform != null) InitialTransform.SetValue(camera, anchor);
        camera.mode = SpaceCenterCamera2.CameraMode.Translate;
        camera.rotationInitial = 0f;
        camera.elevationInitial = Pitch;
        camera.altitudeInitial = NominalAltitude;
        camera.zoomInitial = distance;
        camera.zoomMax = limit;
        camera.zoomSpeed = speed;
        camera.movementRadius = radius;
        camera.ResetCamera();
    }

    /// <summary>
    /// If the camera's parent is still the anchor, the view is owned, and a reset key press while
    /// camera controls are unlocked returns it to Translate mode. If the parent is elsewhere inside
    /// the group, the settings are reapplied. Any other parent gives up ownership.
    /// </summary>
    internal bool StillOwnsView()
    {
        // Unity objects that have been destroyed compare equal to null here.
        if (camera == null || group == null || anchor == null) return false;
        Transform current = camera.transform.parent;
        if (current == anchor)
        {
            if (camera.isActiveAndEnabled && Input.GetKeyDown(camera.keyReset) && InputLockManager.IsUnlocked(ControlTypes.CAMERACONTROLS))
            {
                camera.mode = SpaceCenterCamera2.CameraMode.Translate;
                camera.ResetCamera();
            }
            return true;
        }
        if (current != null && (current == group || current.IsChildOf(group)))
        {
            Apply();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each value is restored only if it still equals what Apply set, so changes made by others
    /// survive. Parenting, name, altitude, heading and mode are restored only while the camera
    /// still hangs under the anchor.
    /// </summary>
    internal void Release()
    {
        if (applied && camera != null)
        {
            bool ours = anchor != null && camera.transform.parent == anchor;
            // Checked before restoring anything, because a camera still at the fitted zoom needs a
            // reset to show the old view.
            bool shown = Mathf.Approximately(camera.GetZoom(), distance);
            if (Mathf.Approximately(camera.zoomInitial, distance)) camera.zoomInitial = oldStart;
            if (Mathf.Approximately(camera.zoomMax, limit)) camera.zoomMax = oldMax;
            if (Mathf.Approximately(camera.zoomSpeed, speed)) camera.zoomSpeed = oldSpeed;
            if (Mathf.Approximately(camera.movementRadius, radius)) camera.movementRadius = oldRadius;
            if (Mathf.Approximately(camera.elevationInitial, Pitch)) camera.elevationInitial = oldPitch;
            if (ours)
            {
                // Keeping the world position avoids a visible jump when the camera is detached.
                camera.transform.SetParent(originalParent, true);
                camera.initialPositionTransformName = oldName;
                camera.altitudeInitial = oldAltitude;
                camera.rotationInitial = oldHeading;
                camera.mode = oldMode;
            }
            // The private initial transform must not keep pointing at the anchor that is about to
            // be destroyed. It gets the original transform if the camera is still ours, otherwise
            // the camera's current parent.
            if (InitialTransform != null && InitialTransform.GetValue(camera) as Transform == anchor)
                InitialTransform.SetValue(camera, ours ? originalInitial : camera.transform.parent);
            if (ours || shown) camera.ResetCamera();
        }
        // After the first Release, a second call finds applied false and anchor null, so it
        // changes nothing.
        if (anchor != null) UnityEngine.Object.Destroy(anchor.gameObject);
        applied = false;
        anchor = null;
    }
}
