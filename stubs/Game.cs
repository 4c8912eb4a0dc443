/*
 * Stand-in for the host game's API, written from the add-on's calls: a spherical body with an
 * ocean, vessels and parts, the flight globals, game events, the toolbar, scenarios kept in a game
 * save, input locks and localization. A host (the example or the tests) sets the world up through
 * the public members; nothing here simulates flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class KSPUtil
{
    /// <summary>The game's root folder: the running program's folder.</summary>
    public static string ApplicationRootPath => AppContext.BaseDirectory;
}

public enum GameScenes { LOADING, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

/// <summary>A sphere: latitude and longitude in degrees, longitude 0 along +x, latitude 90 along +y.</summary>
public class CelestialBody
{
    public string bodyName;
    public double Radius;
    public bool ocean;
    public Vector3d position;
    public Transform transform = new GameObject("Body").transform;
    public PQS pqsController;

    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        lat *= Math.PI / 180; lon *= Math.PI / 180;
        return new Vector3d(Math.Cos(lat) * Math.Cos(lon), Math.Sin(lat), Math.Cos(lat) * Math.Sin(lon));
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) => position + GetRelSurfaceNVector(lat, lon) * (Radius + alt);
    public double GetLatitude(Vector3d pos, bool worldSpace = false) => Math.Asin(Math.Max(-1, Math.Min(1, (pos - position).normalized.y))) * 180 / Math.PI;
    public double GetLongitude(Vector3d pos, bool worldSpace = false) { Vector3d d = pos - position; return Math.Atan2(d.z, d.x) * 180 / Math.PI; }
}

/// <summary>The terrain: the host gives the height above or below the radius for a unit direction.</summary>
public class PQS
{
    public double radius;
    public Func<Vector3d, double> terrainHeight = direction => 0;
    public double GetSurfaceHeight(Vector3d radialVector) => radius + terrainHeight(radialVector);
}

public enum VesselType { Ship, Debris, SpaceObject, Unknown, EVA, Flag, DroppedPart }

public class Vessel
{
    public enum State { ACTIVE, DEAD }
    public enum Situations { LANDED, SPLASHED, FLYING, SUB_ORBITAL }
    public Guid id = Guid.NewGuid();
    public CelestialBody mainBody;
    public double latitude, longitude, altitude, srfSpeed, verticalSpeed, missionTime;
    public State state = State.ACTIVE;
    public Situations situation = Situations.SPLASHED;
    public bool Splashed = true, loaded = true, packed;
    public VesselType vesselType = VesselType.Ship;
    public List<Part> parts = new List<Part>();
    public int crew;
    /// <summary>
    /// Returns the crew field that the host sets, whatever the parts hold; the host game's Vessel
    /// counts the crew aboard its parts.
    /// </summary>
    public int GetCrewCount() => crew;
    public Vector3d GetWorldPos3D() => mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
}

public class Part : MonoBehaviour
{
    public PartModuleList Modules = new PartModuleList();
    public int CrewCapacity;
    public AvailablePart partInfo;
}
/// <summary>The part's modules by class name.</summary>
public class PartModuleList : List<string> { }
public class AvailablePart { public float partSize = 1; }
public class ProtoVessel { public Guid vesselID; }

public static class FlightGlobals
{
    public static bool ready;
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel FindVessel(Guid id) => Vessels.Find(v => v.id == id);
}

public class FlightCamera
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public class Planetarium
{
    private static double universalTime;
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
    public static double GetUniversalTime() => universalTime;
    public static void SetUniversalTime(double time) => universalTime = time;
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static Modes WarpMode = Modes.LOW;
    public static float CurrentRate = 1;
}

public static class MapView { public static bool MapIsEnabled; }

public class EventVoid
{
    private readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) => handlers.Add(handler);
    public void Remove(Action handler) => handlers.Remove(handler);
    public void Fire() { foreach (Action handler in handlers.ToArray()) handler(); }
}
public class EventData<T>
{
    private readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) => handlers.Add(handler);
    public void Remove(Action<T> handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (Action<T> handler in handlers.ToArray()) handler(data); }
}
public class EventData<T1, T2>
{
    private readonly List<Action<T1, T2>> handlers = new List<Action<T1, T2>>();
    public void Add(Action<T1, T2> handler) => handlers.Add(handler);
    public void Remove(Action<T1, T2> handler) => handlers.Remove(handler);
    public void Fire(T1 data1, T2 data2) { foreach (Action<T1, T2> handler in handlers.ToArray()) handler(data1, data2); }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid(), onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventVoid onGamePause = new EventVoid(), onGameUnpause = new EventVoid(), onHideUI = new EventVoid(), onShowUI = new EventVoid();
    public static readonly EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>();
    public static readonly EventData<Vessel> onVesselDestroy = new EventData<Vessel>();
    public static readonly EventData<ConfigNode> onGameStateLoad = new EventData<ConfigNode>();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    /// <summary>Loads GameData/url.png under the root folder; null when it is missing or unreadable.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // Reads the file from disk on every call and ignores asNormalMap, while the host game
        // hands out textures its database loaded at startup and can give a normal-map version.
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url + ".png");
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = url };
        return File.Exists(path) && texture.LoadImage(File.ReadAllBytes(path)) ? texture : null;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Flight }
    public readonly Startup startup;
    /// <summary>
    /// The once argument is dropped here; in the host game it makes the add-on start only the first
    /// time its scene loads.
    /// </summary>
    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

[Flags]
public enum ScenarioCreationOptions
{
    AddToAllSandboxGames = 3, AddToAllScienceSandboxGames = 12, RemoveFromScienceSandboxGames = 32, RemoveFromCareerGames = 64,
    AddToAllCareerGames = 384
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public readonly ScenarioCreationOptions createOptions;
    /// <summary>
    /// The target scenes are dropped here, so only the scenes passed to AddProtoScenarioModule or
    /// read from a save decide where ScenarioRunner creates the module; in the host game the
    /// attribute's scenes say where the scenario runs.
    /// </summary>
    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes) { this.createOptions = createOptions; }
}

public abstract class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class ProtoScenarioModule
{
    public string moduleName;
    public List<GameScenes> targetScenes = new List<GameScenes>();
    public ScenarioModule moduleRef;
    /// <summary>The module's saved data, handed to OnLoad when the module is created.</summary>
    public ConfigNode node = new ConfigNode("SCENARIO");
}

public static class ScenarioRunner
{
    /// <summary>Creates and loads the module where the loaded scene is one of its target scenes.</summary>
    public static void SetProtoModules(ProtoScenarioModule proto)
    {
        if (proto.moduleRef != null || !proto.targetScenes.Contains(HighLogic.LoadedScene)) return;
        Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(proto.moduleName)).First(t => t != null);
        proto.moduleRef = (ScenarioModule)new GameObject(type.Name).AddComponent(type);
        proto.moduleRef.OnLoad(proto.node);
    }
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCIENCE_SANDBOX }
    public Modes Mode;
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public Game() { }
    /// <summary>
    /// A game from a save: one proto a SCENARIO node, its modules not yet created, less the modules
    /// whose KSPScenario removes them from games of the save's mode.
    /// </summary>
    public Game(ConfigNode save)
    {
        Enum.TryParse(save.GetValue("Mode"), out Mode);
        foreach (ConfigNode node in save.GetNodes("SCENARIO"))
            if (!Removed(node.GetValue("name"))) scenarios.Add(new ProtoScenarioModule
            {
                moduleName = node.GetValue("name"), node = node.CreateCopy(),
                targetScenes = node.GetValues("scene").Select(s => (GameScenes)Enum.Parse(typeof(GameScenes), s)).ToList()
            });
    }
    private bool Removed(string moduleName)
    {
        Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(moduleName)).FirstOrDefault(t => t != null);
        var options = ((KSPScenario)type?.GetCustomAttributes(typeof(KSPScenario), false).FirstOrDefault())?.createOptions ?? 0;
        return Mode == Modes.CAREER && options.HasFlag(ScenarioCreationOptions.RemoveFromCareerGames)
            || Mode == Modes.SCIENCE_SANDBOX && options.HasFlag(ScenarioCreationOptions.RemoveFromScienceSandboxGames);
    }
    /// <summary>Keeps one proto a module type, adding the target scenes it lacks.</summary>
    public ProtoScenarioModule AddProtoScenarioModule(Type type, params GameScenes[] scenes)
    {
        ProtoScenarioModule proto = scenarios.Find(p => p.moduleName == type.FullName);
        if (proto == null) scenarios.Add(proto = new ProtoScenarioModule { moduleName = type.FullName });
        foreach (GameScenes scene in scenes ?? new GameScenes[0]) if (!proto.targetScenes.Contains(scene)) proto.targetScenes.Add(scene);
        return proto;
    }
    /// <summary>The game's save: each scenario's node, with the data of each created module's OnSave.</summary>
    public ConfigNode Save()
    {
        var save = new ConfigNode("GAME");
        save.AddValue("Mode", Mode);
        foreach (ProtoScenarioModule proto in scenarios)
        {
            ConfigNode node = save.AddNode(new ConfigNode("SCENARIO"));
            node.AddValue("name", proto.moduleName);
            foreach (GameScenes scene in proto.targetScenes) node.AddValue("scene", scene);
            if (proto.moduleRef != null) proto.moduleRef.OnSave(node);
        }
        return save;
    }
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GUISkin Skin = new GUISkin();
    public static GameScenes LoadedScene;
}

[Flags]
public enum ControlTypes : ulong { None = 0 }

public static class InputLockManager
{
    /// <summary>The locks held, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        private readonly Action onTrue, onFalse;
        public ApplicationLauncherButton(Action onTrue, Action onFalse) { this.onTrue = onTrue; this.onFalse = onFalse; }
        /// <summary>Presses the button on, as a player's click does.</summary>
        public void SetTrue() => onTrue?.Invoke();
        public void SetFalse() => onFalse?.Invoke();
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 2, MAPVIEW = 4 }
        public static bool Ready;
        public static ApplicationLauncher Instance;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();
        /// <summary>
        /// Only the two toggle callbacks are kept: the hover, enable and disable callbacks, the
        /// scenes and the texture are ignored, so nothing here hides the button outside the given
        /// scenes or shows an icon, as the host game's toolbar does.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover, Action onHoverOut,
            Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }
}

namespace KSP.Localization
{
    public static class Localizer
    {
        private static Dictionary<string, string> tags;
        /// <summary>The tag's text in the Localization / en-us nodes of the .cfg files under GameData; the tag itself where none.</summary>
        public static string Format(string tag)
        {
            if (tags == null)
            {
                tags = new Dictionary<string, string>();
                foreach (string file in Directory.GetFiles(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "*.cfg", SearchOption.AllDirectories))
                    foreach (ConfigNode localization in ConfigNode.Load(file).GetNodes("Localization"))
                        foreach (ConfigNode language in localization.GetNodes("en-us"))
                            foreach (string key in language.Keys) tags[key] = language.GetValue(key);
            }
            return tags.TryGetValue(tag, out string text) ? text : tag;
        }
    }
}
