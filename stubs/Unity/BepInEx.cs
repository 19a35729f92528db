// Stand-in for the BepInEx loader (part of the plug-in's host): a plain replacement written from the plug-in's calls, not the real loader.
// Plus the one HarmonyX call that Lib.Harmony lacks.
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
        /// <summary>Named after the plug-in's BepInPlugin name.</summary>
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);
        /// <summary>Console.Out is read on each call, so a redirected console receives the line.</summary>
        void Write(string level, object data) => Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Lets `using BepInEx.Configuration;` resolve; the plug-in uses no type from it.</summary>
    internal static class NamespaceAnchor { }
}

namespace HarmonyLib
{
    public static class HarmonyXShim { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
