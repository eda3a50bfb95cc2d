using System.Collections.Generic;
using UnityEngine;

namespace SolvoNo.WaypointTeleportsOdinHorse;

// One static holder: only one teleport can be in flight at a time on a client, and the prefix and postfix
// that run around a single teleport both live on the main thread.
internal static class HorseTeleport
{
    // The OdinHorse prefab name, compared by its stable hash.
    private const string HorsePrefabName = "rae_OdinHorse";

    // Two or more horses on the exact same spot push each other apart. Spread them on a ring behind the
    // landing point instead: 2.5 is just outside the player's own collider.
    private const float SpreadRadius = 2.5f;

    // Angle between neighbouring horses on the ring.
    private const float SpreadStepDegrees = 40f;

    // The loading screen can run long on a modded install, and a horse whose area never loads would
    // otherwise be waited on forever.
    private const float SettleTimeout = 30f;

    private const float SettlePollSeconds = 0.25f;

    private static readonly int s_horsePrefabHash = HorsePrefabName.GetStableHashCode();

    // OdinHorse's ZDO flag for a horse told to wait.
    private static readonly int s_odinHorseWaitingHash = "IsWaiting".GetStableHashCode();

    // The horses being taken along, resolved once in the prefix.
    private static readonly List<Character> s_chosen = new(2);

    // Their ZDO uids, until each one's area loads. A ZDOID rather than the object, so a horse that
    // despawns meanwhile is simply not found rather than being kept by this list.
    private static readonly List<ZDOID> s_settling = new(2);

    private static Character? s_ridden;
    private static Coroutine? s_settleRoutine;

    // WaitForSeconds allocates, and these are asked for one per poll for up to thirty seconds.
    private static readonly WaitForSeconds s_settleWait = new(SettlePollSeconds);

    // Called when the teleport fails or a hook throws.
    internal static void Reset()
    {
        s_chosen.Clear();
        s_ridden = null;
    }

    // Runs in the waypoint teleport's prefix, while the player is still at the shrine.
    // False leaves Waypoints completely untouched.
    internal static bool BeforeTeleport()
    {
        // Cleared first, so an earlier choice never carries over. While this returns false,
        // RemoveChosenHorses also leaves Waypoints' list as it is.
        s_chosen.Clear();
        Plugin.ReloadConfigIfChanged();

        if (!Plugin.Enabled.Value)
        {
            return false;
        }

        var player = Player.m_localPlayer;
        // In any of these states no horse is taken. The postfix checks IsTeleporting again before
        // moving anything.
        if (player == null || player.IsDead() || player.IsTeleporting() ||
            player.m_teleportCooldown < 2f)
        {
            return false;
        }

        var ridden = GetRiddenHorse(player);

        var from = player.transform.position;
        // Squared distances avoid a square root. The default 20 m compares against 400.
        var maxDistanceSqr = Plugin.MaxDistance.Value * Plugin.MaxDistance.Value;
        var playerObject = player.gameObject;
        var playerName = player.GetPlayerName();
        var characters = Character.GetAllCharacters();
        for (int index = 0, count = characters.Count; index < count; index++)
        {
            var character = characters[index];

            // The ridden horse always comes along; others only when near and following this player.
            if (ridden != null && character == ridden)
            {
                s_chosen.Add(character);
            }
            else if (IsTamedHorse(character) &&
                     (character.transform.position - from).sqrMagnitude <= maxDistanceSqr &&
                     IsFollowing(character, playerObject, playerName))
            {
                s_chosen.Add(character);
            }
        }

        if (s_chosen.Count == 0)
        {
            return false;
        }

        // Only set when horses were chosen, so the postfix never sees a rider from a skipped
        // teleport.
        s_ridden = ridden;
        return true;
    }

    private static bool IsFollowing(Character horse, GameObject playerObject, string playerName)
    {
        var zdo = horse.m_nview.GetZDO();

        // A horse told to wait stays behind.
        if (zdo.GetBool(s_odinHorseWaitingHash, false))
        {
            return false;
        }

        // The live follow target is checked first. The ZDO's stored follow name covers a horse
        // whose AI holds no target object.
        if (horse.m_baseAI is MonsterAI ai && ai.GetFollowTarget() == playerObject)
        {
            return true;
        }

        return zdo.GetString(ZDOVars.s_follow, "") == playerName;
    }

