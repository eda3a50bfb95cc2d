using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SolvoNo.WaypointTeleportsOdinHorse;

/// <summary>
/// Declared dependencies make BepInEx load Waypoints and OdinHorse first, so Awake can look up the
/// Waypoints plugin by GUID.
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(WaypointsHooks.WaypointsGUID)]
[BepInDependency(OdinHorseGUID)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGUID = "SolvoNo.WaypointTeleportsOdinHorse";
    public const string PluginName = "WaypointTeleportsOdinHorse";
    public const string PluginVersion = "2.0.0";

    // OdinHorse is a dependency so it loads before us; none of its code is referenced.
    public const string OdinHorseGUID = "Raelaziel.OdinHorse";

    internal static Plugin Instance = null!;
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> MaxDistance = null!;
    internal static ConfigEntry<bool> DebugLogging = null!;

    private readonly Harmony _harmony = new(PluginGUID);
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Written by the watcher's events, which arrive off the main thread, and read on the main
    /// thread; volatile keeps that read current.
    /// </summary>
    private static volatile bool s_configChanged;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        BindConfig();

        // A dedicated server has no one riding anything and never runs the Waypoints dialog code.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            Log.LogInfo("Headless server detected: nothing to do here.");
            return;
        }

        // Without the teleport hook there is nothing to do, so translations and the config watcher
        // are also skipped.
        if (!WaypointsHooks.Apply(_harmony))
        {
            return;
        }

        Translations.Apply(_harmony);
        WatchConfigFile();
    }

    private void OnDestroy()
    {
        _watcher?.Dispose();
        // Removes only patches made under this plugin's Harmony id, including the language patch
        // added in Translations.
        _harmony.UnpatchSelf();
    }

    private void BindConfig()
    {
        Enabled = Config.Bind("1 - General", "Enabled", true,
            "Your tamed OdinHorse travels with you when you teleport with a Waypoints shrine.");

        MaxDistance = Config.Bind("1 - General", "Max Distance", 20f,
            new ConfigDescription("How close a following horse must be to come along, in metres.",
                new AcceptableValueRange<float>(5f, 50f)));

        DebugLogging = Config.Bind("9 - Debug", "Debug Logging", false,
            "Writes one log line per teleport about which horses were moved. Leave off unless reporting a bug.");
    }

    private void WatchConfigFile()
    {
        var configFile = Config.ConfigFilePath;
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(configFile)!, Path.GetFileName(configFile))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            IncludeSubdirectories = false,
        };

        // These handlers only raise a flag. Config.Reload runs later, on the main thread, from
        // ReloadConfigIfChanged.
        _watcher.Changed += (_, _) => s_configChanged = true;
        _watcher.Created += (_, _) => s_configChanged = true;
        _watcher.Renamed += (_, _) => s_configChanged = true;
        _watcher.EnableRaisingEvents = true;
    }

    // Called from the teleport prefix rather than from the file watcher, so the whole teleport uses one
    // consistent set of settings.
    internal static void ReloadConfigIfChanged()
    {
        if (!s_configChanged || Instance == null)
        {
            return;
        }

        // A manual edit can be half-written when this is first seen. Taking the flag down before the attempt
        // and putting it back up on failure retries the edit on the next teleport.
        s_configChanged = false;

        try
        {
            Instance.Config.Reload();
        }
        catch (Exception exception)
        {
            s_configChanged = true;
            Log.LogWarning("Could not reload the config, keeping the current values: " + exception.Message);
        }
    }

    internal static void Debug(string message)
    {
        // Needs BindConfig to have run, which Awake does before any hook exists.
        if (DebugLogging.Value)
        {
            Log.LogInfo(message);
        }
    }
}
