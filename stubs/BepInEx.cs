/*
 * Stand-in for the BepInEx loader's plug-in API (attributes, BaseUnityPlugin, Paths, ConfigFile)
 * and for the UnpatchSelf member of the Harmony build it ships, which Lib.Harmony lacks. Only
 * what the plug-in calls; it lets the plug-in run under dotnet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minVersion) { }
    }

    public static class Paths
    {
        /// <summary>The loader's folder; the host may point it elsewhere before loading.</summary>
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
            Logger = new LogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected LogSource Logger { get; }
    }

    public sealed class LogSource
    {
        private readonly string name;
        public LogSource(string name) { this.name = name; }
        public void LogInfo(object text) => Write("Info", text);
        public void LogWarning(object text) => Write("Warning", text);
        public void LogError(object text) => Write("Error", text);
        private void Write(string level, object text) => Console.WriteLine($"[{level}: {name}] {text}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "Key = Value" lines under "[Section]" headers; '#' starts a comment line.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            string section = "";
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T> { Value = values.TryGetValue(section + "\n" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch that this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
