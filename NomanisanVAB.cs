/*
 * When a single NOMANISAN_HOME config node has enabled set to true, this addon draws a factory
 * model as the VAB editor interior and, in the Space Center, adds a toolbar button that opens the
 * VAB. In the editor, Start loads the models and the NOMANISAN_FACTORY profile and sets ready.
 * RefreshRoom, called from every LateUpdate, then builds or rebuilds one parented room sized from
 * the editor's build bounds. MaskStock hides the stock interior through StockVabScenery and swaps
 * the reflection cubemap through FactoryReflection. It runs each frame and just before the editor
 * camera culls. Leaving the VAB, an exception or OnDisable removes the room and undoes those
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Upgradeables;
using UnityEngine;
using UnityEngine.SceneManagement;
using KSP.UI.Screens;

/// <summary>
/// With once set to false, a new instance is created on every scene load. Awake records whether
/// this is the editor, so other scenes mostly exit early.
/// </summary>
[KSPAddon(KSPAddon.Startup.EveryScene, false)]
public sealed class NomanisanVAB : MonoBehaviour
{
    // Model assets under GameData/NomanisanIsland/Models/.
    const string FactoryPath = "NomanisanIsland/Models/Nomanisan_HiddenVAB";
    const string StagesPath = "NomanisanIsland/Models/Nomanisan_StageFloor";
    const string AccessPath = "NomanisanIsland/Models/Nomanisan_ServiceApron";
    // Toolbar icon.
    const string IconPath = "NomanisanIsland/UI/IslandVAB";

    /// <summary>
    /// Both helpers outlive individual rooms, so what they hid or replaced can still be restored
    /// after RemoveRoom.
    /// </summary>
    readonly StockVabScenery stock = new StockVabScenery();
    readonly FactoryReflection reflection = new FactoryReflection();
    // Cutaway silhouette: one [z, left, right, bottom, top] row per cross section.
    readonly List<float[]> slices = new List<float[]>();
    // Roof/wall renderers that are hidden whenever the free camera leaves the rock.
    readonly HashSet<string> cutawayNames = new HashSet<string>();
    readonly List<Renderer> cutaway = new List<Renderer>();

    ApplicationLauncherButton button;
    /// <summary>
    /// Only the factory and berth models are required; the access model is optional.
    /// </summary>
    GameObject buildingPrefab, stagesPrefab, accessPrefab;
    // The factory, stages and shell are one parented GameObject. Its world transform places all parts.
    GameObject room, connector;
    /// <summary>
    /// The EditorBounds instance the room was sized for; a different instance forces a rebuild.
    /// </summary>
    EditorBounds currentBounds;
    /// <summary>
    /// Local x, y, z and heading for the access model, or null when the profile value is missing or
    /// malformed.
    /// </summary>
    float[] accessPlacement;
    /// <summary>
    /// ready is set only after the models load and is cleared for good on a construction failure;
    /// outside caches the last cutaway state.
    /// </summary>
    bool editor, ready, outside;

    void Awake() { editor = HighLogic.LoadedScene == GameScenes.EDITOR; }

    void OnEnable()
    {
        if (!editor)
            return;
        SceneManager.sceneLoaded += OnSceneLoaded;
        Camera.onPreCull += BeforeCamera;
        // On the first enable ready is still false and Start does this work; later re-enables
        // rebuild at once.
        if (ready) {
            RefreshRoom();
            MaskStock();
        }
    }

    System.Collections.IEnumerator Start()
    {
        if (!editor && HighLogic.LoadedScene != GameScenes.SPACECENTER)
            yield break;
        while (GameDatabase.Instance == null) yield return null;
        ConfigNode[] settings = GameDatabase.Instance.GetConfigNodes("NOMANISAN_HOME");
        bool enabled;
        // The addon stays inert unless there is exactly one node and its value parses, e.g. "True"
        // or "true"; "yes" fails and ends the coroutine.
        if (settings.Length != 1 || !bool.TryParse(settings[0].GetValue("enabled"), out enabled) || !enabled)
            yield break;

        if (editor) {
            buildingPrefab = GameDatabase.Instance.GetModelPrefab(FactoryPath);
            stagesPrefab = GameDatabase.Instance.GetModelPrefab(StagesPath);
            accessPrefab = GameDatabase.Instance.GetModelPrefab(AccessPath);
            if (buildingPrefab == null || stagesPrefab == null) {
                Debug.LogError("[NomanisanIsland] Missing factory or rocket-berth model. Reinstall the full Nomanisan Island release.");
                yield break;
            }
            ReadProfile();
            ready = true;
            RefreshRoom();
            MaskStock();
            yield break;
        }

        while (!ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) yield return null;
        Texture icon = GameDatabase.Instance.GetTexture(IconPath, false);
        if (icon == null) yield break;
        button = ApplicationLauncher.Instance.AddModApplication(EnterVab, null, null, null, null, null,
            ApplicationLauncher.AppScenes.SPACECENTER, icon);
    }

    /// <summary>
    /// SetFalse(false) resets the toggle without invoking callbacks. FindObjectsOfTypeAll also
    /// returns assets, so only a building in a valid scene that is active and enabled is clicked.
    /// </summary>
    void EnterVab()
    {
        if (button != null)
            button.SetFalse(false);
        foreach (VehicleAssemblyBuilding building in Resources.FindObjectsOfTypeAll<VehicleAssemblyBuilding>())
            if (building.gameObject.scene.IsValid() && building.isActiveAndEnabled) {
                building.OnLeftClick();
                return;
            }
        ScreenMessages.PostScreenMessage(
            "Open the Vehicle Assembly Building from the facility list to enter the rocket factory.", 5f,
            ScreenMessageStyle.UPPER_LEFT);
    }

    /// <summary>
    /// Without exactly one profile node, accessPlacement stays null and slices stays empty, so
    /// InsideRock always reports inside and the roof is never cut away.
    /// </summary>
    void ReadProfile()
    {
        ConfigNode[] profiles = GameDatabase.Instance.GetConfigNodes("NOMANISAN_FACTORY");
        if (profiles.Length != 1) return;
        ConfigNode profile = profiles[0];
        accessPlacement = Numbers(profile.GetValue("accessPlacement"), 4);
        foreach (string name in profile.GetValues("cutawayRenderer"))
            cutawayNames.Add(name);
        foreach (string line in profile.GetValues("cameraSlice")) {
            float[] row = Numbers(line, 5);
            // Rows with left >= right or bottom >= top are dropped, e.g. "0,5,-5,0,10".
            if (row != null && row[1] < row[2] && row[3] < row[4])
                slices.Add(row);
        }
        // Sorting by z makes consecutive rows bracket a z range, which InsideRock relies on.
        slices.Sort((a, b) => a[0].CompareTo(b[0]));
    }

    /// <summary>
    /// Needs exactly count comma-separated finite invariant-culture floats, e.g. "1.5,0,2,90" with
    /// count 4. A missing, extra, NaN or infinite entry returns null.
    /// </summary>
    static float[] Numbers(string line, int count)
    {
        if (string.IsNullOrEmpty(line)) return null;
        string[] parts = line.Split(',');
        if (parts.Length != count) return null;
        float[] result = new float[count];
        for (int i = 0; i < count; i++) {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])
                || float.IsNaN(result[i]) || float.IsInfinity(result[i]))
                return null;
        }
        return result;
    }

    static GameObject Place(GameObject prefab, Transform parent, string name, Vector3 local, float heading, float scale)
    {
        // worldPositionStays is false, so local values are relative to the scaled room. The
        // instance keeps unit scale because the room carries the scale.
        GameObject instance = Instantiate(prefab, parent, false);
        instance.name = name;
        instance.transform.localPosition = local;
        instance.transform.localRotation = Quaternion.Euler(0f, heading, 0f);
        instance.transform.localScale = Vector3.one;
        // Visual only: colliders are disabled and everything goes to layer 0.
        foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (Transform t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 0;
        foreach (Light light in instance.GetComponentsInChildren<Light>(true)) {
            // The light's reach is multiplied by the room scale and its brightness reduced to 72
            // percent.
            light.range *= scale;
            light.intensity *= 0.72f;
        }
        instance.SetActive(true);
        return instance;
    }

    /// <summary>
    /// The scale is the largest of three terms: (half-width from spawn + 2) / 18, (height + 2) /
    /// 41, and max(0.68, cameraStartDistance / 22). For example, x from -10 to 12 around spawn 0,
    /// height 30 and camera distance 25 give 0.778, 0.780 and 1.136, so the scale is 1.136.
    /// </summary>
    void CreateRoom(EditorBounds bounds)
    {
        Bounds craft = bounds.constructionBounds;
        Vector3 spawn = bounds.rootPartSpawnPoint;
        float scale = Mathf.Max(Mathf.Max((Mathf.Max(spawn.x - craft.min.x, craft.max.x - spawn.x) + 2f) / 18f,
                                          (craft.size.y + 2f) / 41f),
                                Mathf.Max(0.68f, bounds.cameraStartDistance / 22f));
        room = new GameObject("Nomanisan factory editor scenery");
        // Kept inactive until RefreshRoom activates it.
        room.SetActive(false);
        // A new GameObject lands in the active scene, so it is moved into the editor's scene.
        Scene editorScene = EditorLogic.fetch.gameObject.scene;
        if (editorScene.IsValid() && room.scene != editorScene)
            SceneManager.MoveGameObjectToScene(room, editorScene);
        // The floor sits 0.08 above the bottom of the build volume, centred on the root spawn
        // point.
        room.transform.position = new Vector3(spawn.x, craft.min.y + 0.08f, spawn.z);
        room.transform.localScale = Vector3.one * scale;
        GameObject factory = Place(buildingPrefab, room.transform, "Nomanisan DPC rocket factory",
                                   Vector3.zero, 0f, scale);
        Place(stagesPrefab, room.transform, "Nomanisan DPC rocket berths", Vector3.zero, 0f, scale);
        if (accessPrefab != null && accessPlacement != null) {
            Vector3 local = new Vector3(accessPlacement[0], accessPlacement[1], accessPlacement[2]);
            connector = Place(accessPrefab, room.transform, "Nomanisan cliff connection", local, accessPlacement[3],
                              scale);
        }
        // Only factory renderers whose object names exactly match a cutawayRenderer entry are
        // toggled.
        foreach (Renderer renderer in factory.GetComponentsInChildren<Renderer>(true))
            if (cutawayNames.Contains(renderer.gameObject.name))
                cutaway.Add(renderer);
        currentBounds = bounds;
    }

    // True inside the rock silhouette, interpolated between the cross sections along z.
    bool InsideRock(Vector3 p, float margin)
    {
        if (slices.Count < 2) return true;
        for (int i = 1; i < slices.Count; i++) {
            float[] a = slices[i - 1], b = slices[i];
            if (p.z >= a[0] && p.z <= b[0]) {
                float t = Mathf.InverseLerp(a[0], b[0], p.z);
                return p.x > Mathf.Lerp(a[1], b[1], t) + margin && p.x < Mathf.Lerp(a[2], b[2], t) - margin
                    && p.y > Mathf.Lerp(a[3], b[3], t) + margin && p.y < Mathf.Lerp(a[4], b[4], t) - margin;
            }
        }
        return false;
    }

    void UpdateCutaway()
    {
        Camera view = EditorCamera.Instance == null ? null : EditorCamera.Instance.cam;
        if (view == null) return;
        // Hysteresis keeps the roof from flickering while the camera moves along a face.
        bool isOutside = !InsideRock(room.transform.InverseTransformPoint(view.transform.position),
                                     outside ? 0.5f : -0.2f);
        // Renderers change only on a transition; forceRenderingOff hides them while leaving them
        // enabled.
        if (isOutside == outside) return;
        outside = isOutside;
        foreach (Renderer renderer in cutaway)
            if (renderer != null)
                renderer.forceRenderingOff = outside;
        if (connector != null) connector.SetActive(!outside);
    }

    void LateUpdate()
    {
        if (!ready) return;
        RefreshRoom();
        // Without an active editor camera BeforeCamera never fires, so mask here.
        Camera view = EditorCamera.Instance == null ? null : EditorCamera.Instance.cam;
        if (view == null || !view.isActiveAndEnabled)
            MaskStock();
    }

    /// <summary>
    /// Camera.onPreCull fires for every camera; only the editor camera triggers masking, just
    /// before it renders.
    /// </summary>
    void BeforeCamera(Camera view)
    {
        if (ready && EditorCamera.Instance != null && view == EditorCamera.Instance.cam)
            MaskStock();
    }

    /// <summary>
    /// Tier scenes load additively, so references to destroyed objects are dropped and the new
    /// scene is masked.
    /// </summary>
    void OnSceneLoaded(Scene s, LoadSceneMode mode)
    {
        if (!ready) return;
        stock.PruneDestroyed();
        MaskStock();
    }

    void MaskStock()
    {
        if (!ready) return;
        // Passing the room transform keeps the factory itself from being hidden.
        stock.Hide(room == null ? null : room.transform);
        if (EditorDriver.editorFacility == EditorFacility.VAB && EditorCamera.Instance != null)
            reflection.Replace(EditorCamera.Instance);
    }

    void RefreshRoom()
    {
        // Outside the VAB, the room and reflection are reverted, but the hidden stock scenery is
        // not restored here.
        if (EditorDriver.editorFacility != EditorFacility.VAB) {
            if (room != null) RemoveRoom();
            reflection.Restore();
            return;
        }
        EditorBounds bounds = EditorBounds.Instance;
        // Wait until the editor and its build volume exist.
        if (bounds == null || EditorLogic.fetch == null || EditorDriver.fetch == null) return;
        // A zero-height build volume means the editor has not finished setting up.
        if (bounds.constructionBounds.size.y <= 0f) return;
        if (room != null && currentBounds != bounds) RemoveRoom();
        try {
            if (room == null) CreateRoom(bounds);
            UpdateCutaway();
            if (!room.activeSelf) {
                room.SetActive(true);
                Debug.Log("[NomanisanIsland] DPC rocket factory is the VAB interior.");
            }
        } catch (Exception exception) {
            ready = false;
            RemoveRoom();
            stock.Restore();
            reflection.Restore();
            Debug.LogError("[NomanisanIsland] Could not construct the rocket factory: " + exception);
        }
    }

    /// <summary>
    /// Can be called repeatedly. Destroy is deferred to the end of the frame, so deactivating first
    /// hides the room at once. Resetting outside lets a new room start with its roof visible.
    /// </summary>
    void RemoveRoom()
    {
        if (room != null) {
            room.SetActive(false);
            Destroy(room);
        }
        room = null;
        connector = null;
        currentBounds = null;
        cutaway.Clear();
        outside = false;
    }

    /// <summary>
    /// Mirrors OnEnable. Dispose destroys the cubemap, so a later Replace would load it again.
    /// </summary>
    void OnDisable()
    {
        if (!editor) return;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Camera.onPreCull -= BeforeCamera;
        RemoveRoom();
        stock.Restore();
        reflection.Dispose();
    }

    void OnDestroy()
    {
        // Only the Space Center instance ever holds a button.
        if (button != null && ApplicationLauncher.Instance != null)
            ApplicationLauncher.Instance.RemoveModApplication(button);
    }
}

// Hides the stock VAB interior (renderers, point/spot lights, reflection probes), including the additively loaded
// upgrade tier scenes, without deactivating the original objects, and restores it on request.
internal sealed class StockVabScenery
{
    /// <summary>
    /// The scene name, and also the name the editor's scenery root must have to be used.
    /// </summary>
    const string BaseScene = "VABscenery";
    const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Private fields read by reflection; if one is absent, its value is null and that source of
    /// stock objects is skipped.
    /// </summary>
    static readonly FieldInfo DriverRoot = typeof(EditorDriver).GetField("editorSceneryRoot", PrivateInstance);
    static readonly FieldInfo TierNames = typeof(UpgradeableInteriorScene).GetField("scenes", PrivateInstance);
    static readonly FieldInfo LoadedTier = typeof(UpgradeableInteriorScene).GetField("loadedSceneObject", PrivateInstance);

    readonly HashSet<string> tierScenes = new HashSet<string>();
    /// <summary>
    /// Only objects this class itself switched off are recorded, so Restore never enables anything
    /// that was already off.
    /// </summary>
    readonly HashSet<Renderer> masked = new HashSet<Renderer>();
    readonly HashSet<Behaviour> disabled = new HashSet<Behaviour>();
    /// <summary>
    /// AddRoot keeps this list free of roots nested inside another root.
    /// </summary>
    readonly List<Transform> roots = new List<Transform>();
    readonly List<GameObject> sceneRoots = new List<GameObject>();
    readonly List<Renderer> renderers = new List<Renderer>();
    readonly List<Light> lights = new List<Light>();
    readonly List<ReflectionProbe> probes = new List<ReflectionProbe>();

    Transform stockRoot;
    UpgradeableInteriorScene interior;
    /// <summary>
    /// Compared by reference, so the same tier array is not added again on every call.
    /// </summary>
    string[] lastLevels;

    /// <summary>
    /// Rebuilds roots on each call from the VABscenery scene, the editor's root, the loaded tier
    /// object and every tier scene seen so far. It then hides renderers and fixtures under them.
    /// Renderers already off are skipped, so repeated calls each frame add nothing twice.
    /// </summary>
    internal void Hide(Transform factory)
    {
        roots.Clear();
        AddScene(BaseScene);
        Transform driverRoot = stockRoot;
        // Prefer the editor's own scenery root, but only if it is named VABscenery; otherwise fall back to a
        // loaded root of that name.
        if (EditorDriver.fetch != null && DriverRoot != null && DriverRoot.GetValue(EditorDriver.fetch) is Transform loadedBase && loadedBase != null && loadedBase.name == BaseScene)
            driverRoot = loadedBase;
        if (driverRoot == null)
            foreach (Transform root in roots)
                if (root.name == BaseScene) { driverRoot = root; break; }
        if (driverRoot != null) {
            AddRoot(driverRoot);
            // The interior component is looked up again only when the root changes or none was
            // found.
            if (driverRoot != stockRoot || interior == null) {
                stockRoot = driverRoot;
                interior = driverRoot.GetComponentInChildren<UpgradeableInteriorScene>(true);
            }
        }
        if (interior != null) {
            // Remember every tier scene name seen so far.
            string[] tiers = TierNames == null ? null : TierNames.GetValue(interior) as string[];
            if (tiers != null && tiers != lastLevels) {
                foreach (string level in tiers) if (!string.IsNullOrEmpty(level)) tierScenes.Add(level);
                lastLevels = tiers;
            }
            GameObject tier = LoadedTier == null ? null : LoadedTier.GetValue(interior) as GameObject;
            if (tier != null) AddRoot(tier.transform);
        }
        foreach (string name in tierScenes) AddScene(name);
        foreach (Transform root in roots) {
            // A root inside the factory is skipped entirely.
            if (factory != null && root.IsChildOf(factory)) continue;
            root.GetComponentsInChildren(true, renderers);
            foreach (Renderer renderer in renderers) {
                if (renderer == null || renderer.forceRenderingOff || Protected(renderer.transform, factory))
                    continue;
                renderer.forceRenderingOff = true;
                masked.Add(renderer);
            }
            // Point and spot lights of the stock interior are disabled; directional light is left alone.
            root.GetComponentsInChildren(true, lights);
            foreach (Light light in lights) {
                if (light == null || light.type == LightType.Directional) continue;
                HideFixture(light, factory);
            }
            // The stock interior's reflection probes are disabled as well.
            root.GetComponentsInChildren(true, probes);
            foreach (ReflectionProbe probe in probes) HideFixture(probe, factory);
        }
    }

    /// <summary>
    /// Walks up the parents: anything under the factory, a Part or a Canvas is never hidden, so the
    /// craft and the UI stay visible.
    /// </summary>
    static bool Protected(Transform item, Transform factory)
    {
        for (Transform t = item; t != null; t = t.parent)
            if (t == factory || t.GetComponent<Part>() != null || t.GetComponent<Canvas>() != null) return true;
        return false;
    }

    /// <summary>
    /// Only enabled fixtures are disabled and recorded.
    /// </summary>
    void HideFixture(Behaviour fixture, Transform factory)
    {
        if (fixture == null || !fixture.enabled || Protected(fixture.transform, factory)) return;
        fixture.enabled = false;
        disabled.Add(fixture);
    }

    /// <summary>
    /// Objects not in a valid scene, such as prefabs, are ignored. A candidate under an existing
    /// root is skipped, and existing roots under the candidate are replaced by it.
    /// </summary>
    void AddRoot(Transform candidate)
    {
        if (candidate == null || !candidate.gameObject.scene.IsValid()) return;
        foreach (Transform existing in roots)
            if (candidate.IsChildOf(existing)) return;
        for (int i = roots.Count - 1; i >= 0; i--)
            if (roots[i].IsChildOf(candidate)) roots.RemoveAt(i);
        roots.Add(candidate);
    }

    void AddScene(string name)
    {
        Scene scene = SceneManager.GetSceneByName(name);
        // Unloaded or unknown scenes contribute nothing.
        if (!scene.IsValid() || !scene.isLoaded) return;
        scene.GetRootGameObjects(sceneRoots);
        foreach (GameObject root in sceneRoots) AddRoot(root.transform);
    }

    internal void PruneDestroyed()
    {
        // Destroyed Unity objects compare equal to null, so this drops them.
        masked.RemoveWhere(r => r == null);
        disabled.RemoveWhere(fixture => fixture == null);
    }

    /// <summary>
    /// Reverts every recorded change and forgets all cached roots and tier names, so the next Hide
    /// discovers everything again.
    /// </summary>
    internal void Restore()
    {
        foreach (Renderer renderer in masked)
            if (renderer != null) renderer.forceRenderingOff = false;
        foreach (Behaviour fixture in disabled)
            if (fixture != null) fixture.enabled = true;
        masked.Clear();
        disabled.Clear();
        roots.Clear();
        renderers.Clear();
        lights.Clear();
        probes.Clear();
        sceneRoots.Clear();
        tierScenes.Clear();
        lastLevels = null;
        stockRoot = null;
        interior = null;
    }
}

// Replaces the stock VAB reflection cubemap with one built from an embedded panorama of the factory.
internal sealed class FactoryReflection
{
    /// <summary>
    /// Name of the manifest resource embedded in this assembly.
    /// </summary>
    const string Resource = "NomanisanIsland.FactoryReflection.png";
    /// <summary>
    /// previous holds the cubemap that was replaced, for Restore.
    /// </summary>
    Cubemap factory, previous;
    VABCamera rig;
    /// <summary>
    /// After one load failure, loading is never retried by this instance.
    /// </summary>
    bool failed;

    /// <summary>
    /// Swaps only while the active custom reflection is the VABCamera's own VABReflection. It does
    /// nothing if the factory cubemap is already active.
    /// </summary>
    internal void Replace(EditorCamera editor)
    {
        Cubemap current = RenderSettings.customReflection;
        if (failed || current == null || current == factory) return;
        if (rig == null) rig = editor.GetComponent<VABCamera>();
        if (rig == null || current != rig.VABReflection) return;
        if (factory == null) {
            try { factory = Load(); }
            catch (Exception exception) {
                failed = true;
                Debug.LogWarning("[NomanisanIsland] Could not load factory reflections: " + exception.Message);
                return;
            }
        }
        previous = current;
        RenderSettings.customReflection = factory;
    }

    /// <summary>
    /// Expects a 768 by 128 strip of six 128-pixel squares. Square i, starting at x = i * 128,
    /// becomes CubemapFace i. The 2x2 texture is resized by LoadImage, and the checked cast throws
    /// if the stream is longer than int range.
    /// </summary>
    static Cubemap Load()
    {
        Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        Cubemap result = null;
        try {
            using (Stream resource = typeof(FactoryReflection).Assembly.GetManifestResourceStream(Resource)) {
                if (resource == null) throw new InvalidDataException("Missing embedded factory panorama.");
                using (BinaryReader reader = new BinaryReader(resource)) {
                    if (!image.LoadImage(reader.ReadBytes(checked((int)resource.Length)), false))
                        throw new InvalidDataException("Invalid factory panorama.");
                }
            }
            int size = image.height;
            if (size != 128 || image.width != size * 6) throw new InvalidDataException("Unexpected factory panorama dimensions.");
            result = new Cubemap(size, TextureFormat.RGBA32, true);
            result.name = "Nomanisan DPC factory reflection";
            for (int face = 0; face < 6; face++)
                result.SetPixels(image.GetPixels(face * size, 0, size, size), (CubemapFace)face, 0);
            // Generates mipmaps, then releases the CPU copy of the pixels.
            result.Apply(true, true);
            return result;
        } catch {
            // The partial cubemap is destroyed before rethrowing; the temporary image is destroyed
            // in every case.
            if (result != null) UnityEngine.Object.Destroy(result);
            throw;
        } finally {
            UnityEngine.Object.Destroy(image);
        }
    }

    internal void Restore()
    {
        // Reverts only if the factory cubemap is still active, so a reflection set by other code
        // is kept.
        if (factory != null && RenderSettings.customReflection == factory)
            RenderSettings.customReflection = previous;
        previous = null;
    }

    /// <summary>
    /// Besides restoring, destroys the cubemap and forgets the camera rig.
    /// </summary>
    internal void Dispose()
    {
        Restore();
        if (factory != null) UnityEngine.Object.Destroy(factory);
        factory = null;
        rig = null;
    }
}
