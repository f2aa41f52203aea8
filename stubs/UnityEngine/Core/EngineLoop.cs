// Stand-in for the engine player's frame loop: messages by reflection, Start, Update, coroutines, Invoke, LateUpdate, end-of-frame destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives behaviours one frame per Step, in this order: queued scene operations, BeforeUpdate,
    /// Start for behaviours not yet started, Update, coroutines, Invoke calls, LateUpdate,
    /// AfterUpdate, and then destroys whose time has come. Sync derives Awake, OnEnable and
    /// OnDisable from an object's active state and keeps _live sorted by DefaultExecutionOrder.
    /// Suspend and Resume hold back first Awakes until the outermost Resume. Messages are
    /// parameterless methods found by reflection and cached per type and name, and an exception
    /// from any call is logged, not thrown.
    /// </summary>
    public static class EngineLoop
    {
        public static event Action BeforeUpdate;
        public static event Action AfterUpdate;
        public static bool QuitRequested { get; internal set; }

        static bool _booted;
        static int _suspended;
        static readonly List<Behaviour> _deferred = new List<Behaviour>();
        static readonly List<Behaviour> _live = new List<Behaviour>();          // OnEnable called, sorted by execution order
        static readonly List<(Object obj, float due)> _destroys = new List<(Object, float)>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();
        internal static readonly List<Action> _pending = new List<Action>();   // scene operations for the next frame

        class InvokeEntry { public MonoBehaviour Target; public string Method; public float Due, Repeat; }

        // ---- boot and running ----
        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var methods = new List<MethodInfo>();
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                string n = a.GetName().Name;
                if (!seen.Add(n) || IsFramework(n)) continue;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                    if (!seen.Contains(r.Name) && !IsFramework(r.Name))
                        try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0) methods.Add(m);
            }
            // Every marked method runs here in assembly discovery order, whereas Unity runs each
            // at the load stage its attribute names, after scene load by default.
            foreach (MethodInfo m in methods) Call(() => m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null));
        }

        static bool IsFramework(string n) => n.StartsWith("System") || n.StartsWith("Microsoft") || n.StartsWith("xunit")
            || n == "netstandard" || n == "mscorlib" || n.StartsWith("testhost") || n.StartsWith("SQLitePCL");

        public static void Run()
        {
            Boot();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!QuitRequested) { Step(); next = Pace(clock, next); }
            // The player quits: every live behaviour is sent OnApplicationQuit.
            foreach (Behaviour b in _live.ToArray()) if (b._live) Send(b, "OnApplicationQuit");
        }

        public static void RunFor(float seconds)
        {
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (clock.Elapsed.TotalSeconds < seconds) { Step(); next = Pace(clock, next); }
        }

        public static bool RunUntil(Func<bool> done, float timeoutSeconds)
        {
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds >= timeoutSeconds) return done();
                Step(); next = Pace(clock, next);
            }
            return true;
        }

        static double Pace(Stopwatch clock, double next)
        {
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            next = Math.Max(next + 1.0 / fps, clock.Elapsed.TotalSeconds - 0.25);
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            return next;
        }

        public static void Step()
        {
            Time.Tick();
            var ops = _pending.ToArray(); _pending.Clear();
            foreach (Action op in ops) Call(op);
            Call(BeforeUpdate);
            foreach (Behaviour b in _live.ToArray())
                if (b._live && !b._started) { b._started = true; object r = Send(b, "Start"); if (r is IEnumerator e) StartCoroutine((MonoBehaviour)b, e); }
            // No FixedUpdate message is ever sent, unlike Unity's fixed-timestep loop.
            foreach (Behaviour b in _live.ToArray()) if (b._live && b._started) Send(b, "Update");
            RunCoroutines();
            RunInvokes();
            foreach (Behaviour b in _live.ToArray()) if (b._live && b._started) Send(b, "LateUpdate");
            Call(AfterUpdate);
            for (int i = 0; i < _destroys.Count; i++)
                if (_destroys[i].due <= Time.time) { Object o = _destroys[i].obj; _destroys.RemoveAt(i--); DestroyNow(o); }
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(type, name)] = m;
        }

        static object Send(Behaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            object result = null;
            if (m != null) Call(() => result = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null));
            return result;
        }

        static void Call(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Suspend() => _suspended++;
        internal static void Resume()
        {
            if (--_suspended > 0) return;
            var list = _deferred.ToArray(); _deferred.Clear();
            foreach (Behaviour b in list) Sync(b);
        }

        // Brings a behaviour's message state in line with its object: Awake once when first active, OnEnable/OnDisable.
        internal static void Sync(Behaviour b)
        {
            if (b._destroyed || b._gameObject.IsAsset) return;
            bool active = b._gameObject.activeInHierarchy;
            if (active && !b._awoken)
            {
                if (_suspended > 0) { if (!_deferred.Contains(b)) _deferred.Add(b); return; }
                b._awoken = true;
                Send(b, "Awake");
                if (b._destroyed) return;
                active = b._gameObject.activeInHierarchy;
            }
            bool live = active && b._enabled && b._awoken;
            if (live && !b._live)
            {
                b._live = true;
                int order = ExecutionOrder(b.GetType()), i = _live.Count;
                while (i > 0 && ExecutionOrder(_live[i - 1].GetType()) > order) i--;
                _live.Insert(i, b);
                Send(b, "OnEnable");
            }
            else if (!live && b._live)
            {
                b._live = false;
                _live.Remove(b);
                Send(b, "OnDisable");
            }
            if (!active && b is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        internal static void SyncTree(GameObject g)
        {
            foreach (Component c in g._components.ToArray()) if (c is Behaviour b) Sync(b);
            foreach (Transform child in g.transform._children.ToArray()) SyncTree(child.gameObject);
        }

        static readonly Dictionary<Type, int> _orders = new Dictionary<Type, int>();
        static int ExecutionOrder(Type t)
        {
            if (!_orders.TryGetValue(t, out int o))
                _orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float delay) => _destroys.Add((obj, Time.time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject g)
            {
                var all = new List<GameObject>();
                Gather(g, all);
                foreach (GameObject x in all) foreach (Component c in x._components) if (c is Behaviour b) Disable(b);
                foreach (GameObject x in all) foreach (Component c in x._components) if (c is Behaviour b) Destroyed(b);
                g.transform.Detach();
                foreach (GameObject x in all)
                {
                    x._destroyed = true;
                    foreach (Component c in x._components) c._destroyed = true;
                    GameObject.All.Remove(x);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
                if (c is Behaviour b) { Disable(b); Destroyed(b); }
                c._destroyed = true;
                c._gameObject._components.Remove(c);
            }
            else obj._destroyed = true;
        }

        static void Gather(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (Transform t in g.transform._children) Gather(t.gameObject, all);
        }
        static void Disable(Behaviour b)
        {
            if (b._live) { b._live = false; _live.Remove(b); Send(b, "OnDisable"); }
        }
        static void Destroyed(Behaviour b)
        {
            _deferred.Remove(b);
            if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            if (b._awoken) { b._awoken = false; Send(b, "OnDestroy"); }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner._destroyed || !owner._gameObject.activeInHierarchy || owner._gameObject.IsAsset)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.Done = true;
            _coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            for (int i = _coroutines.Count - 1; i >= 0; i--)
                if (_coroutines[i].Owner == (object)owner) { _coroutines[i].Done = true; _coroutines.RemoveAt(i); }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray())
                if (!co.Done && co.Frame != Time.frameCount && !Waiting(co.Current)) Advance(co);
        }

        static bool Waiting(object y) => y switch
        {
            null => false,
            WaitForSeconds w => Time.time < w.Until,
            CustomYieldInstruction c => c.keepWaiting,
            Coroutine c => !c.Done,
            AsyncOperation op => !op.isDone,
            _ => false,
        };

        // Runs the coroutine until its next yield that has to wait.
        static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool more = false;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.Done) return;
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(co); return; }
                    co.Current = null;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.Stack.Push(nested); continue; }
                if (y is WaitForSeconds w) w.Until = Time.time + w.Seconds;
                if (y is WaitForSecondsRealtime r) r.Until = Time.realtimeSinceStartup + r.waitTime;
                co.Current = y;
                co.Frame = Time.frameCount;
                // A yielded value that is neither null nor a known wait, such as 0, does not end
                // this loop, so the coroutine goes on in the same frame; Unity waits one frame for
                // it.
                if (y == null || Waiting(y)) return;
            }
        }

        static void Finish(Coroutine co) { co.Done = true; _coroutines.Remove(co); }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            if (Find(target.GetType(), method) == null) { Debug.LogError($"Trying to Invoke method: {target.GetType().Name}.{method} couldn't be called."); return; }
            _invokes.Add(new InvokeEntry { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            _invokes.RemoveAll(e => e.Target == (object)target && (method == null || e.Method == method));

        static void RunInvokes()
        {
            foreach (InvokeEntry e in _invokes.ToArray())
            {
                if (!_invokes.Contains(e) || Time.time < e.Due) continue;
                if (e.Target._destroyed) { _invokes.Remove(e); continue; }
                if (e.Repeat > 0f) e.Due += e.Repeat; else _invokes.Remove(e);
                MethodInfo m = Find(e.Target.GetType(), e.Method);
                Call(() => m.Invoke(e.Target, BindingFlags.DoNotWrapExceptions, null, null, null));
            }
        }
    }
}
