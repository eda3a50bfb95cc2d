using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Waypoints;
using Xunit;

// Harmony's patches and the stand-ins' statics belong to the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Each test drives the plugin as the example does: its own scene and folder, the plugins loaded on one
/// GameObject, a shrine teleport through Waypoints, and frames run until the horses have settled.
/// </summary>
public sealed class JobTests : IDisposable
{
    private readonly TextWriter _standardOutput = Console.Out;
    private readonly StringWriter _console = new();
    private readonly string _startFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("wtoh").FullName;

    public JobTests()
    {
        Directory.SetCurrentDirectory(_folder);
        Console.SetOut(_console);
        Chainloader.PluginInfos.Clear();
    }

    public void Dispose()
    {
        // Destroying the plugin's object also removes its patches.
        foreach (var gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            UnityEngine.Object.Destroy(gameObject);
        }

        Console.SetOut(_standardOutput);
        Directory.SetCurrentDirectory(_startFolder);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void HorsesComeAlong()
    {
        var scene = Start();
        var byName = Follower(ExampleScene.HorsePrefab, new Vector3(0f, 0f, -5f), true);
        var stayers = new[]
        {
            scene.Waiting, Follower(ExampleScene.HorsePrefab, new Vector3(25f, 0f, 0f), true),
            Follower(ExampleScene.HorsePrefab, new Vector3(0f, 0f, -3f), false),
            Follower(ExampleScene.HorsePrefab, new Vector3(-3f, 0f, 0f), true), Follower("Wolf", new Vector3(3f, 0f, 3f), true),
        };
        stayers[3].m_dead = true;
        var before = Array.ConvertAll(stayers, character => character.transform.position);

        Teleport();

        foreach (var horse in new[] { scene.Ridden, scene.Following, byName })
        {
            var offset = horse.transform.position - ExampleScene.Destination;
            Assert.Equal(2.5f, (float)Math.Sqrt(offset.x * offset.x + offset.z * offset.z), 3);
            // The player faces +x, so behind is -x.
            Assert.True(offset.x < -1f, $"{horse.name} at {horse.transform.position}");
            Assert.Equal(scene.Player.transform.rotation, horse.transform.rotation);
            var zdo = horse.m_nview.GetZDO();
            Assert.Equal(horse.transform.position.x, zdo.GetPosition().x);
            Assert.Equal(horse.transform.position.z, zdo.GetPosition().z);
            Assert.Equal(horse.transform.rotation, zdo.GetRotation());
        }

        Assert.False(scene.Player.IsRiding());
        Assert.Equal(before, Array.ConvertAll(stayers, character => character.transform.position));
        Assert.DoesNotContain("Waypoint teleport:", _console.ToString());
    }

    private static ExampleScene Start()
    {
        var scene = ExampleScene.Build();
        ExampleScene.LoadPlugins();
        Time.RunFrames(3f);
        return scene;
    }

    private static void Teleport(bool teleportTames = false)
    {
        Waypoint.Teleport(ExampleScene.Destination, teleportTames);
        Time.RunFrames(3f);
    }

    // A tamed or untamed creature near the shrine whose ZDO says it follows the player.
    private static Character Follower(string prefab, Vector3 offset, bool tamed)
    {
        var character = ExampleScene.AddCharacter<Character>(prefab, prefab, ExampleScene.Shrine + offset, tamed);
        character.m_nview.GetZDO().Set(ZDOVars.s_follow, "Player");
        return character;
    }
}
