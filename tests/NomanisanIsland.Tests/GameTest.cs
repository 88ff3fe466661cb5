/*
 * Gives the tests a shared harness: the constructor subscribes to Unity's log so every message
 * lands in log as its type, a colon and the text, and Dispose resets the engine, unsubscribes and
 * deletes any temporary GameData copy. Helpers start the space centre or the VAB through Layouts,
 * advance frames until a wanted message appears, look up live components by scene and swap in a
 * new editor build volume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NomanisanGame;
using UnityEngine;

// Each test lays out its scenes with the start's Layouts and reads the add-ons' log.
public abstract class GameTest : IDisposable
{
    protected const string Pad = "Nomanisan Launch Pad", Runway = "Nomanisan Runway";
    protected readonly List<string> log = new List<string>();
    readonly Application.LogCallback listener;
    /// <summary>
    /// Temporary folder made by GameDataWith and deleted in Dispose; it stays null when the test
    /// uses the repo's own GameData.
    /// </summary>
    string copy;

    protected GameTest()
    {
        listener = (text, stack, type) => log.Add(type + ": " + text);
        Application.logMessageReceived += listener;
    }

    public void Dispose()
    {
        Engine.Reset();
        Application.logMessageReceived -= listener;
        if (copy != null) Directory.Delete(copy, true);
    }

    protected static KerbalKonstructs.KerbalKonstructs KK { get { return KerbalKonstructs.KerbalKonstructs.instance; } }

    // A copy of the repo's GameData with its settings edited.
    protected string GameDataWith(Func<string, string> edit)
    {
        string source = Layouts.GameDataFolder();
        // A fresh GUID-named folder under the temp path, so no two tests share or overwrite a
        // copy.
        copy = Path.Combine(Path.GetTempPath(), "nomanisan-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            // Keeps each file's path relative to GameData, so the copy mirrors the whole tree.
            string target = Path.Combine(copy, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        string settings = Path.Combine(copy, "NomanisanIsland", "NomanisanIsland.cfg");
        // Only NomanisanIsland/NomanisanIsland.cfg is rewritten, its full text passed through
        // edit; every other file stays as copied.
        File.WriteAllText(settings, edit(File.ReadAllText(settings)));
        return copy;
    }

    protected static void StartSpaceCenter()
    {
        Layouts.NewGame();
        Layouts.SpaceCenter();
        Layouts.Run(10);
    }

    protected static void StartVab()
    {
        Layouts.NewGame();
        Layouts.Editor(EditorFacility.VAB);
        Layouts.Run(3);
    }

    protected static Cubemap StockReflection { get { return EditorCamera.Instance.GetComponent<VABCamera>().VABReflection; } }

    protected void RunUntilLogged(string start)
    {
        // Stops after at most 1000 frames and returns quietly if no line ever starts with start,
        // leaving the test's own asserts to fail.
        for (int i = 0; i < 1000 && !log.Any(line => line.StartsWith(start)); i++) Engine.Frame();
    }

    // Live components of that type in a loaded scene.
    protected static IEnumerable<T> InScene<T>(string scene) where T : Component
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets; the valid-scene check
        // drops prefabs and other objects outside any loaded scene, and the name check keeps the
        // asked scene only.
        return Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.scene.IsValid() && c.gameObject.scene.name == scene);
    }

    /// <summary>
    /// First transform with that name in the editor scene, or null when there is none.
    /// </summary>
    protected static Transform Find(string name) { return InScene<Transform>("editor").FirstOrDefault(t => t.name == name); }

    // The editor's build volume changes: a new EditorBounds with a craft that tall.
    protected static void NewBounds(float height)
    {
        GameObject editor = EditorBounds.Instance.gameObject;
        UnityEngine.Object.Destroy(EditorBounds.Instance);
        EditorBounds bounds = editor.AddComponent<EditorBounds>();
        // For height 80 the box is centred at y 40, so it spans the floor at 0 up to 80, and is 20
        // wide and deep.
        bounds.constructionBounds = new Bounds(new Vector3(0f, height / 2f, 0f), new Vector3(20f, height, 20f));
        bounds.rootPartSpawnPoint = new Vector3(0f, 10f, 0f);
        bounds.cameraStartDistance = 30f;
    }
}
