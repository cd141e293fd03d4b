// Stand-in for the Unity engine's UnityEngine.Object and Resources: names, destruction that
// compares equal to null, finding live components, and Instantiate's copy of a hierarchy. It is
// not the engine; it keeps the objects that the plug-in and the game make and copies them the way
// the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null)
            {
                return !Alive(a) && !Alive(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && !Alive(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal static bool Alive(Object o)
        {
            return (object)o != null && !o.m_destroyed;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Copy(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Copy(original, null, position, rotation);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Copy(original, parent, null, null);
        }

        // The engine destroys at the end of the frame; here both forms act at once.
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.DestroyTree();
            }
            else if (obj is Component c)
            {
                c.gameObject.Detach(c);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        // Components on objects that are active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are gathered, so a T such as Material or GameObject gives an empty
            // array here, where Unity returns the matching loaded objects.
            return GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        private static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            // Only GameObjects and components can be copied here; any other Object, such as a
            // Material, fails this cast, whereas Unity clones it.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            if (position.HasValue)
            {
                root.transform.position = position.Value;
                root.transform.rotation = rotation.Value;
            }
            root.Wake();
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.m_activeSelf = source.activeSelf;
            copy.layer = source.layer;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform))
                {
                    Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.Attach(made);
                    map[c] = made;
                }
            }
            foreach (Transform child in source.transform.m_children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        // Public and [SerializeField] fields, as the engine serializes them.
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unlike Unity, which does not serialize readonly fields, readonly fields pass
                    // this test and are copied.
                    if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object value;
                if (TryCopy(f.GetValue(from), map, out value))
                {
                    f.SetValue(to, value);
                }
            }
        }

        // A reference into the copied hierarchy points at the copy; [Serializable] plain classes,
        // arrays and lists are copied; what the engine does not serialize is left as made.
        private static bool TryCopy(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            // Any struct is copied as it stands, whereas Unity copies a custom struct's fields
            // only when it is marked [Serializable]; a null reference stays null, whereas Unity
            // would give a serializable class field a new instance.
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return true;
            }
            if (value is Object o)
            {
                Object mapped;
                if (map.TryGetValue(o, out mapped))
                {
                    copy = mapped;
                }
                return true;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array result = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object element;
                    if (!TryCopy(array.GetValue(i), map, out element))
                    {
                        return false;
                    }
                    result.SetValue(element, i);
                }
                copy = result;
                return true;
            }
            // Unlike Unity, which does not serialize nested collections, a list or array holding
            // lists or arrays is copied here too.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object element;
                    if (!TryCopy(item, map, out element))
                    {
                        return false;
                    }
                    result.Add(element);
                }
                copy = result;
                return true;
            }
            bool serializable = (type.Attributes & TypeAttributes.Serializable) != 0
                && !typeof(Delegate).IsAssignableFrom(type)
                && (type.Namespace == null || !type.Namespace.StartsWith("System", StringComparison.Ordinal));
            if (!serializable)
            {
                return false;
            }
            copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, map);
            return true;
        }
    }

    public static class Resources
    {
        // Every component, on inactive objects and held prefabs too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components are gathered, so assets such as materials, meshes or textures are
            // never returned, unlike Unity, where this finds loaded assets as well.
            return GameObject.s_all.SelectMany(g => g.GetComponents<T>()).ToArray();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
