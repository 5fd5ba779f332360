// Stand-in for KSP's game-wide classes (HighLogic, Game, roster, funds, research, events, messages, locks,
// attributes, app launcher), written from this project's calls. It is not KSP.
using System;
using System.Collections.Generic;
using System.Linq;
using KspStandIn;
using UnityEngine;

public enum GameScenes { LOADING, SPACECENTER, FLIGHT }

public static class HighLogic
{
    public static string SaveFolder { get; internal set; }
    public static Game CurrentGame { get; internal set; }
    public static GameScenes LoadedScene { get; internal set; }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static GUISkin Skin { get; } = new GUISkin();
}

public static class KSPUtil
{
    public static string ApplicationRootPath { get; internal set; } = "";
}

public class Game
{
    public enum Modes { SANDBOX, CAREER }

    public Modes Mode;
    public KerbalRoster CrewRoster = new KerbalRoster();
    internal readonly HashSet<string> researchedTechs = new HashSet<string>();
    internal readonly List<ConfigNode> vessels = new List<ConfigNode>();
    internal string activeVessel;
}

public class KerbalRoster
{
    public readonly List<ProtoCrewMember> Crew = new List<ProtoCrewMember>();
}

public class ProtoCrewMember
{
    public enum KerbalSuit { Default, Vintage, Future, Slim }
    public enum RosterStatus { Available, Assigned, Dead, Missing }

    public string name;
    public RosterStatus rosterStatus = RosterStatus.Available;
    public InternalSeat seat;
    public KerbalSuit suit;
    public string ComboId = "";
    public bool UseStockTexture = true;
    public string SuitTexturePath = "";
    public string NormalTexturePath = "";
    public string SpritePath = "";
}

public enum TransactionReasons { None }

public class Funding
{
    public static Funding Instance { get; internal set; }
    public double Funds { get; internal set; }

    /// <summary>
    /// Only Funds changes here: the reason is ignored and no game event fires.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason) { Funds += value; }
}

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance { get; internal set; }

    /// <summary>True when the part needs no tech or its tech is researched in the current game.</summary>
    public static bool PartTechAvailable(AvailablePart ap)
    {
        return string.IsNullOrEmpty(ap.TechRequired) || HighLogic.CurrentGame.researchedTechs.Contains(ap.TechRequired);
    }
}

public class EventVoid
{
    private readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) { handlers.Add(handler); }
    public void Remove(Action handler) { handlers.Remove(handler); }
    public void Fire() { foreach (Action h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    private readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) { handlers.Add(handler); }
    public void Remove(Action<T> handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (Action<T> h in handlers.ToArray()) h(data); }
}

public static class GameEvents
{
    public static readonly EventData<ConfigNode> onGameStateLoad = new EventData<ConfigNode>();
    public static readonly EventData<ConfigNode> onGameStateSave = new EventData<ConfigNode>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

public enum ScreenMessageStyle { UPPER_LEFT }

public static class ScreenMessages
{
    /// <summary>
    /// Nothing shows on screen, and duration and style are ignored. KSP displays the message and
    /// returns it as a ScreenMessage, while this returns nothing.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Output.Line("[screen] " + message);
    }
}

public static class InputLockManager
{
    internal static readonly HashSet<string> Locks = new HashSet<string>();

    /// <summary>
    /// Takes only an id and blocks no input, while KSP's lock also names the control types it
    /// blocks.
    /// </summary>
    public static void SetControlLock(string lockID)
    {
        if (Locks.Add(lockID)) Output.Line("[lock] set " + lockID);
    }

    public static void RemoveControlLock(string lockID)
    {
        if (Locks.Remove(lockID)) Output.Line("[lock] removed " + lockID);
    }
}

public static class FXMonger
{
    /// <summary>
    /// Plays no effect here, and position is unused.
    /// </summary>
    public static void Explode(Part part, Vector3d position, float power)
    {
        Output.Line("[fx] explosion at " + part.partInfo.title + ", power " + power);
    }
}

public static class TimeWarp
{
    public static float fixedDeltaTime { get { return Engine.FrameSeconds; } }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, SpaceCentre, Flight, PSystemSpawn }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveUnfocused;
    public string guiName;
    public bool active = true;
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Action onTrue, onFalse;
        internal ApplicationLauncher.AppScenes scenes;
        internal Texture texture;
        internal bool on;

        internal void SetTrue()
        {
            on = true;
            Output.Line("[toolbar] button on");
            onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall = true)
        {
            on = false;
            Output.Line("[toolbar] button off");
            if (makeCall) onFalse?.Invoke();
        }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { SPACECENTER = 1, FLIGHT = 2 }

        public static ApplicationLauncher Instance { get; internal set; }
        public static bool Ready { get; internal set; }

        internal readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover,
            Action onHoverOut, Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // The hover and enable callbacks are dropped, so only onTrue and onFalse ever run.
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            buttons.Add(b);
            Output.Line("[toolbar] button added (" + visibleInScenes + ", icon " + texture.width + "x" + texture.height + ")");
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (buttons.Remove(button)) Output.Line("[toolbar] button removed");
        }
    }
}
