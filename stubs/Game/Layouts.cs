// The game's part, which can't be had here: loads GameData, lays out the space center and the editors
// as the game would, creates the plug-in's add-ons there and runs frames. The tests use it too.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KerbalKonstructs.Core;
using KSP.UI.Screens;
using Upgradeables;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NomanisanGame
{
    public static class Layouts
    {
        // The stock VAB's upgrade tiers: the last is loaded with the scenery.
        public static readonly string[] VabTiers = { "VABlvl2", "VABlvl3" };

        // The repo's GameData, found above the program's folder.
        public static string GameDataFolder()
        {
            for (DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
                if (Directory.Exists(Path.Combine(folder.FullName, "GameData", "NomanisanIsland")))
                    return Path.Combine(folder.FullName, "GameData");
            throw new DirectoryNotFoundException("GameData/NomanisanIsland was not found.");
        }

        // A new game: GameData loaded, Kerbal Konstructs started, and the planet with the island,
        // which stay from scene to scene. Without registerSites, Kerbal Konstructs knows no site.
        public static void NewGame(string gameData = null, bool registerSites = true)
        {
            Engine.Reset();
            GameDatabase.Load(gameData ?? GameDataFolder());
            HighLogic.CurrentGame = new Game();
            KerbalKonstructs.KerbalKonstructs.instance = new KerbalKonstructs.KerbalKonstructs();
            KKCustomParameters0.instance = new KKCustomParameters0();
            DressModels();

            GameObject planet = new GameObject("Kerbin");
            UnityEngine.Object.DontDestroyOnLoad(planet);
            PQS pqs = planet.AddComponent<PQS>();
            pqs.radius = 600000.0;
            planet.AddComponent<CelestialBody>().pqsController = pqs;
            Transform group = Child(planet, "NomanisanIsland").transform;
            group.localPosition = new Vector3(2000f, 0f, 1500f);
            planet.AddComponent<PSystemSetup>().SpaceCenterFacilities = new[] {
                Facility(group, Setting("NOMANISAN_HOME", "launchSite"), new Vector3(100f, 5f, 0f), registerSites),
                Facility(group, Setting("NOMANISAN_HOME", "runwaySite"), new Vector3(-300f, 3f, 200f), registerSites)
            };
        }

        static string Setting(string node, string key)
        {
            return GameDatabase.Instance.GetConfigNodes(node).Select(n => n.GetValue(key)).FirstOrDefault();
        }

        // A facility of the NomanisanIsland group, with a spawn point, open in Kerbal Konstructs.
        static PSystemSetup.SpaceCenterFacility Facility(Transform group, string name, Vector3 place, bool register)
        {
            GameObject site = Child(group.gameObject, name ?? "unnamed site");
            site.transform.localPosition = place;
            if (register && name != null)
                LaunchSiteManager.RegisterLaunchSite(new KKLaunchSite { LaunchSiteName = name, transform = site.transform, isOpen = true });
            return new PSystemSetup.SpaceCenterFacility {
                facilityName = name, facilityTransform = site.transform,
                spawnPoints = new[] { new PSystemSetup.SpaceCenterFacility.SpawnPoint() }
            };
        }

        // The art is a blank placeholder, so the game's part gives the models what the add-ons use:
        // an island-sized terrain mesh, and factory roof and walls with a collider and a lamp.
        static void DressModels()
        {
            GameObject terrain = GameDatabase.Instance.GetModelPrefab("NomanisanIsland/Models/Nomanisan_IslandTerrain");
            if (terrain != null)
                terrain.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2400f, 300f, 1600f)) };
            GameObject factory = GameDatabase.Instance.GetModelPrefab("NomanisanIsland/Models/Nomanisan_HiddenVAB");
            if (factory == null) return;
            GameObject piece = null;
            foreach (string name in new[] { "Nomanisan_FactoryRoof", "Nomanisan_FactoryWalls", "Nomanisan_FactoryFloor" }) {
                piece = Child(factory, name);
                piece.AddComponent<Renderer>();
                piece.AddComponent<Collider>();
                piece.layer = 15;
            }
            piece.AddComponent<Light>();
        }

        public static void SpaceCenter()
        {
            HighLogic.LoadedScene = GameScenes.SPACECENTER;
            Engine.LoadScene("SPACECENTER", LoadSceneMode.Single, () => {
                GameObject flight = new GameObject("FlightCamera");
                flight.AddComponent<FlightCamera>().mainCamera = flight.AddComponent<Camera>();
                GameObject start = new GameObject("KSC");
                SpaceCenterCamera2 view = new GameObject("SpaceCenterCamera").AddComponent<SpaceCenterCamera2>();
                view.initialPositionTransformName = "KSC";
                SetPrivate(view, "initialPosition", start.transform);
                view.ResetCamera();
                new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
                new GameObject("VehicleAssemblyBuilding").AddComponent<VehicleAssemblyBuilding>();
            });
            CreateAddons();
        }

        public static void Editor(EditorFacility facility)
        {
            HighLogic.LoadedScene = GameScenes.EDITOR;
            EditorDriver.editorFacility = facility;
            Engine.LoadScene("editor", LoadSceneMode.Single, () => {
                GameObject editor = new GameObject("Editor");
                editor.AddComponent<EditorDriver>();
                editor.AddComponent<EditorLogic>();
                EditorBounds bounds = editor.AddComponent<EditorBounds>();
                bounds.constructionBounds = new Bounds(new Vector3(0f, 20f, 0f), new Vector3(40f, 40f, 40f));
                bounds.rootPartSpawnPoint = new Vector3(0f, 15f, 0f);
                bounds.cameraStartDistance = 30f;
                GameObject camera = new GameObject("EditorCamera");
                camera.transform.position = new Vector3(0f, 20f, -30f);
                camera.AddComponent<EditorCamera>().cam = camera.AddComponent<Camera>();
                VABCamera rig = camera.AddComponent<VABCamera>();
                rig.VABReflection = new Cubemap(64, TextureFormat.RGBA32, false) { name = "Stock VAB reflection" };
                RenderSettings.customReflection = rig.VABReflection;
            });
            string sceneryName = facility == EditorFacility.VAB ? "VABscenery" : "SPHscenery";
            GameObject scenery = null, tier = null;
            Engine.LoadScene(VabTiers[1], LoadSceneMode.Additive, () => tier = Stock("Tier interior", false));
            Engine.LoadScene(sceneryName, LoadSceneMode.Additive, () => scenery = Stock(sceneryName, true));
            SetPrivate(EditorDriver.fetch, "editorSceneryRoot", scenery.transform);
            UpgradeableInteriorScene interior = scenery.transform.GetComponentInChildren<UpgradeableInteriorScene>(true);
            SetPrivate(interior, "scenes", VabTiers);
            SetPrivate(interior, "loadedSceneObject", tier);
            CreateAddons();
        }

        // Stock interior: walls, a point light, a reflection probe; the scenery root also has the
        // sun and the upgrade tier driver.
        public static GameObject Stock(string name, bool root)
        {
            GameObject stock = new GameObject(name);
            Child(stock, "Walls").AddComponent<Renderer>();
            Child(stock, "Lamp").AddComponent<Light>();
            Child(stock, "Probe").AddComponent<ReflectionProbe>();
            if (root) {
                Child(stock, "Sun").AddComponent<Light>().type = LightType.Directional;
                Child(stock, "Interior").AddComponent<UpgradeableInteriorScene>();
            }
            return stock;
        }

        public static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // The game creates each [KSPAddon] class of the plug-in on a new GameObject in the scene.
        public static void CreateAddons()
        {
            foreach (Type type in typeof(NomanisanHome).Assembly.GetTypes())
                if (type.GetCustomAttributes(typeof(KSPAddon), false).Length > 0)
                    new GameObject(type.Name).AddComponent(type);
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Engine.Frame();
        }

        static void SetPrivate(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
