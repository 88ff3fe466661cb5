// Stand-in of the game's own types that the plug-in calls, so that it runs outside the game. They hold
// the state that the game would; the game's part (stubs/Game) fills it in.
using System;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { EveryScene }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum GameScenes { LOADING, SPACECENTER, EDITOR }

public sealed class Game { }

public static class HighLogic
{
    public static GameScenes LoadedScene;
    public static Game CurrentGame;
}

public enum EditorFacility { None, VAB, SPH }

public sealed class EditorDriver : MonoBehaviour
{
    public static EditorDriver fetch;
    public static EditorFacility editorFacility;
    Transform editorSceneryRoot;

    void Awake() { fetch = this; }
}

public sealed class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;

    void Awake() { fetch = this; }
}

public sealed class EditorBounds : MonoBehaviour
{
    public static EditorBounds Instance;
    public Bounds constructionBounds;
    public Vector3 rootPartSpawnPoint;
    public float cameraStartDistance;

    void Awake() { Instance = this; }
}

public sealed class EditorCamera : MonoBehaviour
{
    public static EditorCamera Instance;
    public Camera cam;

    void Awake() { Instance = this; }
}

public sealed class VABCamera : MonoBehaviour
{
    public Cubemap VABReflection;
}

public sealed class Part : MonoBehaviour { }

public sealed class VehicleAssemblyBuilding : MonoBehaviour
{
    public void OnLeftClick() { Debug.Log("Vehicle Assembly Building menu opened."); }
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // In this stub the message is only logged, and its duration and style are ignored; the
        // game shows it on screen.
        Debug.Log("Screen message: " + message);
    }
}

public sealed class SpaceCenterCamera2 : MonoBehaviour
{
    public enum CameraMode { Free, Translate }

    public string initialPositionTransformName = "";
    public float zoomInitial = 500f, zoomMax = 2000f, zoomSpeed = 10f, movementRadius = 1000f;
    public float altitudeInitial = 20f, elevationInitial = 15f, rotationInitial;
    public CameraMode mode;
    public KeyCode keyReset = KeyCode.Backspace;
    Transform initialPosition;
    float zoom;

    public Transform GetCameraTransform() { return transform; }

    public float GetZoom() { return zoom; }

    // Puts the camera back to its initial values, over its initial position when there is one.
    public void ResetCamera()
    {
        zoom = zoomInitial;
        if (initialPosition != null) transform.position = initialPosition.position + Vector3.up * altitudeInitial;
    }
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;

    void Awake() { fetch = this; }
}

public sealed class PQS : MonoBehaviour
{
    public double radius;

    // A smooth sphere: the surface is at the radius in every direction.
    public double GetSurfaceHeight(Vector3 radialVector) { return radius; }
}

public sealed class CelestialBody : MonoBehaviour
{
    public PQS pqsController;
}

public static class FlightGlobals
{
    // The stand-in lays out only the home body.
    public static CelestialBody GetHomeBody() { return UnityEngine.Object.FindObjectOfType<CelestialBody>(); }
}

public sealed class PSystemSetup : MonoBehaviour
{
    public sealed class SpaceCenterFacility
    {
        public sealed class SpawnPoint { }

        public string facilityName;
        public Transform facilityTransform;
        public SpawnPoint[] spawnPoints;
    }

    public static PSystemSetup Instance;
    public SpaceCenterFacility[] SpaceCenterFacilities;

    void Awake() { Instance = this; }
}

[Flags]
public enum ControlTypes : ulong { None = 0, CAMERACONTROLS = 1 }

public static class InputLockManager
{
    // The stand-in takes no input locks.
    public static bool IsUnlocked(ControlTypes type) { return true; }
}

namespace Upgradeables
{
    public sealed class UpgradeableInteriorScene : MonoBehaviour
    {
        string[] scenes;
        GameObject loadedSceneObject;
    }
}

namespace KSP.UI.Screens
{
    public sealed class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1 }

        public static ApplicationLauncher Instance;
        public static bool Ready;

        void Awake()
        {
            Instance = this;
            Ready = true;
        }

        // Each button is a child of the launcher, as on the game's toolbar.
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // Only onTrue and onFalse are kept, and the texture serves only as the holder's name.
            // The hover, enable and disable callbacks and visibleInScenes are ignored in this
            // stub.
            GameObject holder = new GameObject(texture.name);
            holder.transform.SetParent(transform, false);
            ApplicationLauncherButton button = holder.AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue;
            button.onFalse = onFalse;
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Destroy(button.gameObject); }
    }

    public sealed class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue, onFalse;

        public void SetTrue(bool makeCall)
        {
            if (makeCall && onTrue != null) onTrue();
        }

        public void SetFalse(bool makeCall)
        {
            if (makeCall && onFalse != null) onFalse();
        }
    }
}
