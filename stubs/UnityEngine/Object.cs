/*
 * Stand-in for Unity's UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, Camera
 * and HideFlags, with only the members the plugin and its start call. It keeps every live object
 * in creation order, so lookups and the frame loop see them as the engine would.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        /// <summary>
        /// Every object not yet destroyed, oldest first.
        /// </summary>
        internal static readonly List<Object> Live = new List<Object>();

        private bool _destroyed;
        internal bool KeptOnLoad;

        public string name;

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Unity's null rule: a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftGone = (object)left == null || left._destroyed;
            bool rightGone = (object)right == null || right._destroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public static implicit operator bool(Object value)
        {
            return value != null;
        }

        public override bool Equals(object other)
        {
            return other is Object && this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroys at once rather than at the end of the frame; a game object takes its
        /// components and children with it.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
            {
                return;
            }

            target._destroyed = true;
            Live.Remove(target);
            if (target is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (target is Transform transform)
            {
                transform.SetParent(null, false);
                foreach (Transform child in transform.Children.ToArray())
                {
                    Destroy(child.gameObject);
                }
            }

            if (target is Component owned)
            {
                owned.gameObject.Components.Remove(owned);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            target.KeptOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object found in Live)
            {
                if (found is T typed)
                {
                    return typed;
                }
            }

            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public HideFlags hideFlags;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Calls the component's Awake, private or not, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
            {
                awake.Invoke(component, null);
            }

            return component;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in Components)
            {
                if (component is T typed)
                {
                    found.Add(typed);
                }
            }

            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
