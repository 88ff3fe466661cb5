/*
 * Adds a toolbar button in the Space Center and VAB editor scenes and, in the VAB, puts scaled
 * copies of model prefabs around the construction area as scenery with colliders disabled. Start
 * runs once per scene: it waits for the game database and current game, and it requires one config
 * node that enables it. In the editor it then polls every 0.3 s, rebuilding the interior when the
 * editor bounds object changes and finding the stock scenery root by reflection. Each LateUpdate
 * shows the interior and hides stock renderers only while the camera is inside a volume described
 * by config slices. The button toggles that display in the editor, and in the Space Center it
 * opens the stock VAB menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

// Places a render-only, collider-free factory interior inside the VAB editor.
[KSPAddon(KSPAddon.Startup.EveryScene, false)]
public sealed class NomanisanVAB : MonoBehaviour
{
	private const string FactoryPath = "NomanisanIsland/Models/Nomanisan_HiddenVAB";
	private const string StagesPath = "NomanisanIsland/Models/Nomanisan_StageFloor";
	private const string AccessPath = "NomanisanIsland/Models/Nomanisan_ServiceApron";
	private const string IconPath = "NomanisanIsland/UI/IslandVAB";
	private ApplicationLauncherButton button;
	private GameObject factory;
	private GameObject displays;
	/// <summary>
	/// The bounds instance the interior was built for; a different instance triggers a rebuild.
	/// </summary>
	private EditorBounds currentBounds;
	private Transform stockRoot;
	private bool editor;
	private bool hidingStock;
	/// <summary>
	/// User toggle from the button; LateUpdate does nothing while it is false.
	/// </summary>
	private bool show = true;
	private Camera view;
	/// <summary>
	/// Only renderers turned off here are recorded, so only these get turned back on.
	/// </summary>
	private readonly List<MeshRenderer> suppressed = new List<MeshRenderer>();
	/// <summary>
	/// Each entry is z, minX, maxX, minY, maxY in factory local space, sorted by z.
	/// </summary>
	private readonly List<float[]> slices = new List<float[]>();
	/// <summary>
	/// Unscaled x, y, z offset followed by a yaw in degrees.
	/// </summary>
	private float[] accessPlacement;
	/// <summary>
	/// Null if the private field is not found, in which case stock scenery is never hidden.
	/// </summary>
	private static readonly FieldInfo SceneryRoot = typeof(EditorDriver).GetField(
		"editorSceneryRoot", BindingFlags.Instance | BindingFlags.NonPublic);

	IEnumerator Start()
	{
		editor = HighLogic.LoadedScene == GameScenes.EDITOR;
		if (!editor && HighLogic.LoadedScene != GameScenes.SPACECENTER)
		{
			yield break;
		}
		while (GameDatabase.Instance == null || HighLogic.CurrentGame == null)
		{
			yield return null;
		}
		ConfigNode[] home = GameDatabase.Instance.GetConfigNodes("NOMANISAN_HOME");
		bool enabled;
		// Zero or duplicate NOMANISAN_HOME nodes, or a missing or unparsable value, disable
		// everything.
		if (home.Length != 1 || !bool.TryParse(home[0].GetValue("enabled"), out enabled) || !enabled)
		{
			yield break;
		}
		GameObject building = GameDatabase.Instance.GetModelPrefab(FactoryPath);
		GameObject stages = GameDatabase.Instance.GetModelPrefab(StagesPath);
		GameObject access = GameDatabase.Instance.GetModelPrefab(AccessPath);
		// The apron model is optional and is skipped later if missing.
		if (building == null || stages == null)
		{
			yield break;
		}
		while (!ApplicationLauncher.Ready || ApplicationLauncher.Instance == null)
		{
			yield return null;
		}
		Texture2D icon = GameDatabase.Instance.GetTexture(IconPath, false);
		if (icon != null)
		{
			button = ApplicationLauncher.Instance.AddModApplication(
				Press,
				Release,
				null,
				null,
				null,
				null,
				editor ? ApplicationLauncher.AppScenes.VAB : ApplicationLauncher.AppScenes.SPACECENTER,
				icon);
			// In the editor the button starts pressed; the false argument keeps Press from firing.
			if (editor && button != null)
			{
				button.SetTrue(false);
			}
		}
		if (!editor)
		{
			yield break;
		}
		ReadProfile();
		while (true)
		{
			EditorBounds bounds = EditorBounds.Instance;
			if (EditorDriver.editorFacility == EditorFacility.VAB && EditorLogic.fetch != null && bounds != null)
			{
				// Also rebuilds when the copies were destroyed while the bounds stayed the same.
				if (currentBounds != bounds || factory == null)
				{
					RemoveInterior();
					currentBounds = bounds;
					PlaceInterior(building, stages, access, bounds);
				}
				if (stockRoot == null && SceneryRoot != null)
				{
					EditorDriver driver = FindObjectOfType<EditorDriver>();
					if (driver != null)
					{
						stockRoot = SceneryRoot.GetValue(driver) as Transform;
						if (stockRoot != null)
						{
							// Clearing the flag lets the next LateUpdate hide this root's
							// renderers.
							hidingStock = false;
						}
					}
				}
			}
			else if (factory != null)
			{
				RemoveInterior();
			}
			// Real time keeps polling going even when the game's time scale is zero.
			yield return new WaitForSecondsRealtime(0.3f);
		}
	}

	private void ReadProfile()
	{
		ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("NOMANISAN_FACTORY");
		if (nodes.Length != 1)
		{
			return;
		}
		accessPlacement = Numbers(nodes[0].GetValue("accessPlacement"), 4);
		foreach (string line in nodes[0].GetValues("cameraSlice"))
		{
			float[] value = Numbers(line, 5);
			// Rejects malformed lines and empty or inverted x and y ranges.
			if (value != null && value[1] < value[2] && value[3] < value[4])
			{
				slices.Add(value);
			}
		}
		// Sorting by z lets InsideFactory interpolate between neighbouring slices.
		slices.Sort(delegate(float[] a, float[] b) { return a[0].CompareTo(b[0]); });
	}

	private static float[] Numbers(string line, int count)
	{
		if (string.IsNullOrEmpty(line))
		{
			return null;
		}
		string[] parts = line.Split(',');
		if (parts.Length != count)
		{
			return null;
		}
		float[] result = new float[count];
		for (int i = 0; i < count; ++i)
		{
			// The invariant culture makes "1.5" parse in any locale; NaN and infinity parse
			// successfully but are rejected.
			if (!float.TryParse(
					parts[i],
					NumberStyles.Float,
					CultureInfo.InvariantCulture,
					out result[i])
				|| float.IsNaN(result[i])
				|| float.IsInfinity(result[i]))
			{
				return null;
			}
		}
		return result;
	}

	private static GameObject Scenery(GameObject prefab, string title, Vector3 position, float scale)
	{
		GameObject copy = (GameObject) Instantiate(prefab);
		copy.name = title;
		// The copy stays inactive while its colliders, layers and lights are changed, and is
		// activated only once placed.
		copy.SetActive(false);
		foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
		{
			collider.enabled = false;
		}
		foreach (Transform child in copy.GetComponentsInChildren<Transform>(true))
		{
			child.gameObject.layer = 0;
		}
		foreach (Light light in copy.GetComponentsInChildren<Light>(true))
		{
			// Light range grows with the model's scale, while intensity is always cut to 72%.
			light.range *= scale;
			light.intensity *= 0.72f;
		}
		copy.transform.position = position;
		copy.transform.rotation = Quaternion.identity;
		copy.transform.localScale = Vector3.one * scale;
		copy.SetActive(true);
		return copy;
	}

	private void PlaceInterior(GameObject building, GameObject stages, GameObject access, EditorBounds room)
	{
		Bounds bounds = room.constructionBounds;
		Vector3 spawn = room.rootPartSpawnPoint;
		// For example, spawn x 0 with bounds x from -10 to 14 gives 14+2=16 and 16/18≈0.89; a 30 m
		// height gives 32/41≈0.78, so the scale is 0.89.
		float widthReach = Mathf.Max(spawn.x - bounds.min.x, bounds.max.x - spawn.x) + 2.0f;
		float scale = Mathf.Clamp(
			Mathf.Max(widthReach / 18.0f, (bounds.size.y + 2.0f) / 41.0f),
			0.68f,
			2.8f);
		Vector3 position = new Vector3(spawn.x, bounds.min.y + 0.08f, spawn.z);
		factory = Scenery(building, "Nomanisan DPC rocket factory", position, scale);
		displays = Scenery(stages, "Nomanisan DPC rocket berths", position, scale);
		if (access != null && accessPlacement != null)
		{
			Vector3 offset = new Vector3(
				accessPlacement[0],
				accessPlacement[1],
				accessPlacement[2]);
			// The offset is multiplied by scale, so config values are in model units.
			GameObject shelter = Scenery(
				access,
				"Nomanisan cliff connection",
				position + offset * scale,
				scale);
			shelter.transform.rotation = Quaternion.Euler(0, accessPlacement[3], 0);
			// Keeping the world pose, the apron is parented so that it is destroyed and toggled
			// along with the factory.
			shelter.transform.SetParent(factory.transform, true);
		}
		// Built copies follow the current toggle state.
		displays.SetActive(show);
		factory.SetActive(show);
		Debug.Log("[NomanisanIsland] DPC rocket factory VAB ready.");
	}

	private bool InsideFactory(Vector3 p)
	{
		// With fewer than two slices a fixed box is used instead.
		if (slices.Count < 2)
		{
			return Mathf.Abs(p.x) < 25 && Mathf.Abs(p.z) < 81 && p.y > -0.5f && p.y < 40;
		}
		for (int i = 1; i < slices.Count; ++i)
		{
			float[] a = slices[i - 1], b = slices[i];
			if (p.z < a[0] || p.z > b[0])
			{
				continue;
			}
			// Example: slices at z 0 (x -10..10) and z 20 (x -20..20) with p.z 10 give amount 0.5,
			// so x limits -15..15 shrink by 0.25 to -14.75..14.75.
			float amount = Mathf.InverseLerp(a[0], b[0], p.z);
			return p.x > Mathf.Lerp(a[1], b[1], amount) + 0.25f
				&& p.x < Mathf.Lerp(a[2], b[2], amount) - 0.25f
				&& p.y > Mathf.Lerp(a[3], b[3], amount) - 0.06f
				&& p.y < Mathf.Lerp(a[4], b[4], amount) - 0.25f;
		}
		// Points beyond the first or last slice's z are outside.
		return false;
	}

	private void SetStockHidden(bool value)
	{
		if (value == hidingStock)
		{
			return;
		}
		if (value)
		{
			if (stockRoot == null)
			{
				return; // Keep retrying until stock geometry exists.
			}
			foreach (MeshRenderer renderer in stockRoot.GetComponentsInChildren<MeshRenderer>(true))
			{
				// Already hidden renderers and vessel part renderers are left alone, so restoring
				// never shows something this code didn't hide.
				if (renderer.forceRenderingOff || renderer.GetComponentInParent<Part>() != null)
				{
					continue;
				}
				renderer.forceRenderingOff = true;
				suppressed.Add(renderer);
			}
		}
		else
		{
			foreach (MeshRenderer renderer in suppressed)
			{
				if (renderer != null)
				{
					renderer.forceRenderingOff = false;
				}
			}
			suppressed.Clear();
		}
		hidingStock = value;
	}

	private void LateUpdate()
	{
		if (factory == null || !show)
		{
			return;
		}
		if (view == null || !view.isActiveAndEnabled)
		{
			view = Camera.main;
		}
		if (view == null)
		{
			return;
		}
		// The camera is tested in factory local space, so the slices scale with the model.
		bool inside = InsideFactory(factory.transform.InverseTransformPoint(view.transform.position));
		if (factory.activeSelf != inside)
		{
			factory.SetActive(inside);
		}
		if (displays != null && displays.activeSelf != inside)
		{
			displays.SetActive(inside);
		}
		SetStockHidden(inside);
	}

	private void Press()
	{
		if (editor)
		{
			// The factory itself appears on the next LateUpdate if the camera is inside.
			show = true;
			if (displays != null)
			{
				displays.SetActive(true);
			}
		}
		else
		{
			if (button != null)
			{
				// The button pops back up without firing Release.
				button.SetFalse(false);
			}
			VehicleAssemblyBuilding[] buildings =
				Resources.FindObjectsOfTypeAll<VehicleAssemblyBuilding>();
			foreach (VehicleAssemblyBuilding building in buildings)
			{
				// FindObjectsOfTypeAll also returns prefabs and inactive objects, so only an
				// active one in a loaded scene is used.
				if (building.gameObject.scene.IsValid() && building.isActiveAndEnabled)
				{
					building.OnLeftClick(); // Open the stock VAB menu.
					return;
				}
			}
			ScreenMessages.PostScreenMessage(
				"Open the Vehicle Assembly Building from the Space Center facility list.",
				5f,
				ScreenMessageStyle.UPPER_LEFT);
		}
	}

	private void Release()
	{
		if (!editor)
		{
			return;
		}
		// With show false, LateUpdate stops re-enabling the copies.
		show = false;
		SetStockHidden(false);
		if (displays != null)
		{
			displays.SetActive(false);
		}
		if (factory != null)
		{
			factory.SetActive(false);
		}
	}

	private void RemoveInterior()
	{
		// Stock renderers are restored before the references are cleared, so none stay hidden.
		SetStockHidden(false);
		if (displays != null)
		{
			Destroy(displays);
		}
		if (factory != null)
		{
			Destroy(factory);
		}
		displays = null;
		factory = null;
		// Clearing these makes the polling loop rebuild and look up the scenery root again.
		stockRoot = null;
		currentBounds = null;
		view = null;
	}

	private void OnDestroy()
	{
		// The launcher may already be gone at teardown, so it is checked first.
		if (button != null && ApplicationLauncher.Instance != null)
		{
			ApplicationLauncher.Instance.RemoveModApplication(button);
		}
		RemoveInterior();
	}
}
