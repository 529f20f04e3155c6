// Stand-in for the Unity engine, not the engine: only the members that RemoteInspector calls,
// kept in memory so that the component can run outside Unity.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum HideFlags { None = 0, HideInHierarchy = 1 }

    public class Object {
        private static readonly List<Object> objects = new List<Object>();

        public string name;
        public HideFlags hideFlags;

        protected Object() {
            objects.Add(this);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object {
            // Objects are never taken out of this shared list, so everything created during a run
            // stays findable; Unity leaves destroyed objects out.
            return objects.OfType<T>().Where(o => includeInactive || (o as GameObject ?? (o as Component).gameObject).activeInHierarchy).ToArray();
        }
    }

    public class GameObject : Object {
        private readonly Transform ownTransform = new Transform();
        private bool active = true;

        public bool isStatic;

        public GameObject(string name) {
            this.name = name;
            ownTransform.owner = this;
        }

        public Transform transform {
            get { return ownTransform; }
        }

        public bool activeSelf {
            get { return active; }
        }

        /// <summary>
        /// Internal in this stub, while activeInHierarchy is public in Unity.
        /// </summary>
        internal bool activeInHierarchy {
            get { return active && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) {
            active = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            T component = new T();
            component.owner = this;
            return component;
        }
    }

    public class Component : Object {
        internal GameObject owner;

        public GameObject gameObject {
            get { return owner; }
        }
    }

    public class Transform : Component, IEnumerable {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent {
            get { return parentTransform; }
            set {
                if (parentTransform != null)
                    parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null)
                    value.children.Add(this);
            }
        }

        public Transform root {
            get { return parentTransform == null ? this : parentTransform.root; }
        }

        public IEnumerator GetEnumerator() {
            return children.GetEnumerator();
        }
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
    }

    public class Canvas : Behaviour {
    }

    public class Renderer : Component {
        public bool enabled = true;
    }

    public static class Debug {
        public static void Log(object message) {
            System.Console.WriteLine(message);
        }

        public static void LogError(object message) {
            System.Console.Error.WriteLine(message);
        }
    }
}
