// Stand-in for Unity's frame loop, Time, Input and Debug, written from this project's calls. It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KspStandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None, Escape, Space, Return }

    public static class Input
    {
        internal static KeyCode pressed, down;
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && down == key; }
    }

    public static class Debug
    {
        public static void Log(object message) { Output.Line("[log] " + message); }
        public static void LogWarning(object message) { Output.Line("[warning] " + message); }
        public static void LogError(object message) { Output.Line("[error] " + message); }
    }
}

namespace KspStandIn
{
    using UnityEngine;

    /// <summary>Where the stand-in's output lines go: the console, or a test's list.</summary>
    public static class Output
    {
        public static Action<string> Sink = Console.WriteLine;
        public static void Line(string text) { Sink(text); }
    }

    /// <summary>Runs frames the way the engine does: Start once, then Update, FixedUpdate and OnGUI.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.02f;

        /// <summary>Calls Start on behaviours that have not started yet.</summary>
        public static void StartPending()
        {
            foreach (MonoBehaviour b in Live()) if (!b.started) { b.started = true; Call(b, "Start"); }
        }

        public static void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Input.down = Input.pressed;
            Input.pressed = KeyCode.None;
            StartPending();
            foreach (MonoBehaviour b in Live()) Call(b, "Update");
            foreach (MonoBehaviour b in Live()) Call(b, "FixedUpdate");
            Imgui.BeginFrame();
            foreach (MonoBehaviour b in Live()) Call(b, "OnGUI");
            Imgui.EndFrame();
        }

        public static void PressKey(KeyCode key) { Input.pressed = key; }

        /// <summary>Destroys every object that DontDestroyOnLoad did not keep, the newest first.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.All.ToArray().Reverse())
                if (go.transform.parent == null && !go.keptOnLoad) Object.Destroy(go);
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            return GameObject.All.ToArray().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().ToArray();
        }

        private static void Call(MonoBehaviour b, string message)
        {
            if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) return;
            try { b.Send(message); }
            catch (TargetInvocationException e) { Debug.LogError(b.GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }
}
