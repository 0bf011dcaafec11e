// Stand-in for the game engine's object model (Object, GameObject, Component, MonoBehaviour):
// only what 002_part and 003_ChatClientUnity call. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideInHierarchy = 1,
        HideAndDontSave = 2,
    }

    public class Object
    {
        public string name = "";

        internal bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;

            if (obj is GameObject go)
            {
                foreach (var component in go.components)
                    Destroy(component);
            }
            obj.destroyed = true;

            if (obj is MonoBehaviour behaviour)
                EngineHost.Remove(behaviour);
        }

        // No scenes are unloaded here, so every object already outlives a level load.
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class Material : Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public HideFlags hideFlags;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);

            if (component is MonoBehaviour behaviour)
                EngineHost.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine at once up to its first yield; the host resumes it each frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineHost.StartCoroutine(this, routine);
        }
    }
}
