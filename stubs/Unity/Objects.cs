// Stand-in for the Unity engine's object model: objects with existence semantics, game objects,
// components and behaviours, transforms with parent chains, and Instantiate/Destroy. Plain bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int lastId;
        [NonSerialized] private readonly int id = ++lastId;
        [NonSerialized] internal bool destroyed;
        private string objectName = "";

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) => Engine.Objects.Add(this);

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>True while the object exists and is not destroyed.</summary>
        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

        /// <summary>A destroyed object equals null; two live objects are equal only if they are one.</summary>
        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y.destroyed;
            if (y is null) return x.destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Clone(original, parent, worldPositionStays);
        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.Pending.Add(obj); }
        /// <summary>
        /// The target's hierarchy root is marked persistent even when the target is a child object.
        /// Unity's DontDestroyOnLoad works only on root objects, or components on them, and only
        /// warns for others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var owner = target as GameObject ?? (target as Component)?.gameObject;
            if (owner) owner.transform.root.gameObject.persistent = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool persistent;
        [NonSerialized] private readonly Transform transformComponent;
        private bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        /// <summary>A RectTransform among the types replaces the plain Transform, as for UI objects.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transformComponent = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transformComponent);
            Engine.GameObjects.Add(this);
            foreach (var type in components.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = Engine.Create(type);
            Attach(component);
            component.OnAdded();
            if (activeInHierarchy) Engine.Wake(component);
            return component;
        }
        internal void Attach(Component component) { component.owner = this; components.Add(component); }

        public T GetComponent<T>() where T : class =>
            components.FirstOrDefault(component => !component.destroyed && component is T) as T;
        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            transform.GetComponentInChildren<T>(includeInactive);

        /// <summary>This object and every object below it, depth first; inactive ones only on request.</summary>
        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var item in child.gameObject.Subtree(includeInactive)) yield return item;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set => owner.name = value; }
        internal virtual void OnAdded() { }

        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            owner.Subtree(includeInactive).Select(item => item.GetComponent<T>()).FirstOrDefault(found => found != null);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            new Il2CppReferenceArray<T>(owner.Subtree(includeInactive)
                .SelectMany(item => item.components.OfType<T>().Where(found => !found.destroyed)).ToArray());
        /// <summary>
        /// Unlike Unity, this walks up through inactive objects too and can return their
        /// components. Unity's GetComponentInParent without includeInactive skips components on
        /// inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var node = transform; node is not null; node = node.parent)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken;
        /// <summary>
        /// This stub has no enabled flag, so only liveness and activeInHierarchy are checked.
        /// Unity's isActiveAndEnabled also needs the behaviour itself to be enabled.
        /// </summary>
        public bool isActiveAndEnabled => !destroyed && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is dropped and the object is built through the parameterless base with a
        /// zero pointer. The interop MonoBehaviour passes the given pointer on to its base.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentNode;
        [NonSerialized] internal readonly List<Transform> children = new();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.Normalized(); }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Transform parent => parentNode;
        public Transform root => parentNode is null ? this : parentNode.root;

        public Vector3 position
        {
            get => parentNode is null ? localPositionValue : parentNode.localToWorldMatrix.MultiplyPoint3x4(localPositionValue);
            set => localPositionValue = parentNode is null ? value : parentNode.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentNode is null ? localRotationValue : parentNode.rotation * localRotationValue;
            set => localRotation = parentNode is null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }
        public Vector3 lossyScale => parentNode is null ? localScaleValue : Vector3.Scale(parentNode.lossyScale, localScaleValue);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentNode is null ? local : parentNode.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var local = Matrix4x4.InverseTRS(localPositionValue, localRotationValue, localScaleValue);
                return parentNode is null ? local : local * parentNode.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            bool was = gameObject.activeInHierarchy;
            parentNode?.children.Remove(this);
            parentNode = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var scale = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
            }
            Engine.ActivationChanged(gameObject, was);
        }

        /// <summary>
        /// A root transform always reports 0 here. Unity gives its place among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentNode?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // Root transforms are left where they are. Unity reorders them among the scene's root
            // objects.
            if (parentNode is null) return;
            parentNode.children.Remove(this);
            parentNode.children.Insert(Math.Clamp(index, 0, parentNode.children.Count), this);
        }
        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node is not null; node = node.parentNode)
                if (ReferenceEquals(node, parent)) return true;
            return false;
        }
    }

    public class RectTransform : Transform { }
}
