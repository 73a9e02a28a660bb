// Stand-in for the Unity engine (UnityEngine): MonoBehaviour messages, coroutines and the frame loop
// (Awake on add, Start before the first Update, Update, coroutines, LateUpdate, Destroy at frame end).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal override void OnBecameActive()
        {
            if (!Awoken)
            {
                Awoken = true;
                Engine.Register(this);
                SendMessageToSelf("Awake");
                if (destroyed || !gameObject.Running) return;
            }
            if (Enabled) SendMessageToSelf("OnEnable");
        }
        internal override void OnBecameInactive()
        {
            if (Enabled && Awoken) SendMessageToSelf("OnDisable");
            Coroutines.Clear();
        }
        internal override void OnBehaviourEnabled() { if (Awoken) SendMessageToSelf("OnEnable"); else OnBecameActive(); }
        internal override void OnBehaviourDisabled() { if (Awoken) SendMessageToSelf("OnDisable"); }

        internal bool SendMessageToSelf(string message)
        {
            MethodInfo method = Engine.FindMessage(GetType(), message);
            if (method == null) return false;
            try
            {
                object result = method.Invoke(this, null);
                if (result is IEnumerator routine && message == "Start") StartCoroutine(routine);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            return true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.Running)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(routine);
            Coroutines.Add(co);
            co.Step(this);
            return co;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Engine.FindMessage(GetType(), methodName);
            return m != null ? StartCoroutine((IEnumerator)m.Invoke(this, null)) : null;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Finished = true; Coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in Coroutines.Where(c => c.Routine == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in Coroutines.ToList()) c.Finished = true; Coroutines.Clear(); }

        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StartCoroutine(InvokeLater(methodName, time, repeatRate));
        /// <summary>
        /// This stub stops every coroutine on the behaviour, including those started with
        /// StartCoroutine, because Invoke and InvokeRepeating run as coroutines here. Unity's
        /// CancelInvoke cancels only pending Invoke calls and leaves coroutines running.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();
        private IEnumerator InvokeLater(string methodName, float time, float repeat)
        {
            yield return new WaitForSeconds(time);
            while (true)
            {
                SendMessageToSelf(methodName);
                if (repeat < 0f) yield break;
                yield return new WaitForSeconds(repeat);
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Routine;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Finished;
        internal Coroutine(IEnumerator routine) { Routine = routine; Stack.Push(routine); }

        internal bool Ready()
        {
            switch (Waiting)
            {
                case WaitForSeconds w: return Time.time >= w.Until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.Until;
                case Coroutine c: return c.Finished;
                case CustomYieldInstruction c: return !c.keepWaiting;
                // WaitForFixedUpdate falls into this default case. It therefore resumes in the
                // next frame's coroutine pass after Update, like null does, and not after a
                // physics step as in Unity.
                default: return true;
            }
        }

        internal void Step(MonoBehaviour owner)
        {
            Waiting = null;
            while (Stack.Count > 0)
            {
                IEnumerator top = Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(owner); return; }
                if (!moved) { Stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { Stack.Push(nested); continue; }
                if (current is WaitForSeconds w) w.Until = Time.time + w.Seconds;
                if (current is WaitForSecondsRealtime r) r.Until = Time.realtimeSinceStartup + r.Seconds;
                Waiting = current;
                return;
            }
            Finish(owner);
        }
        private void Finish(MonoBehaviour owner) { Finished = true; owner.Coroutines.Remove(this); }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds; internal float Until;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float Seconds; internal float Until;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < Until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public static partial class Time
    {
        /// <summary>
        /// Each Frame call advances time by this fixed step, scaled by timeScale. In Unity,
        /// deltaTime follows the real length of each frame.
        /// </summary>
        public const float FrameDelta = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Here this value is the unscaled frame clock, so it moves only when Engine.Frame runs.
        /// Unity reads the real wall-clock time since startup, which also passes between and during
        /// frames.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; internal set; } = FrameDelta;
        public static float unscaledDeltaTime { get; internal set; } = FrameDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Stand-in helper, not Unity API: the host (the start program, tests) runs frames here.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();

        internal static void Register(MonoBehaviour mb) => Behaviours.Add(mb);

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            Messages[(type, name)] = m;
            return m;
        }

        private static int Order(Type type)
        {
            if (!Orders.TryGetValue(type, out int order))
                Orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        internal static void QueueDestroy(Object obj, float when) => PendingDestroy.Add(new KeyValuePair<Object, float>(obj, when));

        /// <summary>One frame: Start for new behaviours, Update, coroutines, LateUpdate, then the
        /// destroys that are due; time advances by one sixtieth of a second.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.FrameDelta * Time.timeScale;
            Time.unscaledDeltaTime = Time.FrameDelta;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.FrameDelta;
            Behaviours.RemoveAll(b => b.destroyed);
            List<MonoBehaviour> ordered = Behaviours.Select((b, i) => (b, i)).OrderBy(p => Order(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b).ToList();
            foreach (MonoBehaviour b in ordered)
            {
                if (b.destroyed || b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                b.SendMessageToSelf("Start");
            }
            foreach (MonoBehaviour b in ordered)
                if (!b.destroyed && b.Started && b.isActiveAndEnabled) b.SendMessageToSelf("Update");
            foreach (MonoBehaviour b in ordered)
            {
                if (b.destroyed || !b.gameObject.Running) continue;
                foreach (Coroutine c in b.Coroutines.ToList())
                    if (!c.Finished && !(c.Waiting is WaitForEndOfFrame) && c.Ready()) c.Step(b);
            }
            foreach (MonoBehaviour b in ordered)
                if (!b.destroyed && b.Started && b.isActiveAndEnabled) b.SendMessageToSelf("LateUpdate");
            foreach (MonoBehaviour b in ordered)
            {
                if (b.destroyed || !b.gameObject.Running) continue;
                foreach (Coroutine c in b.Coroutines.ToList())
                    if (!c.Finished && c.Waiting is WaitForEndOfFrame) c.Step(b);
            }
            EndOfFrame();
        }

        /// <summary>Runs the destroys that are due now (Unity does this at the end of each frame).</summary>
        public static void EndOfFrame()
        {
            List<KeyValuePair<Object, float>> due = PendingDestroy.Where(p => p.Value <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.Value <= Time.time);
            foreach (KeyValuePair<Object, float> p in due) Object.DestroyNow(p.Key);
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
    }
}
