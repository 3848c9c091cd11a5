// Stand-in for the Unity engine's object model: objects with Unity's bool test, components, and
// behaviours that the host sends messages (Awake, Update, LateUpdate) by name, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object() => live.Add(this);

        /// <summary>Unity's test: false for null and for a destroyed object.</summary>
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            live.Remove(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        public override string ToString() => name;
    }

    public class Component : Object
    {
        /// <summary>Calls the named method, public or not, as Unity calls Awake and Update.</summary>
        public void SendMessage(string methodName)
            => GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(this, null);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
