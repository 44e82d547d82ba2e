// Stand-in for Unity's player loop (UnityEngine): the frame loop that the host drives, with messages, coroutines, invokes and destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The engine's side of the host: the host calls <see cref="Frame"/> once a frame.</summary>
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static float fixedAccumulator;
        static bool behavioursDirty;

        /// <summary>Where Debug.Log and the GUI's text go.</summary>
        public static TextWriter Log = Console.Out;

        class InvokeEntry { public MonoBehaviour target; public string method; public float at, repeat; }

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c is T t) yield return t;
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
            return methods[(type, name)] = m;
        }

        static int Order(MonoBehaviour b) =>
            b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        /// <summary>Calls a message by name; an exception is logged, as Unity does, and the loop goes on.</summary>
        internal static object CallMessage(MonoBehaviour b, string name, object arg = null)
        {
            MethodInfo m = FindMethod(b.GetType(), name);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg });
                // Any message that returns an IEnumerator becomes a coroutine here, Update
                // included, whereas Unity accepts coroutine messages such as Start but rejects
                // Update as a coroutine.
                if (result is IEnumerator routine) return StartCoroutine(b, routine);
                return result;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (ArgumentException e) { Debug.LogException(e); }
            return null;
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            behaviours.Add(b);
            behavioursDirty = true;
            if (b.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                CallMessage(b, "Awake");
            }
            if (b.enabled && !b.enabledCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enabledCalled = true;
                CallMessage(b, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour b)
        {
            if (!b.enabledCalled) return;
            b.enabledCalled = false;
            CallMessage(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour c, bool value)
        {
            if (!(c is MonoBehaviour b) || c.gameObject == null || !c.gameObject.activeInHierarchy) return;
            if (value) Wake(b); else Sleep(b);
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (active && b.gameObject.activeInHierarchy) Wake(b);
                else if (!active)
                {
                    Sleep(b);
                    coroutines.RemoveAll(r => r.owner == b);
                }
            }
        }

        /// <summary>Registers a copied hierarchy's behaviours; those active in the hierarchy wake.</summary>
        internal static void Adopt(GameObject root)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviours.Contains(b)) { behaviours.Add(b); behavioursDirty = true; }
                if (b.gameObject.activeInHierarchy) Wake(b);
            }
        }

        internal static void ChildrenChanged(Transform parent)
        {
            foreach (Component c in parent.gameObject.components.ToArray())
                if (c is MonoBehaviour b && b.isActiveAndEnabled) CallMessage(b, "OnTransformChildrenChanged");
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            pendingDestroy.Add((o, Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray().Reverse()) if (!(c is Transform)) DestroyNow(c);
                go.destroyed = true;
                go.transform.destroyed = true;
                Transform p = go.transform.parentT;
                if (p != null) { p.children.Remove(go.transform); ChildrenChanged(p); }
                objects.Remove(go);
                return;
            }
            if (o is Transform) return;
            if (o is Component comp)
            {
                if (comp is MonoBehaviour b)
                {
                    if (b.gameObject.activeInHierarchy) Sleep(b);
                    if (b.awoken) CallMessage(b, "OnDestroy");
                    coroutines.RemoveAll(r => r.owner == b);
                    invokes.RemoveAll(i => i.target == b);
                    behaviours.Remove(b);
                }
                comp.destroyed = true;
                comp.gameObject.components.Remove(comp);
                (comp as Collider)?.Removed();
                return;
            }
            o.destroyed = true;
        }

        // --- coroutines -------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Step(co, Coroutine.Phase.Update);
            if (!co.done) coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.owner == owner && (co == null && routine == null || c == co || c.stack.Contains(routine)))
                {
                    c.done = true;
                    coroutines.Remove(c);
                }
        }

        /// <summary>Runs a coroutine until it yields something to wait for.</summary>
        static void Step(Coroutine co, Coroutine.Phase phase)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.since = Time.time;
                co.sinceReal = Time.unscaledTime;
                co.sinceFrame = Time.frameCount;
                return;
            }
            co.done = true;
        }

        static bool Ready(Coroutine co, Coroutine.Phase phase)
        {
            object w = co.wait;
            switch (w)
            {
                case WaitForFixedUpdate _: return phase == Coroutine.Phase.Fixed;
                case WaitForEndOfFrame _: return phase == Coroutine.Phase.EndOfFrame;
                case WaitForSeconds s: return phase == Coroutine.Phase.Update && Time.time >= co.since + s.seconds;
                case CustomYieldInstruction c: return phase == Coroutine.Phase.Update && !c.keepWaiting;
                case Coroutine other: return phase == Coroutine.Phase.Update && other.done;
                default: return phase == Coroutine.Phase.Update && Time.frameCount > co.sinceFrame;
            }
        }

        static void RunCoroutines(Coroutine.Phase phase)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.owner == null || co.owner.destroyed) { coroutines.Remove(co); continue; }
                if (!Ready(co, phase)) continue;
                Step(co, phase);
                if (co.done) coroutines.Remove(co);
            }
        }

        // --- invokes ----------------------------------------------------------------------

        internal static void Invoke(MonoBehaviour b, string name, float delay, float repeat) =>
            invokes.Add(new InvokeEntry { target = b, method = name, at = Time.time + delay, repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour b, string name) =>
            invokes.RemoveAll(i => i.target == b && (name == null || i.method == name));
        internal static bool IsInvoking(MonoBehaviour b, string name) => invokes.Any(i => i.target == b && i.method == name);

        static void RunInvokes()
        {
            foreach (InvokeEntry i in invokes.ToArray())
            {
                if (i.target == null) { invokes.Remove(i); continue; }
                if (Time.time < i.at || !i.target.isActiveAndEnabled) continue;
                if (i.repeat > 0f) i.at += i.repeat; else invokes.Remove(i);
                CallMessage(i.target, i.method);
            }
        }

        // --- the frame --------------------------------------------------------------------

        static MonoBehaviour[] Ordered()
        {
            if (behavioursDirty)
            {
                // Behaviours with equal execution order keep the order in which they were
                // registered, because ThenBy sorts on the original index; Unity does not guarantee
                // any order among such scripts.
                var sorted = behaviours.Select((b, i) => (b, i)).OrderBy(p => Order(p.b)).ThenBy(p => p.i).Select(p => p.b).ToList();
                behaviours.Clear();
                behaviours.AddRange(sorted);
                behavioursDirty = false;
            }
            return behaviours.ToArray();
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Ordered())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) CallMessage(b, message);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour b in Ordered())
                if (!b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    CallMessage(b, "Start");
                }
        }

        /// <summary>One frame of <paramref name="realSeconds"/> of real time.</summary>
        public static void Frame(float realSeconds)
        {
            Time.BeginFrame(realSeconds);
            Input.BeginFrame();
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                RunCoroutines(Coroutine.Phase.Fixed);
                Time.inFixedTimeStep = false;
            }
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(Coroutine.Phase.Update);
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here, only with a Repaint event; Unity calls it several
            // times a frame, including for layout and input events.
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            GUI.EndFrame();
            RunCoroutines(Coroutine.Phase.EndOfFrame);
            ProcessDestroys();
        }

        static void ProcessDestroys()
        {
            foreach (var p in pendingDestroy.ToArray())
            {
                if (p.at > Time.time) continue;
                pendingDestroy.Remove(p);
                DestroyNow(p.target);
            }
        }

        /// <summary>Destroys every root object that is not kept across scenes (a scene change).</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.persistent) DestroyNow(go);
        }

        /// <summary>Every live root object, for the host's listing.</summary>
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Fixed, Update, EndOfFrame }
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float since, sinceReal;
        internal int sinceFrame;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.unscaledTime + seconds; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
}
