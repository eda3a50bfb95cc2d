using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using SolvoNo.WaypointTeleportsOdinHorse;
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
    private static readonly string s_configPath = Path.Combine("BepInEx", "config", Plugin.PluginGUID + ".cfg");
    private static readonly MethodInfo s_teleport = AccessTools.Method(typeof(Waypoint), "Teleport");
    private static readonly MethodBase[] s_patched =
        { s_teleport, AccessTools.Method(typeof(Waypoint), "GetTames"), AccessTools.Method(typeof(Localization), "SetupLanguage") };
    private static readonly FieldInfo s_configChanged = AccessTools.Field(typeof(Plugin), "s_configChanged");
    private static List<Character> s_tames = new();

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

        // Three horses take the three middle places of the ring, the middle one straight behind.
        var straightBehind = 0;
        foreach (var horse in new[] { scene.Ridden, scene.Following, byName })
        {
            var offset = horse.transform.position - ExampleScene.Destination;
            straightBehind += Math.Abs(offset.z) < 0.01f ? 1 : 0;
            Assert.Equal(2.5f, (float)Math.Sqrt(offset.x * offset.x + offset.z * offset.z), 3);
            // The player faces +x, so behind is -x.
            Assert.True(offset.x < -1f, $"{horse.gameObject.name} at {horse.transform.position}");
            Assert.Equal(scene.Player.transform.rotation, horse.transform.rotation);
            var zdo = horse.m_nview.GetZDO();
            Assert.Equal(horse.transform.position.x, zdo.m_position.x);
            Assert.Equal(horse.transform.position.z, zdo.m_position.z);
            Assert.Equal(horse.transform.rotation, zdo.m_rotation);
        }

        Assert.Equal(1, straightBehind);
        Assert.False(scene.Player.IsRiding());
        Assert.Equal(before, Array.ConvertAll(stayers, character => character.transform.position));
        Assert.DoesNotContain("Waypoint teleport:", _console.ToString());
    }

    [Fact]
    public void StartWritesTheConfigAndPatches()
    {
        Start();

        var config = File.ReadAllText(s_configPath);
        Assert.Contains("Enabled = True", config);
        Assert.Contains("Max Distance = 20", config);
        Assert.Contains("Debug Logging = False", config);
        Assert.All(s_patched, method => Assert.Contains(Plugin.PluginGUID, Harmony.GetPatchInfo(method)!.Owners));
    }

    [Fact]
    public void HitchedCartIsLeftBehind()
    {
        var scene = Start();
        var cartAt = scene.Cart.transform.position;

        Teleport();

        Assert.Null(scene.Cart.m_attachJoin);
        Assert.Equal(cartAt, scene.Cart.transform.position);
        Assert.Contains("[Center] Your cart was unhitched and left behind.", _console.ToString());
    }

    [Fact]
    public void HorsesSettleOnTheGroundAfterLanding()
    {
        var scene = Start();

        Waypoint.Teleport(ExampleScene.Destination, false);
        Time.RunFrames(0.5f);
        // The player has not arrived yet, so the ground there is not loaded.
        Assert.Equal(ExampleScene.Destination.y, scene.Following.transform.position.y);
        Time.RunFrames(2.5f);
        Assert.Equal(ExampleScene.GroundHeight + 0.2f, scene.Following.transform.position.y, 3);

        // Landing 0.1 m above the ground is standing already.
        Waypoint.Teleport(new Vector3(0f, ExampleScene.GroundHeight + 0.1f, 0f), false);
        Time.RunFrames(3f);
        Assert.Equal(ExampleScene.GroundHeight + 0.1f, scene.Following.transform.position.y);
    }

    [Fact]
    public void WaypointsTameListLeavesOutTheMovedHorses()
    {
        var scene = Start();
        var wolf = Follower("Wolf", new Vector3(3f, 0f, 3f), true);

        WithPatch(AccessTools.Method(typeof(Waypoint), "GetTames"), null, Patch(nameof(KeepTames)), () => Teleport(teleportTames: true));

        Assert.DoesNotContain(scene.Ridden, s_tames);
        Assert.DoesNotContain(scene.Following, s_tames);
        Assert.Equal(new[] { scene.Waiting, wolf }, s_tames);
        Assert.Equal(ExampleScene.Destination, wolf.transform.position);
    }

    [Fact]
    public void TeleportThatDoesNotStartLeavesTheHorses()
    {
        var scene = Start();
        var before = scene.Following.transform.position;

        // Once reported as started with the player left at the shrine, once teleporting but reported as failed.
        WithPatch(s_teleport, Patch(nameof(SkipTeleport)), null, () => Teleport());
        WithPatch(s_teleport, null, Patch(nameof(FailTeleport), Priority.First), () => Teleport());

        Assert.Equal(before, scene.Following.transform.position);
        Assert.NotNull(scene.Cart.m_attachJoin);
        Assert.True(scene.Player.IsRiding());
        scene.Player.transform.position = ExampleScene.Shrine;
        // Nothing chosen is carried over to the next tame list.
        Assert.Contains(scene.Ridden, Waypoint.GetTames(scene.Player));
    }

    [Fact]
    public void NoHorseIsTakenFromAPlayerThatCannotTravel()
    {
        var scene = Start();
        var before = scene.Following.transform.position;
        var cases = new Action[]
        {
            () => scene.Player.m_dead = true,
            () => scene.Player.m_teleporting = true,
            () => scene.Player.m_teleportCooldown = 1.5f,
        };

        foreach (var setUp in cases)
        {
            scene.Player.transform.position = ExampleScene.Shrine;
            setUp();
            Teleport();
            Assert.Equal(before, scene.Following.transform.position);
            Assert.True(scene.Player.IsRiding());
            scene.Player.m_dead = false;
        }
    }

    [Fact]
    public void EditedSettingsTakeEffectOnTheNextTeleport()
    {
        var scene = Start();
        EditConfig("Enabled = True", "Enabled = False");
        Teleport();
        Assert.Equal(ExampleScene.Shrine + new Vector3(5f, 0f, 0f), scene.Following.transform.position);

        // 100 m is clamped into the range, to 50.
        EditConfig("Enabled = False", "Enabled = True", "Max Distance = 20", "Max Distance = 100");
        var near = Follower(ExampleScene.HorsePrefab, new Vector3(30f, 0f, 0f), true);
        var far = Follower(ExampleScene.HorsePrefab, new Vector3(55f, 0f, 0f), true);
        scene.Player.transform.position = ExampleScene.Shrine;
        Teleport();
        Assert.NotEqual(ExampleScene.Shrine + new Vector3(30f, 0f, 0f), near.transform.position);
        Assert.Equal(ExampleScene.Shrine + new Vector3(55f, 0f, 0f), far.transform.position);

        // A file that cannot be parsed keeps the values, and is tried again on the next teleport.
        EditConfig("[1 - General]", "[1 - General");
        Thread.Sleep(300);
        var nearAgain = Follower(ExampleScene.HorsePrefab, new Vector3(30f, 0f, 0f), true);
        scene.Player.transform.position = ExampleScene.Shrine;
        Teleport();
        Assert.Contains("Could not reload the config, keeping the current values", _console.ToString());
        Assert.NotEqual(ExampleScene.Shrine + new Vector3(30f, 0f, 0f), nearAgain.transform.position);
        Assert.True((bool)s_configChanged.GetValue(null)!);
    }

    [Fact]
    public void WordsComeFromTheLanguageFile()
    {
        ExampleScene.Build();
        // Set up before the plugin loads, as the game may do.
        var localization = Localization.instance;
        ExampleScene.LoadPlugins();
        Assert.Equal("Your cart was unhitched and left behind.", localization.Localize("$wtoh_cart_left"));

        var folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "Translations");
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "German.txt"),
            new[] { "wtoh_cart_left = Wagen = weg", "# wtoh_cart_left = comment", "wtoh_cart_left =", "= empty key", "no separator" });
        try
        {
            localization.SetupLanguage("German");
        }
        finally
        {
            Directory.Delete(folder, true);
        }

        Assert.Equal("Wagen = weg", localization.Localize("$wtoh_cart_left"));
        Assert.Equal(new[] { "wtoh_cart_left" }, localization.m_translations.Keys);
    }

    [Fact]
    public void MissingOrChangedWaypointsIsReported()
    {
        var scene = ExampleScene.Build();
        var alone = new GameObject("BepInEx_Manager");
        alone.AddComponent<Plugin>();
        // Then a plugin listed under Waypoints' GUID whose assembly holds no shrine class.
        Chainloader.PluginInfos["RustyMods.Waypoints"] = Chainloader.PluginInfos[Plugin.PluginGUID];
        alone.AddComponent<Plugin>();
        Assert.Equal(3, _console.ToString().Split("Could not find Waypoints' shrine code").Length);
        Assert.DoesNotContain(Plugin.PluginGUID, Harmony.GetPatchInfo(s_teleport)?.Owners ?? Enumerable.Empty<string>());
        UnityEngine.Object.Destroy(alone);

        // A Waypoints whose shrine class moved and whose tame list changed: warned about, horses still come along.
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Waypoints.Behaviors.ChangedWaypointsPlugin>();
        manager.AddComponent<Plugin>();
        Assert.Contains("Keep Waypoints' \"Teleport Tames\" off", _console.ToString());
        Time.RunFrames(3f);
        Waypoints.Behaviors.Waypoint.Teleport(ExampleScene.Destination, false);
        Time.RunFrames(3f);
        Assert.NotEqual(ExampleScene.Shrine + new Vector3(5f, 0f, 0f), scene.Following.transform.position);
    }

    [Fact]
    public void DedicatedServerPatchesNothing()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = _folder };
        start.ArgumentList.Add(typeof(ExampleScene).Assembly.Location);
        start.ArgumentList.Add("-nographics");
        using var example = Process.Start(start)!;
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Contains("Headless server detected", output);
        Assert.Contains($"Following horse: {ExampleScene.Shrine + new Vector3(5f, 0f, 0f)}", output);
    }

    [Fact]
    public void UnloadedPluginLeavesTheHorses()
    {
        var scene = Start();
        var before = scene.Following.transform.position;

        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<Plugin>().Single().gameObject);
        // With the watcher gone, an edit of the .cfg is no longer seen.
        s_configChanged.SetValue(null, false);
        File.AppendAllText(s_configPath, "\n");
        Thread.Sleep(300);
        Assert.False((bool)s_configChanged.GetValue(null)!);
        Teleport();

        Assert.All(s_patched, method => Assert.DoesNotContain(Plugin.PluginGUID, Harmony.GetPatchInfo(method)!.Owners));
        Assert.Equal(before, scene.Following.transform.position);
    }

    [Fact]
    public void DebugLoggingWritesOneLinePerTeleport()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(s_configPath)!);
        File.WriteAllText(s_configPath, "[9 - Debug]\nDebug Logging = true\n");
        Start();

        Teleport();

        var line = Assert.Single(_console.ToString().Split('\n'), text => text.Contains("Waypoint teleport:"));
        Assert.Contains("moved 2 horse(s) to (-200.00, 13.00, 400.00).", line);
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

    // Edits the .cfg as a user would, then waits for the plugin's file watcher to see it.
    private static void EditConfig(params string[] replacements)
    {
        var text = File.ReadAllText(s_configPath);
        for (var index = 0; index < replacements.Length; index += 2)
        {
            text = text.Replace(replacements[index], replacements[index + 1]);
        }

        s_configChanged.SetValue(null, false);
        File.WriteAllText(s_configPath, text);
        Assert.True(SpinWait.SpinUntil(() => (bool)s_configChanged.GetValue(null)!, 5000));
    }

    private static HarmonyMethod Patch(string name, int priority = Priority.Normal) =>
        new(typeof(JobTests), name) { priority = priority };

    // Runs a teleport with one more patch of the test's own on Waypoints' Teleport or GetTames.
    private static void WithPatch(MethodBase original, HarmonyMethod? prefix, HarmonyMethod? postfix, Action teleport)
    {
        var harmony = new Harmony("tests");
        harmony.Patch(original, prefix, postfix);
        try
        {
            teleport();
        }
        finally
        {
            harmony.UnpatchSelf();
        }
    }

    // Runs after the plugin's postfix, so it sees the list as Waypoints gets it.
    private static void KeepTames(List<Character> __result) => s_tames = new List<Character>(__result);

    // Skips Waypoints' Teleport and reports it done.
    private static bool SkipTeleport(ref bool __result) => !(__result = true);

    // Runs before the plugin's postfix.
    private static void FailTeleport(ref bool __result) => __result = false;
}