    // Runs in the teleport's postfix, when m_teleportTargetPos holds the destination.
    internal static void AfterTeleport(bool waypointResult)
    {
        var player = Player.m_localPlayer;
        // A false result, or a player not teleporting, means the shrine teleport did not start.
        if (!waypointResult || player == null || !player.IsTeleporting())
        {
            // Nothing to move them to.
            Plugin.Debug("Waypoint teleport did not start; horses stay.");
            Reset();
            return;
        }

        if (s_ridden != null && player.IsRiding())
        {
            // Dismount so the rider and the horse are moved separately.
            player.StopDoodadControl();
        }

        s_ridden = null;

        var arrival = player.m_teleportTargetPos;
        var facing = player.m_teleportTargetRot;

        // Set when a cart had to be unhitched from one of the horses and stays behind.
        var unhitched = false;

        var count = s_chosen.Count;
        for (int index = 0; index < count; index++)
        {
            var character = s_chosen[index];
            if (character == null || character.IsDead())
            {
                continue;
            }

            var netView = character.m_nview;
            if (netView == null || !netView.IsValid())
            {
                continue;
            }

            // Done before the move, so no cart stays jointed to a horse that has moved.
            unhitched |= UnhitchCart(character);

            // The ZDO changes below are only valid on the owner.
            netView.ClaimOwnership();

            // Index and count include skipped entries, so a dead or invalid horse leaves an empty
            // slot on the ring.
            var target = SpreadPoint(arrival, facing, index, count);
            MoveInstance(character, target, facing);

            var zdo = netView.GetZDO();
            // The ZDO gets the new pose too, not only the local transform.
            zdo.SetPosition(target);
            zdo.SetRotation(facing);
            // Height is fixed later: the ground at the destination is not known until its area
            // loads.
            s_settling.Add(zdo.m_uid);
        }

        Plugin.Debug($"Waypoint teleport: moved {s_settling.Count} horse(s) to {arrival}.");
        // Kept until now because Waypoints may ask for its tame list between prefix and postfix.
        // RemoveChosenHorses needs the list then.
        s_chosen.Clear();

        if (unhitched)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$wtoh_cart_left"));
        }

        if (s_settling.Count == 0)
        {
            return;
        }

        // s_settling keeps the earlier ids, so the new routine settles both groups.
        if (s_settleRoutine is not null)
        {
            Plugin.Instance.StopCoroutine(s_settleRoutine);
        }

