// Stand-in of the Unity engine: objects, game objects, components, transforms, behaviours and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) { if (obj) PlayerLoop.ScheduleDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) PlayerLoop.DestroyNow(obj); }

        internal virtual Object StandInClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // Any other object is copied member by member, so its reference fields stay shared.
            // Given a component, this returns a lone copy that still points at the same game
            // object; Unity instead clones the component's whole game object and returns the
            // matching component of the copy.
            if (!(original is GameObject prefab)) return (T)original.StandInClone();
            // Only game objects built by a prefab builder can be cloned here. Unity also clones
            // game objects that live in a scene, together with their children and components.
            if (prefab.prefabBuilder == null) throw new NotSupportedException("The engine stand-in instantiates prefabs only: " + prefab.name);
            var copy = prefab.prefabBuilder();
            copy.name = prefab.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, instantiateInWorldSpace);
            PlayerLoop.Refresh(copy);
            return (T)(Object)copy;
        }

        static IEnumerable<T> Found<T>(bool includeInactive) where T : Object =>
            PlayerLoop.All.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy);

        public static T FindAnyObjectByType<T>() where T : Object => Found<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Found<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Found<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => Found<T>(false).ToArray();
    }

    public class ScriptableObject : Object { }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        internal Func<GameObject> prefabBuilder;
        internal Scene ownScene;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            ownScene = SceneManager.activeScene;
            transform = new Transform();
            Attach(transform);
            PlayerLoop.Register(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer value is stored as given, while Unity reports an error for a layer outside 0
        /// to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.ownScene;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            PlayerLoop.Refresh(this);
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                replacement.TakeOver(transform);
                components[components.IndexOf(transform)] = replacement;
                replacement.gameObject = this;
                transform.destroyed = true;
                transform = replacement;
                return replacement;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && components.Any(type.IsInstanceOfType))
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because it disallows multiple components.");
                return null;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            PlayerLoop.Added(component);
            PlayerLoop.Refresh(component);
            return component;
        }

        internal void Remove(Component component) => components.Remove(component);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal bool awoken, enabledState;
        internal virtual bool WantsEnabled => gameObject.activeInHierarchy;
        internal virtual void StandInEnable() { }
        internal virtual void StandInDisable() { }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; if (gameObject != null) PlayerLoop.Refresh(this); }
        }
        public bool isActiveAndEnabled => enabledState;
        internal override bool WantsEnabled => enabledValue && base.WantsEnabled;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        Vector3 localPositionValue, localScaleValue = Vector3.one;
        Quaternion localRotationValue = Quaternion.identity;

        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue; localRotationValue = old.localRotationValue; localScaleValue = old.localScaleValue;
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parentValue = this;
        }

        public Transform parent => parentValue;
        internal Transform root => parentValue == null ? this : parentValue.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentValue) return;
            Vector3 worldPosition = position; Quaternion worldRotation = rotation; Vector3 worldScale = localToWorldMatrix.lossyScale;
            var oldScene = gameObject.scene;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            gameObject.ownScene = oldScene;
            if (worldPositionStays)
            {
                position = worldPosition; rotation = worldRotation;
                var parentScale = newParent == null ? Vector3.one : newParent.localToWorldMatrix.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            PlayerLoop.Refresh(gameObject);
        }
        static float Divide(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentValue == null ? localPositionValue : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { localPositionValue = localPosition; localRotationValue = localRotation; }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
        /// <summary>
        /// Enumeration walks a copy of the child list taken when it starts, so children added or
        /// reparented during the loop don't change it. Unity's enumerator reads the live children
        /// by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : PropertyAttribute
    {
        public readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public abstract class PropertyAttribute : Attribute { }

    public class UnityException : SystemException
    {
        public UnityException(string message) : base(message) { }
    }
}
