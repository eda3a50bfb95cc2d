// Stand-in for the Waypoints mod: its plugin, listed by the loader under its GUID, and its shrine's teleport,
// which moves the player and, when asked, the player's tames.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Waypoints;

[BepInPlugin("RustyMods.Waypoints", "Waypoints", "1.0.0")]
public sealed class WaypointsPlugin : BaseUnityPlugin
{
}

public static class Waypoint
{
    // How close a tame must be to the player to come along.
    private const float TameRange = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Teleport(Vector3 position, bool teleportTames)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }

        // Taken at the shrine, before the player leaves.
        var tames = teleportTames ? GetTames(player) : new List<Character>();
        if (!player.TeleportTo(position, player.transform.rotation, true))
        {
            return false;
        }

        foreach (var tame in tames)
        {
            tame.transform.position = position;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Character> GetTames(Player player) =>
        Character.GetAllCharacters().Where(character => character.IsTamed() && !character.IsDead() &&
            (character.transform.position - player.transform.position).sqrMagnitude <= TameRange * TameRange).ToList();
}
