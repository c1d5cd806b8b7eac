// Stand-in for the Unity player loop: steps frames (Start, Update, coroutines, agents, LateUpdate,
// delayed destroys), clones objects as Instantiate does, and resets the scene between runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        /// <summary>50 frames a second.</summary>
        public const float FrameTime = 0.02f;
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        static bool Live(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Steps one frame.</summary>
        public static void Step()
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Time.frameCount++;
            MonoBehaviour[] behaviours = Behaviours.ToArray();
            foreach (MonoBehaviour b in behaviours)
                if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in behaviours) if (b.started && Live(b)) Call(b, "Update");
            AdvanceRoutines();
            UnityEngine.AI.NavMeshAgent.MoveAll(FrameTime);
            foreach (MonoBehaviour b in behaviours) if (b.started && Live(b)) Call(b, "LateUpdate");
            foreach (var pending in PendingDestroys.Where(p => p.Value <= Time.time + 1e-4f).ToList())
            {
                PendingDestroys.Remove(pending);
                DestroyNow(pending.Key);
            }
        }

        /// <summary>Steps frames for the given seconds.</summary>
        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) Step();
        }

        /// <summary>Destroys the whole scene and the round's singletons; time keeps running.</summary>
        public static void Reset()
        {
            foreach (GameObject g in Objects.ToArray()) if (g && g.transform.parent == null) DestroyNow(g);
            Objects.Clear(); Behaviours.Clear(); Routines.Clear(); PendingDestroys.Clear();
            UnityEngine.AI.NavMesh.Clear();
            LethalLib.Modules.Enemies.Clear();
            EnemyAI.spawnedCount = 0;
            StartOfRound.Instance = null;
            GameNetworkManager.Instance = null;
        }

        /// <summary>Calls a message method (Awake, Start, Update...) declared anywhere in the type's hierarchy; an exception is logged as Unity does.</summary>
        internal static void Call(MonoBehaviour b, string method)
        {
            Type type = b.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null) return;
            // A Start declared as IEnumerator only builds its iterator here, so its body never
            // runs; Unity runs such a Start as a coroutine.
            try { info.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = owner, startFrame = Time.frameCount };
            // The first part runs at once, up to the first yield.
            if (!MoveNext(c)) return c;
            Routines.Add(c);
            return c;
        }
        internal static void StopRoutines(MonoBehaviour owner) { foreach (Coroutine c in Routines) if (c.owner == (object)owner) c.done = true; }

        static bool MoveNext(Coroutine c)
        {
            try { c.done = !c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); c.done = true; }
            return !c.done;
        }

        static void AdvanceRoutines()
        {
            foreach (Coroutine c in Routines.ToArray())
            {
                if (c.done || !c.owner) { Routines.Remove(c); continue; }
                // A routine started this frame waits for the next one. Unity stops a coroutine
                // when its GameObject is deactivated, but here it is only paused and resumes once
                // the object is active again.
                if (c.startFrame == Time.frameCount || !c.owner.gameObject.activeInHierarchy) continue;
                if (c.routine.Current is AsyncOperation op && !op.isDone) continue;
                if (!MoveNext(c)) Routines.Remove(c);
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj) PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                g.transform.SetParent(null, false);
                g.transform.destroyed = true;
                g.destroyed = true;
                Objects.Remove(g);
                return;
            }
            if (obj is Transform) { DestroyNow(((Transform)obj).gameObject); return; }
            if (obj is MonoBehaviour b)
            {
                Call(b, "OnDestroy");
                Behaviours.Remove(b);
                StopRoutines(b);
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Clones a GameObject tree as Unity serializes it: engine components keep all their state,
        /// scripts their public and [SerializeField] fields, private fields come from the
        /// constructor, and references into the tree point at the clones.
        /// </summary>
        internal static Object Clone(Object original)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new NotSupportedException("Instantiate of " + original);
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneTree(source, null, map, pairs);
            root.transform.position = source.transform.position;
            root.transform.rotation = source.transform.rotation;
            root.name = source.name + "(Clone)";
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            // Awake is called on every cloned script, even under an inactive object, while Unity
            // holds Awake back until such an object is first activated.
            foreach (var pair in pairs) if (pair.Value is MonoBehaviour b) Call(b, "Awake");
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name) { layer = source.layer };
            clone.tag = source.tag;
            clone.SetActive(source.activeSelf);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetParent(parent, false);
            clone.transform.CopyLocal(source.transform);
            foreach (Component c in source.Live.Where(c => !(c is Transform)).ToArray())
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.transform.children.ToArray()) CloneTree(child.gameObject, clone.transform, map, pairs);
            return clone;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool script = typeof(MonoBehaviour).IsAssignableFrom(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (script && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    f.SetValue(to, value);
                }
            }
        }
    }
}
