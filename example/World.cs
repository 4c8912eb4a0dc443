/*
 * The host game's part, played through the stand-in: an ocean planet with a crewed capsule splashed
 * down near the world origin, the flight camera 40 m from it, a game in flight, and the add-on
 * started and its window opened as the game does.
 */
using System;
using System.Linq;
using KSP.UI.Screens;
using RecoveryFleet;
using UnityEngine;

public sealed class World
{
    public readonly CelestialBody Body, Sun;
    public readonly Vessel Capsule;
    public readonly Camera Camera;

    public World()
    {
        Engine.Reset();
        Sun = new CelestialBody { bodyName = "Sun", position = new Vector3d(1.4e10, 0, 0) };
        Planetarium.fetch.Sun = Sun;
        Body = new CelestialBody { bodyName = "Ocean", Radius = 600000, ocean = true, position = new Vector3d(-600000, 0, 0) };
        Body.pqsController = new PQS { radius = Body.Radius, terrainHeight = direction => -200 };
        Part part = new GameObject("Capsule").AddComponent<Part>();
        part.Modules.Add("ModuleCommand"); part.CrewCapacity = 1; part.partInfo = new AvailablePart { partSize = 2 };
        Capsule = new Vessel { mainBody = Body, missionTime = 300, crew = 1, parts = { part } };
        part.transform.position = Capsule.GetWorldPos3D();
        Camera = new GameObject("Camera").AddComponent<Camera>();
        Vector3 from = part.transform.position + new Vector3(10, 0, -39);
        Camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(part.transform.position - from, Vector3.right));
        FlightCamera.fetch = new FlightCamera { mainCamera = Camera };
        HighLogic.CurrentGame = new Game();
        HighLogic.LoadedScene = GameScenes.FLIGHT;
        FlightGlobals.Vessels.Add(Capsule);
        FlightGlobals.ActiveVessel = Capsule;
        FlightGlobals.ready = true;
    }

    /// <summary>Adds each of the add-on's flight behaviours to a new object, as the game does on entering flight.</summary>
    public static void StartAddOn()
    {
        foreach (Type type in typeof(FlightFleet).Assembly.GetTypes().Where(t => typeof(MonoBehaviour).IsAssignableFrom(t)))
            if (type.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == KSPAddon.Startup.Flight))
                new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>Makes the toolbar ready and presses the add-on's button on, which opens the window.</summary>
    public static void OpenWindow()
    {
        ApplicationLauncher.Instance = new ApplicationLauncher();
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
        ApplicationLauncher.Instance.Buttons.Single().SetTrue();
    }

    public static void Run(float seconds)
    {
        for (int step = 0; step < Math.Round(seconds / .02f); step++) Engine.Step(.02f);
    }

    /// <summary>The window's status line: it follows the title and the four tabs.</summary>
    public static string Status => Engine.Shown.Count > 5 ? Engine.Shown[5] : null;
}
