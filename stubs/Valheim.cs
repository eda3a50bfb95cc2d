// Stand-in for the game, Valheim (its global-namespace classes, fields public as a publicized assembly shows
// them): characters, the player's teleport, network objects, the world's ground, carts and words. Plain game
// rules only, enough for the plugin's code to run; no networking, AI or physics.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same text on every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The hashes here do not match the game's own GetStableHashCode, which uses another
            // formula. Keys hashed here are the same only within this stub.
            var hash = (int)2166136261;
            foreach (var character in text)
            {
                hash = (hash ^ character) * 16777619;
            }

            return hash;
        }
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();

    public ZNetView m_nview = null!;
    public BaseAI? m_baseAI;
    public Rigidbody? m_body;
    public bool m_tamed;
    public bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;

    protected virtual void Awake() => s_characters.Add(this);
    private void OnDestroy() => s_characters.Remove(this);
}

public class Player : Character
{
    // How long the loading screen lasts before the player stands at the destination.
    private const float TeleportSeconds = 1f;

    public static Player? m_localPlayer;

    public string m_playerName = "Player";
    public float m_teleportCooldown;
    public bool m_teleporting;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public IDoodadController? m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    public string GetPlayerName() => m_playerName;
    public bool IsTeleporting() => m_teleporting;
    public bool IsRiding() => m_doodadController is Sadle;
    public void StopDoodadControl() => m_doodadController = null;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The cooldown and a teleport already under way are not checked, and distantTeleport is
        // ignored, so this always returns true. The game refuses a teleport while one is running
        // or too soon after the last.
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        return true;
    }

    public void Message(MessageHud.MessageType type, string text) => System.Console.WriteLine($"[{type}] {text}");

    private void Update()
    {
        m_teleportCooldown += Time.deltaTime;
        if (m_teleporting && (m_teleportTimer += Time.deltaTime) >= TeleportSeconds)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
    }
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
    public GameObject? m_follow;

    public GameObject? GetFollowTarget() => m_follow;
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_views = new();

    public ZDO? m_zdo;

    public ZDO GetZDO() => m_zdo!;
    public bool IsValid() => m_zdo is not null;
    // This one peer owns every object already.
    public void ClaimOwnership()
    {
    }

    private void Awake() => s_views.Add(this);
    private void OnDestroy() => s_views.Remove(this);
}

public record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<int, object> _values = new();

    public ZDOID m_uid = new(1, ++s_nextId);
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void Set(int hash, bool value) => _values[hash] = value;
    public void Set(int hash, string value) => _values[hash] = value;
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out var value) ? (bool)value : defaultValue;
    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out var value) ? (string)value : defaultValue;
    public void SetPosition(Vector3 position) => m_position = position;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZNetScene : MonoBehaviour
{
    // How far around the player the world is loaded.
    private const float LoadedRadius = 64f;

    public static ZNetScene? instance;

    public GameObject? FindInstance(ZDOID id) =>
        ZNetView.s_views.FirstOrDefault(view => view.m_zdo is not null && view.m_zdo.m_uid == id)?.gameObject;

    public bool IsAreaReady(Vector3 point) =>
        Player.m_localPlayer is { } player && !player.IsTeleporting() &&
        (point - player.transform.position).sqrMagnitude <= LoadedRadius * LoadedRadius;

    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance = null!;

    // The world here is flat ground at this height.
    public float m_groundHeight;

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    /// <summary>
    /// heightMargin is ignored, and any point at or above the flat ground counts as solid. The game
    /// finds the height with a ray cast from above the point.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = m_groundHeight;
        return p.y >= m_groundHeight;
    }

    private void Awake() => instance = this;
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2,
    }
}

public interface IDoodadController
{
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public Character? m_character;

    public Character? GetCharacter() => m_character;
}

public class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new();

    public ConfigurableJoint? m_attachJoin;

    public void Detach()
    {
        if (m_attachJoin is not null)
        {
            Object.Destroy(m_attachJoin);
            m_attachJoin = null;
        }
    }

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
}

public class Localization
{
    public static Localization? m_instance;

    public Dictionary<string, string> m_translations = new();
    private string m_language = "";

    public static Localization instance
    {
        get
        {
            if (m_instance is null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }

            return m_instance;
        }
    }

    // Selecting a language drops the words of the one before.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // No words are loaded for the language. The game reads that language's translations here,
        // so a Localize call right after this gives back its keys with their $ unchanged.
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}
