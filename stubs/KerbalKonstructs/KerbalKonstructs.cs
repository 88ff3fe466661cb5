// Replacement of the Kerbal Konstructs mod, which can't be had here: only the members that
// NomanisanHome reaches by reflection, keeping real state. The game's part registers the sites.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KerbalKonstructs
{
    public sealed class KerbalKonstructs
    {
        public static KerbalKonstructs instance;
        public string defaultVABlaunchsite, defaultSPHlaunchsite, lastLaunchSiteUsed;
        // Statics are cached around the space center camera: where it stood when they last were.
        public Vector3 cachePosition;

        public void UpdateCache()
        {
            SpaceCenterCamera2 camera = Object.FindObjectOfType<SpaceCenterCamera2>();
            if (camera != null) cachePosition = camera.transform.position;
        }
    }
}

namespace KerbalKonstructs.Core
{
    public sealed class KKLaunchSite
    {
        public string LaunchSiteName;
        // The static that the site stands on.
        public Transform transform;
        public bool isOpen { get; set; }
    }

    public static class LaunchSiteManager
    {
        static readonly List<KKLaunchSite> sites = new List<KKLaunchSite>();
        static KKLaunchSite current;

        // A site with the same name is replaced.
        public static void RegisterLaunchSite(KKLaunchSite site)
        {
            sites.RemoveAll(s => s.LaunchSiteName == site.LaunchSiteName);
            sites.Add(site);
        }

        public static string getCurrentLaunchSite()
        {
            Prune();
            return current == null ? null : current.LaunchSiteName;
        }

        public static bool checkLaunchSiteExists(string name) { return GetLaunchSiteByName(name) != null; }

        public static KKLaunchSite GetLaunchSiteByName(string name)
        {
            Prune();
            return sites.FirstOrDefault(s => s.LaunchSiteName == name);
        }

        public static void setLaunchSite(KKLaunchSite site) { current = site; }

        // A site whose static is gone from the world is no longer there.
        static void Prune()
        {
            sites.RemoveAll(s => s.transform == null);
            if (current != null && !sites.Contains(current)) current = null;
        }
    }

    public sealed class KKCustomParameters0
    {
        // Per-game settings: the game's part makes them for each game.
        public static KKCustomParameters0 instance { get; set; }
        public bool focusLastLaunchSite;
    }

    public static class CameraController
    {
        // Moves the space center camera to the site.
        public static void SetSpaceCenterCam(KKLaunchSite site)
        {
            SpaceCenterCamera2 camera = Object.FindObjectOfType<SpaceCenterCamera2>();
            if (camera != null) camera.transform.position = site.transform.position;
        }
    }
}
