// The game's part, which can't be had here: runs the plug-in's add-ons in the space center, the VAB
// and the SPH, as a player would visit them, and prints the log.
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace NomanisanGame
{
    static class Program
    {
        static void Main()
        {
            Layouts.NewGame();
            Console.WriteLine("== Space center");
            Layouts.SpaceCenter();
            Layouts.Run(20);
            Console.WriteLine("== Toolbar button pressed");
            foreach (ApplicationLauncherButton button in Resources.FindObjectsOfTypeAll<ApplicationLauncherButton>())
                button.SetTrue(true);
            Console.WriteLine("== VAB");
            Layouts.Editor(EditorFacility.VAB);
            Layouts.Run(20);
            Transform view = EditorCamera.Instance.cam.transform;
            Vector3 start = view.position;
            view.position = start + new Vector3(0f, 0f, -300f);
            Layouts.Run(2);
            Console.WriteLine("Editor camera outside the rock: factory roof shown = " + RoofShown());
            view.position = start;
            Layouts.Run(2);
            Console.WriteLine("Editor camera back inside: factory roof shown = " + RoofShown());
            Console.WriteLine("== SPH");
            Layouts.Editor(EditorFacility.SPH);
            Layouts.Run(20);
            Engine.Reset();
        }

        static bool RoofShown()
        {
            foreach (Renderer renderer in Resources.FindObjectsOfTypeAll<Renderer>())
                if (renderer.name == "Nomanisan_FactoryRoof" && renderer.gameObject.scene.IsValid())
                    return !renderer.forceRenderingOff;
            return false;
        }
    }
}
