using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Waypoints.Behaviors;

/// <summary>
/// A Waypoints build whose shrine class is under the other name the plugin looks for, with a tame list of
/// another shape.
/// </summary>
[BepInPlugin("RustyMods.Waypoints", "Waypoints", "2.0.0")]
public sealed class ChangedWaypointsPlugin : BaseUnityPlugin
{
}

public static class Waypoint
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Teleport(Vector3 position, bool teleportTames) =>
        Player.m_localPlayer!.TeleportTo(position, Quaternion.identity, true);

    public static List<Player> GetTames(Player player) => new();
}
