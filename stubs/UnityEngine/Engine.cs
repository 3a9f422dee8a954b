// Stand-in for the Unity engine: the frame driver (Engine, which is not part of Unity: it is how a test
// or the example runs frames), Time, coroutines and their yield instructions, Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own frame driver (not part of Unity). Nothing moves until the caller steps it.
    /// One <see cref="Step"/> is one frame, in this order: Time advances; pending Start calls run;
    /// FixedUpdate (once per step, with Time.fixedDeltaTime equal to the step's deltaTime), then
    /// coroutines waiting on WaitForFixedUpdate; Update (a component's Start runs before its first
    /// Update); due Invoke/InvokeRepeating calls; coroutines (null,
    /// WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, nested IEnumerator, Coroutine);
    /// LateUpdate; playing AudioSources advance; coroutines waiting on WaitForEndOfFrame.
    /// OnGUI does not run in Step: <see cref="DrawGUI"/> runs one IMGUI pass when the caller wants it.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Repeat;
            public bool Cancelled;
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();

            foreach (MonoBehaviour b in LiveBehaviours()) EnsureStarted(b);

            foreach (MonoBehaviour b in LiveBehaviours()) CallIfLive(b, "FixedUpdate");
            RunCoroutines(Phase.FixedUpdate);

            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (!b._live) continue;
                EnsureStarted(b);
                CallIfLive(b, "Update");
            }

            RunInvokes();
            RunCoroutines(Phase.Update);

            foreach (MonoBehaviour b in LiveBehaviours()) CallIfLive(b, "LateUpdate");

            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>()) source.Advance(deltaTime);

            RunCoroutines(Phase.EndOfFrame);
        }

        /// <summary>Runs Step(deltaTime) count times.</summary>
        public static void Step(float deltaTime, int count)
        {
            for (int i = 0; i < count; i++) Step(deltaTime);
        }

        /// <summary>One IMGUI pass: clears GUIRecorder.Drawn, then runs OnGUI on every live behaviour
        /// that has one, recording what it draws. Queued clicks and values are used by this pass.</summary>
        public static void DrawGUI()
        {
            GUIRecorder.BeginPass();
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b._live && Lifecycle.Has(b, "OnGUI")) Lifecycle.Call(b, "OnGUI");
            }
            GUIRecorder.EndPass();
        }

        /// <summary>Destroys every object (running OnDisable/OnDestroy), clears coroutines, invokes, the
        /// IMGUI record, queued clicks/values, GUI colours, held keys and enabled input actions, and
        /// resets Time to zero: the next test starts from an empty world.</summary>
        public static void Reset()
        {
            GameObject.DestroyAll();
            Object.ForgetLoaded();
            _coroutines.Clear();
            _invokes.Clear();
            GUIRecorder.Clear();
            GUI.ResetState();
            Input.Reset();
            InputSystem.InputSystem.Reset();
            Time.Reset();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var result = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Snapshot())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                {
                    if (c is MonoBehaviour b && b._live) result.Add(b);
                }
            }
            return result;
        }

        private static void EnsureStarted(MonoBehaviour b)
        {
            if (b._started || !b._live) return;
            b._started = true;
            object result = Lifecycle.Call(b, "Start");
            if (result is IEnumerator routine && b._live) StartCoroutine(b, routine);
        }

        private static void CallIfLive(MonoBehaviour b, string method)
        {
            if (b._live && b._started) Lifecycle.Call(b, method);
        }

        internal static void Forget(Component c)
        {
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b, null);
                CancelInvoke(b, null);
            }
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat) =>
            _invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.time + delay, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in _invokes)
            {
                if (e.Owner == owner && (method == null || e.Method == method)) e.Cancelled = true;
            }
            _invokes.RemoveAll(e => e.Cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            _invokes.Exists(e => !e.Cancelled && ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method));

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in _invokes.ToArray())
            {
                if (e.Cancelled || Time.time < e.Due) continue;
                if (e.Owner == null)
                {
                    e.Cancelled = true;
                    continue;
                }
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else e.Cancelled = true;
                MethodInfo m = Lifecycle.Find(e.Owner.GetType(), e.Method);
                if (m == null)
                {
                    Debug.LogError($"Trying to Invoke method: {e.Owner.GetType().Name}.{e.Method} couldn't be called.");
                    continue;
                }
                Lifecycle.Call(e.Owner, e.Method);
            }
            _invokes.RemoveAll(e => e.Cancelled);
        }

        // ---- Coroutines ----

        internal enum Phase
        {
            Update,
            FixedUpdate,
            EndOfFrame
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner._gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null) return;
            routine.Finish();
            _coroutines.Remove(routine);
        }

        /// <summary>Stops the owner's coroutines running routine (all of them when routine is null).</summary>
        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (!ReferenceEquals(co.Owner, owner)) continue;
                if (routine != null && !co.Runs(routine)) continue;
                co.Finish();
                _coroutines.Remove(co);
            }
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner == null)
                {
                    co.Finish();
                    continue;
                }
                if (co.ReadyToResume(phase)) Advance(co);
            }
            _coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs the coroutine until it yields something to wait on, or ends.</summary>
        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Finish();
                    return;
                }
                if (co.Done) return;
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0)
                    {
                        co.Finish();
                        // A coroutine that yielded this one goes on at once, as in Unity.
                        foreach (Coroutine waiter in _coroutines.ToArray())
                        {
                            if (!waiter.Done && waiter.IsWaitingOn(co)) Advance(waiter);
                        }
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                // A nested IEnumerator, including WaitUntil/WaitWhile/WaitForSecondsRealtime (which are
                // enumerators that keep going while they wait), runs inside this coroutine.
                if (yielded is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Wait(yielded);
                return;
            }
        }
    }

    /// <summary>A running coroutine; yield it from another coroutine to wait for it to end.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        private object _waitingOn;
        private float _resumeAt;
        private int _yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => Stack.Contains(routine);

        internal bool IsWaitingOn(Coroutine other) => ReferenceEquals(_waitingOn, other);

        internal void Finish()
        {
            Done = true;
            Stack.Clear();
        }

        internal void Wait(object yielded)
        {
            _waitingOn = yielded;
            _yieldFrame = Time.frameCount;
            if (yielded is WaitForSeconds wfs) _resumeAt = Time.time + wfs.Seconds;
        }

        internal bool ReadyToResume(Engine.Phase phase)
        {
            switch (_waitingOn)
            {
                case WaitForFixedUpdate _:
                    return phase == Engine.Phase.FixedUpdate && Time.frameCount > _yieldFrame;
                case WaitForEndOfFrame _:
                    return phase == Engine.Phase.EndOfFrame;
                default:
                    if (phase != Engine.Phase.Update) return false;
                    break;
            }
            switch (_waitingOn)
            {
                case WaitForSeconds _:
                    return Time.time >= _resumeAt;
                case Coroutine other:
                    return other.Done;
                default:
                    return Time.frameCount > _yieldFrame;
            }
        }
    }

    public class YieldInstruction
    {
    }

    /// <summary>Resumes the coroutine once this many seconds of game time have passed.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A yield instruction that holds the coroutine while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitWhile(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => _predicate();
    }

    /// <summary>Resumes after this many seconds of unscaled time (Time.realtimeSinceStartup).</summary>
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;

        public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;

        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    /// <summary>Game time, advanced only by Engine.Step (real time plays no part, so runs repeat exactly);
    /// time, unscaledTime and realtimeSinceStartup all advance by each step's deltaTime.</summary>
    public static class Time
    {
        // Sums are kept in double so that many small steps add up without drift.
        private static double _time;

        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)_time;
        /// <summary>The stand-in's one scene is loaded at time zero.</summary>
        public static float timeSinceLevelLoad => (float)_time;
        public static float realtimeSinceStartup => (float)_time;
        public static int frameCount { get; private set; }

        /// <summary>Set by each Engine.Step to the step's deltaTime (FixedUpdate runs once per step).</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            fixedDeltaTime = dt;
            _time += dt;
        }

        internal static void Reset()
        {
            _time = 0.0;
            deltaTime = 0f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }
}
