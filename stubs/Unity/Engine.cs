// Stand-in for the Unity player loop and its services: the frame the host steps (Update, then
// LateUpdate, then deferred destruction), messages such as Awake and OnDestroy, Instantiate's copy,
// time, application info, scenes, random numbers, input, cameras, physics queries and resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: it steps frames and keeps the live objects.</summary>
    public static class Engine
    {
        internal static readonly System.Collections.Generic.List<Object> Objects = new();
        internal static readonly System.Collections.Generic.List<GameObject> GameObjects = new();
        internal static readonly System.Collections.Generic.List<Object> Pending = new();
        private static readonly System.Collections.Generic.Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>One frame: clocks advance, Update then LateUpdate run on every active and enabled
        /// MonoBehaviour, and objects destroyed during the frame are gone.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = GameObjects.ToArray().Where(item => item.activeInHierarchy)
                .SelectMany(item => item.components.OfType<MonoBehaviour>()).ToArray();
            // Start is never sent in this stub, unlike Unity, which calls it once before a
            // behaviour's first Update; FixedUpdate is not run either.
            foreach (var behaviour in behaviours) if (behaviour.isActiveAndEnabled) Message(behaviour, "Update");
            foreach (var behaviour in behaviours) if (behaviour.isActiveAndEnabled) Message(behaviour, "LateUpdate");
            DestroyPending();
        }

        /// <summary>Steps frames of the given length until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1 / 60f)
        {
            for (float elapsed = 0; elapsed < seconds - 1e-4f; elapsed += deltaTime) Step(deltaTime);
        }

        /// <summary>Calls a message method such as Awake or Update if the behaviour declares one; an
        /// exception is logged, as the engine does, and the frame goes on.</summary>
        internal static void Message(Behaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!messages.TryGetValue((type, name), out var method))
            {
                for (var declaring = type; method == null && declaring != typeof(Behaviour); declaring = declaring.BaseType)
                    method = declaring.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[(type, name)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine($"[Error  :     Unity] {exception.InnerException}");
            }
        }

        internal static Component Create(Type type) =>
            (Component)(type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : Activator.CreateInstance(type, IntPtr.Zero));

        internal static void Wake(Component component)
        {
            if (component is not Behaviour behaviour || component.destroyed) return;
            if (!behaviour.awoken) { behaviour.awoken = true; Message(behaviour, "Awake"); }
            if (behaviour.gameObject.activeInHierarchy) Message(behaviour, "OnEnable");
        }

        /// <summary>Awake and OnEnable when an object becomes active in the hierarchy, OnDisable when it stops.</summary>
        internal static void ActivationChanged(GameObject item, bool wasActive)
        {
            bool active = item.activeInHierarchy;
            if (active == wasActive) return;
            foreach (var node in item.Subtree(true).Where(node => node.activeSelf).ToArray())
                foreach (var component in node.components.ToArray())
                    if (active) Wake(component);
                    else if (component is Behaviour { awoken: true } behaviour) Message(behaviour, "OnDisable");
        }

        internal static void DestroyPending()
        {
            if (Pending.Count == 0) return;
            while (Pending.Count > 0)
            {
                var batch = Pending.ToArray();
                Pending.Clear();
                foreach (var item in batch) DestroyNow(item);
            }
            Objects.RemoveAll(item => item.destroyed);
            GameObjects.RemoveAll(item => item.destroyed);
        }

        private static void DestroyNow(Object target)
        {
            if (target.destroyed || target is Transform) return;
            if (target is not GameObject && target is not Component) { target.destroyed = true; return; }
            var root = target as GameObject;
            var nodes = root ? root.Subtree(true).ToArray() : Array.Empty<GameObject>();
            var doomed = root ? nodes.SelectMany(node => node.components).ToArray() : new[] { (Component)target };
            foreach (var behaviour in doomed.OfType<Behaviour>().Where(item => item.isActiveAndEnabled && item.awoken).ToArray())
                Message(behaviour, "OnDisable");
            foreach (var behaviour in doomed.OfType<Behaviour>().Where(item => item.awoken).ToArray())
                Message(behaviour, "OnDestroy");
            foreach (var component in doomed) component.destroyed = true;
            if (target is Component single) single.gameObject.components.Remove(single);
            foreach (var node in nodes) node.destroyed = true;
            if (root) root.transform.parentNode?.children.Remove(root.transform);
        }

        /// <summary>Loading a level destroys every root object not kept with DontDestroyOnLoad.</summary>
        internal static void UnloadScene()
        {
            Pending.AddRange(GameObjects.Where(item => !item.destroyed && item.transform.parent is null && !item.persistent));
            DestroyPending();
        }

        /// <summary>Instantiate: assets copy their fields; a game object copies its hierarchy and
        /// components, references inside it pointing at the copies; Awake runs on the copy if active.</summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is not GameObject && original is not Component)
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, null);
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new System.Collections.Generic.Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new System.Collections.Generic.List<(Component From, Component To)>();
            GameObject Copy(GameObject from, Transform into)
            {
                var copy = new GameObject(from.name, from.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                copy.layer = from.layer;
                map[from] = copy;
                map[from.transform] = copy.transform;
                copy.transform.parentNode = into;
                into?.children.Add(copy.transform);
                copy.transform.localPosition = from.transform.localPosition;
                copy.transform.localRotation = from.transform.localRotation;
                copy.transform.localScale = from.transform.localScale;
                foreach (var component in from.components.Where(item => item is not Transform && !item.destroyed))
                {
                    var clone = Create(component.GetType());
                    copy.Attach(clone);
                    map[component] = clone;
                    pairs.Add((component, clone));
                }
                if (!from.activeSelf) copy.SetActive(false);
                foreach (var child in from.transform.children.Where(item => !item.destroyed))
                    Copy(child.gameObject, copy.transform);
                return copy;
            }
            bool active = source.activeSelf;
            var root = Copy(source, null);
            root.SetActive(false);
            root.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent is not null && !worldPositionStays) root.transform.SetParent(parent, false);
            else
            {
                root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                if (parent is not null) root.transform.SetParent(parent, true);
            }
            root.SetActive(active);
            return original is GameObject ? root : map[original];
        }

        private static void CopyFields(object from, object to, System.Collections.Generic.Dictionary<Object, Object> map)
        {
            object Map(object value) => value switch
            {
                Object item when map != null && map.TryGetValue(item, out var copy) => copy,
                ICopiedOnInstantiate container => container.Copy(Map),
                _ => value
            };
            for (var type = from.GetType(); type != typeof(Il2CppObjectBase); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.Attributes & FieldAttributes.NotSerialized) == 0) field.SetValue(to, Map(field.GetValue(from)));
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float elapsed)
        {
            frameCount++;
            unscaledDeltaTime = elapsed;
            unscaledTime += elapsed;
            // There is no timeScale or maximumDeltaTime here, so deltaTime always equals the
            // unscaled step, whereas Unity scales it and caps it.
            deltaTime = elapsed;
            time += deltaTime;
        }
    }

    public static class Application
    {
        /// <summary>The game's version, set by the host.</summary>
        public static string version { get; set; } = "";
        public static string unityVersion { get; set; } = "";
    }

    public static class Random
    {
        private static System.Random generator = new();
        /// <summary>
        /// Seeding goes to System.Random, so a given seed yields a different sequence than Unity's
        /// generator; value also stays below 1 here, while Unity's may be exactly 1.
        /// </summary>
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static float value => (float)generator.NextDouble();
    }

    public static class Input
    {
        /// <summary>
        /// Always the zero vector in this stub, whereas Unity reports the pointer's position in
        /// pixels.
        /// </summary>
        public static Vector3 mousePosition { get; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        /// <summary>
        /// These are plain fields fixed at 1920 by 1080 unless set, whereas Unity's are read-only
        /// and come from the camera's render target.
        /// </summary>
        public int pixelWidth = 1920, pixelHeight = 1080;

        /// <summary>The first camera in an active object, or null when the host made none.</summary>
        public static Camera main => Engine.GameObjects.Where(item => item.activeInHierarchy)
            .Select(item => item.GetComponent<Camera>()).FirstOrDefault(camera => camera);

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float height = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            float x = (pos.x / pixelWidth * 2 - 1) * height * pixelWidth / pixelHeight, y = (pos.y / pixelHeight * 2 - 1) * height;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1));
        }
    }

    /// <summary>A round collider: its position is its transform's, its size a radius.</summary>
    public class Collider : Component
    {
        public float radius = .5f;
    }

    public static class Physics
    {
        /// <summary>Colliders whose position lies inside the sphere.</summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders().Where(item => (item.transform.position - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>Colliders whose position lies within radius of the segment.</summary>
        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders().Where(item => SqrDistanceToSegment(item.transform.position, point0, point1) <= radius * radius).ToArray();

        /// <summary>
        /// Both overlap queries ignore layerMask and queryTriggerInteraction in this stub and test
        /// only each collider's position, not its radius, whereas Unity filters by layer and
        /// trigger setting and tests the collider's shape.
        /// </summary>
        internal static IEnumerable<Collider> Colliders() =>
            Engine.GameObjects.Where(item => item.activeInHierarchy)
                .SelectMany(item => item.components.OfType<Collider>()).Where(item => !item.destroyed);

        private static float SqrDistanceToSegment(Vector3 point, Vector3 from, Vector3 to)
        {
            var segment = to - from;
            float t = segment.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(point - from, segment) / segment.sqrMagnitude) : 0;
            return (point - (from + segment * t)).sqrMagnitude;
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Engine.Objects.OfType<T>().Where(item => item).ToArray());
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal Scene(int handle) => this.handle = handle;
        public int handle { get; }
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new(1);
        public static Scene GetActiveScene() => active;
        public static Scene CreateScene(string name) => new(++lastHandle);
        /// <summary>
        /// Always true here, with no check on the scene, whereas Unity returns false for a scene
        /// that is not loaded.
        /// </summary>
        public static bool SetActiveScene(Scene scene) { active = scene; return true; }
        /// <summary>Loads a level in place of the current one: its objects are destroyed, except those kept.</summary>
        public static void LoadScene(string name)
        {
            // The old objects are destroyed at once, inside this call, whereas Unity completes a
            // LoadScene in the next frame.
            Engine.UnloadScene();
            active = CreateScene(name);
        }
    }
}