        // Runs on the plugin's MonoBehaviour and stops with it.
        s_settleRoutine = Plugin.Instance.StartCoroutine(SettleAfterLanding(player));
    }

    // Hides the horses this mod is moving from Waypoints' own tame list, so they are not moved twice.
    internal static void RemoveChosenHorses(List<Character> tames)
    {
        if (s_chosen.Count == 0)
        {
            return;
        }

        for (int index = tames.Count - 1; index >= 0; index--)
        {
            if (s_chosen.Contains(tames[index]))
            {
                tames.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Two phases, each with its own 30 s limit, so it can run for up to about 60 s.
    /// </summary>
    private static System.Collections.IEnumerator SettleAfterLanding(Player player)
    {
        // Wait for the player's own arrival first.
        var deadline = Time.time + SettleTimeout;
        // A destroyed player also ends the wait.
        while (player != null && player.IsTeleporting() && Time.time < deadline)
        {
            yield return s_settleWait;
        }

        // Then place each horse on the ground once its area is ready.
        deadline = Time.time + SettleTimeout;
        // A missing ZNetScene ends the loop, and the ids left over are dropped below.
        while (s_settling.Count > 0 && Time.time < deadline && ZNetScene.instance != null)
        {
            // Walked backwards so RemoveAt(index) does not skip an entry.
            for (int index = s_settling.Count - 1; index >= 0; index--)
            {
                var instance = ZNetScene.instance.FindInstance(s_settling[index]);
                // Not spawned or not loaded yet, so it is retried on the next poll.
                if (instance == null || !ZNetScene.instance.IsAreaReady(instance.transform.position))
                {
                    continue;
                }

                PlaceOnGround(instance);
                s_settling.RemoveAt(index);
            }

            if (s_settling.Count > 0)
            {
                yield return s_settleWait;
            }
        }

        if (s_settling.Count > 0)
        {
            Plugin.Debug($"{s_settling.Count} horse(s) had not loaded after {SettleTimeout} s; the game's own " +
                         "underground check will catch them.");
        }

        s_settling.Clear();
        s_settleRoutine = null;
    }

    // Puts the horse on the solid ground at its landing spot, or on the terrain when no solid height is found.
    private static void PlaceOnGround(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        var character = go.GetComponent<Character>();
        if (character == null ||
            character.m_nview == null ||
            !character.m_nview.IsValid())
        {
            return;
        }

        var pos = go.transform.position;
        var zoneSystem = ZoneSystem.instance;

        var groundHeight = zoneSystem.GetGroundHeight(pos);
        // Probes from no lower than the ground height, even for a horse that landed below it.
        var support = new Vector3(pos.x, Mathf.Max(pos.y, groundHeight), pos.z);
        float terrainY = zoneSystem.GetSolidHeight(support, out var solidHeight, 1)
            ? solidHeight
            : groundHeight;

        // A few centimetres either way is the horse's feet already touching.
        if (Mathf.Abs(pos.y - terrainY) < 0.3f)
        {
            return;
        }

        pos.y = terrainY + 0.2f;
        character.m_nview.ClaimOwnership();
        MoveInstance(character, pos, go.transform.rotation);
    }

    // Moves the transform and, if present, the Rigidbody, so the horse does not snap back on the next
    // physics step.
    private static void MoveInstance(Character horse, Vector3 position, Quaternion rotation)
    {
        horse.transform.SetPositionAndRotation(position, rotation);

        var body = horse.m_body;
        if (body != null)
        {
            body.position = position;
            body.rotation = rotation;

            // Stop whatever the horse was doing when the player used the shrine, so it does not slide
            // on the new spot.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    private static Vector3 SpreadPoint(Vector3 landing, Quaternion facing, int index, int count)
    {
        // Behind the player's back, fanned out evenly around that direction.
        var angle = 180f + (index - (count - 1) * 0.5f) * SpreadStepDegrees;
        var offset = facing * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward) * SpreadRadius;
        // Flattened so a tilted facing cannot lift or sink a horse. Height is corrected after
        // landing.
        offset.y = 0f;

        return landing + offset;
    }

    // Detaches any cart hitched to this horse; the cart stays where it was.
    private static bool UnhitchCart(Character horse)
    {
        var unhitched = false;
        var horseGo = horse.gameObject;

        // Every cart is checked, and all carts jointed to this horse are detached.
        foreach (var vagon in Vagon.m_instances)
        {
            var attach = vagon != null ? vagon.m_attachJoin : null;
            if (attach != null &&
                attach.connectedBody != null &&
                attach.connectedBody.gameObject == horseGo)
            {
                vagon!.Detach();
                unhitched = true;
            }
        }

        return unhitched;
    }

    private static Character? GetRiddenHorse(Player player)
    {
        // Only a saddle whose character is a tamed OdinHorse counts. Any other mount returns null.
        if (player.IsRiding() && player.m_doodadController is Sadle sadle &&
            sadle.GetCharacter() is { } character &&
            IsTamedHorse(character))
        {
            return character;
        }

        return null;
    }

    private static bool IsTamedHorse(Character? character)
    {
        if (character == null || character.IsDead() || !character.IsTamed())
        {
            return false;
        }

        var netView = character.m_nview;
        // Prefab identity comes from the ZDO hash, so renamed or cloned objects still match.
        return netView != null && netView.IsValid() && netView.GetZDO().GetPrefab() == s_horsePrefabHash;
    }
}
