// Stand-in for the Unity engine (UnityEngine): the math, objects and components the plugin and the other
// stand-ins call, and a frame loop (Time.RunFrames) for the host's part. No physics, rendering or scene files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float factor) => new(a.x * factor, a.y * factor, a.z * factor);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Unity turns about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, new Vector3(0f, 1f, 0f)) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, new Vector3(0f, 0f, 1f));

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var half = degrees * (float)Math.PI / 360f;
            var sine = (float)Math.Sin(half);
            return new Quaternion(axis.x * sine, axis.y * sine, axis.z * sine, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            var turned = rotation * new Quaternion(point.x, point.y, point.z, 0f) *
                         new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
            return new Vector3(turned.x, turned.y, turned.z);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
    }

    public class Object
    {
        public string name = "";

        /// <summary>
        /// The object goes at once, and OnDestroy runs inside this call. Unity destroys at the end
        /// of the frame. It also refuses to destroy a Transform component, which this method
        /// removes like any other.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.s_live.Remove(gameObject);
                foreach (var component in gameObject._components.ToList())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject._components.Remove(component))
            {
                MonoBehaviour.s_coroutines.RemoveAll(routine => routine.Owner == component);
                component.Call("OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_live.SelectMany(gameObject => gameObject._components.Prepend<Object>(gameObject)).OfType<T>().ToArray();

        // Unity calls its messages (Awake, Update, OnDestroy) whatever their access, on the class or a base.
        internal void Call(string message)
        {
            for (var type = GetType(); type is not null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is not null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new();
        internal readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            s_live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T? GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        /// <summary>
        /// A plain world position with no parent. In Unity, position is a property worked out
        /// through the parent hierarchy, and children move with their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) => (Owner, Routine) = (owner, routine);

        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal float ResumeAt;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<Coroutine> s_coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (Resume(coroutine))
            {
                s_coroutines.Add(coroutine);
            }

            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => s_coroutines.Remove(routine);

        // Runs the routine to its next yield; false once it has ended.
        internal static bool Resume(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                return false;
            }

            coroutine.ResumeAt = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Time
    {
        private const float FrameSeconds = 0.05f;

        public static float time { get; private set; }
        /// <summary>
        /// Every frame lasts exactly 0.05 seconds, so twenty Update calls make one second of
        /// Time.time. In Unity, deltaTime changes from frame to frame.
        /// </summary>
        public static float deltaTime => FrameSeconds;

        // The host's game loop: each frame moves the clock on, updates every live component and resumes the
        // coroutines that are due.
        public static void RunFrames(float seconds)
        {
            for (var frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++)
            {
                time += FrameSeconds;
                foreach (var component in GameObject.s_live.SelectMany(gameObject => gameObject._components).ToList())
                {
                    component.Call("Update");
                }

                foreach (var coroutine in MonoBehaviour.s_coroutines.ToList())
                {
                    if (coroutine.ResumeAt <= time && MonoBehaviour.s_coroutines.Contains(coroutine) &&
                        !MonoBehaviour.Resume(coroutine))
                    {
                        MonoBehaviour.s_coroutines.Remove(coroutine);
                    }
                }
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        /// <summary>
        /// Nothing applies these velocities, so the body never moves by itself. In Unity, the
        /// physics step moves the body by them.
        /// </summary>
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
    }

    public class Joint : Component
    {
        public Rigidbody? connectedBody;
    }

    public class ConfigurableJoint : Joint
    {
    }

    public static class SystemInfo
    {
        // The game's dedicated server runs with -nographics, which leaves Unity with no graphics device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics")
                ? Rendering.GraphicsDeviceType.Null
                : Rendering.GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Null = 4,
    }
}
