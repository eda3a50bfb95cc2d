using System;
using SolvoNo.WaypointTeleportsOdinHorse;
using UnityEngine;
using Waypoints;

// The host's part: the game's scene, BepInEx loading the plugins, and the player using a shrine.
var scene = ExampleScene.Build();
ExampleScene.LoadPlugins();
// Let the last teleport's cooldown run out, as time passes in the game before the player reaches the shrine.
Time.RunFrames(3f);
Console.WriteLine($"Shrine at {scene.Player.transform.position}: teleporting to {ExampleScene.Destination}.");
Waypoint.Teleport(ExampleScene.Destination, false);
Time.RunFrames(3f);
Console.WriteLine($"Player: {scene.Player.transform.position}");
Console.WriteLine($"Ridden horse: {scene.Ridden.transform.position}");
Console.WriteLine($"Following horse: {scene.Following.transform.position}");
Console.WriteLine($"Waiting horse: {scene.Waiting.transform.position}");
Console.WriteLine($"Cart: {scene.Cart.transform.position}, hitched: {scene.Cart.m_attachJoin != null}");

/// <summary>
/// A small world: a player at a shrine riding an OdinHorse with a cart hitched, a second horse following
/// and a third told to wait. Tests build the same scene.
/// </summary>
public sealed class ExampleScene
{
    public const string HorsePrefab = "rae_OdinHorse";
    public static readonly Vector3 Shrine = new(100f, 10f, 100f);
    // Three metres above the ground, so the horses have to be settled after landing.
    public static readonly Vector3 Destination = new(-200f, 13f, 400f);
    public const float GroundHeight = 10f;

    public Player Player = null!;
    public Character Ridden = null!;
    public Character Following = null!;
    public Character Waiting = null!;
    public Vagon Cart = null!;

    public static ExampleScene Build()
    {
        Localization.m_instance = null;
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_groundHeight = GroundHeight;

        var scene = new ExampleScene { Player = AddCharacter<Player>("Player", "Player", Shrine, false) };
        scene.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

        scene.Ridden = AddCharacter<Character>("Ridden horse", HorsePrefab, Shrine, true);
        var saddle = scene.Ridden.gameObject.AddComponent<Sadle>();
        saddle.m_character = scene.Ridden;
        scene.Player.m_doodadController = saddle;

        scene.Cart = new GameObject("Cart").AddComponent<Vagon>();
        scene.Cart.transform.position = Shrine - new Vector3(3f, 0f, 0f);
        scene.Cart.m_attachJoin = scene.Cart.gameObject.AddComponent<ConfigurableJoint>();
        scene.Cart.m_attachJoin.connectedBody = scene.Ridden.m_body;

        scene.Following = AddCharacter<Character>("Following horse", HorsePrefab, Shrine + new Vector3(5f, 0f, 0f), true);
        ((MonsterAI)scene.Following.m_baseAI!).m_follow = scene.Player.gameObject;

        scene.Waiting = AddCharacter<Character>("Waiting horse", HorsePrefab, Shrine + new Vector3(0f, 0f, 5f), true);
        scene.Waiting.m_nview.GetZDO().Set(ZDOVars.s_follow, scene.Player.GetPlayerName());
        scene.Waiting.m_nview.GetZDO().Set("IsWaiting".GetStableHashCode(), true);
        return scene;
    }

    // A creature as the game spawns it: a network view with its ZDO, a body, an AI, then the character.
    public static T AddCharacter<T>(string name, string prefab, Vector3 position, bool tamed) where T : Character, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = position;
        var netView = gameObject.AddComponent<ZNetView>();
        netView.m_zdo = new ZDO { m_position = position };
        netView.m_zdo.SetPrefab(prefab.GetStableHashCode());
        var body = gameObject.AddComponent<Rigidbody>();
        body.position = position;
        var ai = gameObject.AddComponent<MonsterAI>();
        var character = gameObject.AddComponent<T>();
        character.m_nview = netView;
        character.m_body = body;
        character.m_baseAI = ai;
        character.m_tamed = tamed;
        return character;
    }

    // As BepInEx does: each plugin is added to the one manager object, dependencies first.
    public static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<WaypointsPlugin>();
        manager.AddComponent<Plugin>();
    }
}
