/*
 * Finds the Waypoints plugin's shrine class through BepInEx's list of loaded plugins and patches
 * its static Teleport(Vector3, bool) with a prefix and postfix, plus its GetTames(Player) with a
 * postfix when that method fits. The prefix asks HorseTeleport.BeforeTeleport whether horses were
 * chosen and passes the answer to the postfix through Harmony's __state, so AfterTeleport runs
 * only for teleports that chose horses. The tame-list postfix strips those horses from Waypoints'
 * own list. Exceptions in the hooks reset HorseTeleport's state and are logged, so they never
 * reach Waypoints.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SolvoNo.WaypointTeleportsOdinHorse;

// Hooks into the Waypoints mod's shrine teleport and its tame list, found by reflection.
internal static class WaypointsHooks
{
    internal const string WaypointsGUID = "RustyMods.Waypoints";

    // The shrine class names looked up in the Waypoints assembly, in order.
    private static readonly string[] WaypointTypeNames = { "Waypoints.Waypoint", "Waypoints.Behaviors.Waypoint" };

    internal static bool Apply(Harmony harmony)
    {
        var waypointType = FindWaypointType();
        if (waypointType is null)
        {
            Plugin.Log.LogWarning("Could not find Waypoints' shrine code (a Waypoints update may have changed " +
                                  "it). Horses will not follow through waypoints until this mod is updated.");
            // False leaves the plugin without any patches and skips the translations and the
            // config watcher in Awake.
            return false;
        }

        // Asking by parameter types picks that exact overload; AccessTools gives null when none
        // matches.
        var teleport = AccessTools.Method(waypointType, "Teleport", new[] { typeof(Vector3), typeof(bool) });
        var getTames = AccessTools.Method(waypointType, "GetTames", new[] { typeof(Player) });
        // The postfix reads __result as a bool, so a method with another return type is refused
        // rather than patched.
        if (teleport is null || teleport.ReturnType != typeof(bool) || !teleport.IsStatic)
        {
            Plugin.Log.LogWarning(waypointType.FullName + ".Teleport(Vector3, bool) not found. Horses will not " +
                                  "follow through waypoints until this mod is updated.");
            return false;
        }

        try
        {
            harmony.Patch(teleport,
                prefix: new HarmonyMethod(typeof(WaypointsHooks), nameof(TeleportPrefix)),
                postfix: new HarmonyMethod(typeof(WaypointsHooks), nameof(TeleportPostfix)));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not patch Waypoints' teleport, mod is off: " + exception.Message);
            return false;
        }

        // Hiding the moved horses from Waypoints' tame list keeps its own tame teleport from moving them again.
        if (getTames is not null && getTames.IsStatic && getTames.ReturnType == typeof(List<Character>))
        {
            try
            {
                harmony.Patch(getTames, postfix: new HarmonyMethod(typeof(WaypointsHooks), nameof(GetTamesPostfix)));
            }
            catch (Exception exception)
            {
                getTames = null; // reported below, once
                Plugin.Log.LogWarning("Could not patch Waypoints' tame list: " + exception.Message);
            }
        }
        else
        {
            // A method that is not static or does not return List<Character> counts as not found,
            // so a single warning covers every case.
            getTames = null;
        }

        if (getTames is null)
        {
            Plugin.Log.LogWarning("Waypoints' tame list was not found. Keep Waypoints' \"Teleport Tames\" off, " +
                                  "or it may move your horse a second time.");
        }

        // True even without the tame-list hook, since horses can still travel with the teleport
        // alone.
        return true;
    }

    // Finds the loaded Waypoints plugin by its GUID, then its shrine class by name.
    private static Type? FindWaypointType()
    {
        if (!Chainloader.PluginInfos.TryGetValue(WaypointsGUID, out var info) || info.Instance == null)
        {
            return null;
        }

        var assembly = info.Instance.GetType().Assembly;
        // The first name that resolves wins, so the order of WaypointTypeNames decides between two
        // matches.
        foreach (var name in WaypointTypeNames)
        {
            if (assembly.GetType(name, false) is { } type)
            {
                return type;
            }
        }

        return null;
    }

    private static void TeleportPrefix(out bool __state)
    {
        // Set before the call so that a throwing BeforeTeleport still leaves false, and the
        // postfix then does nothing.
        __state = false;
        try
        {
            __state = HorseTeleport.BeforeTeleport();
        }
        catch (Exception exception)
        {
            HorseTeleport.Reset();
            Plugin.Log.LogError($"Error before waypoint teleport: {exception}");
        }
    }

    private static void TeleportPostfix(bool __result, bool __state)
    {
        // Skipped when the prefix chose no horses or threw, so AfterTeleport only sees teleports
        // that BeforeTeleport accepted.
        if (!__state)
        {
            return;
        }

        try
        {
            HorseTeleport.AfterTeleport(__result);
        }
        catch (Exception exception)
        {
            HorseTeleport.Reset();
            Plugin.Log.LogError($"Error after waypoint teleport: {exception}");
        }
    }

    private static void GetTamesPostfix(List<Character> __result)
    {
        if (__result is not null)
        {
            HorseTeleport.RemoveChosenHorses(__result);
        }
    }
}
