// Stand-in of the Unity engine: the player loop, script messages, coroutines, time, application, debug and screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal static event Action FrameStart, GuiStart, GuiEnd, FrameEnd;
        internal static bool Quitting;
        internal static int frameCount;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame = -1;

        internal static IEnumerable<Object> All =>
            objects.ToArray().Where(o => !o.destroyed && !o.isAsset).SelectMany(o => o.components.ToArray().Prepend<Object>(o)).Where(o => !o.destroyed);

        internal static double RealTime => clock.Elapsed.TotalSeconds;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Added(Component component) { if (component is MonoBehaviour b) behaviours.Add(b); }

        internal static void Refresh(GameObject go)
        {
            if (go.isAsset) return;
            foreach (var component in go.components.ToArray()) Refresh(component);
            foreach (var child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Refresh(Component component)
        {
            var go = component.gameObject;
            if (component.destroyed || go.isAsset) return;
            if (!component.awoken && go.activeInHierarchy)
            {
                component.awoken = true;
                Send(component, "Awake");
                if (component.destroyed) return;
            }
            bool wanted = component.WantsEnabled;
            if (wanted == component.enabledState) return;
            component.enabledState = wanted;
            if (wanted)
            {
                component.StandInEnable();
                Send(component, "OnEnable");
            }
            else
            {
                if (component is MonoBehaviour b && !go.activeInHierarchy) b.StopAllCoroutines();
                component.StandInDisable();
                Send(component, "OnDisable");
            }
        }

        internal static void ScheduleDestroy(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in go.components.ToArray()) DestroyComponent(component);
                go.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Transform t) Debug.LogWarning("Destroying the transform component of " + t.name + " is not permitted.");
            else if (obj is Component c) { DestroyComponent(c); c.gameObject.Remove(c); }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component component)
        {
            if (component.enabledState)
            {
                component.enabledState = false;
                component.StandInDisable();
                Send(component, "OnDisable");
            }
            if (component is MonoBehaviour b) { b.StopAllCoroutines(); behaviours.Remove(b); }
            if (component.awoken) Send(component, "OnDestroy");
            component.destroyed = true;
        }

        /// <summary>
        /// Unlike Unity, a frame here has no FixedUpdate step and sends OnGUI once rather than once
        /// per GUI event. The sleep keeps frames at least a sixtieth of a second apart.
        /// </summary>
        internal static void RunFrame()
        {
            double now = RealTime;
            if (lastFrame >= 0)
            {
                double wait = lastFrame + 1.0 / 60.0 - now;
                if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            now = RealTime;
            Time.Advance(lastFrame < 0 ? 0f : (float)(now - lastFrame), now);
            lastFrame = now;
            frameCount++;

            Raise(FrameStart);
            foreach (var b in Live()) if (!b.started && b.enabledState) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b.started && b.enabledState) Send(b, "Update");
            foreach (var b in Live()) b.ResumeCoroutines();
            foreach (var b in Live()) if (b.started && b.enabledState) Send(b, "LateUpdate");
            Raise(GuiStart);
            foreach (var b in Live()) if (b.enabledState) Send(b, "OnGUI");
            Raise(GuiEnd);
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            Raise(FrameEnd);
        }

        static IEnumerable<MonoBehaviour> Live() => behaviours.ToArray().Where(b => !b.destroyed && !b.gameObject.isAsset);

        static void Raise(Action handlers)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component component, string message)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            var type = component.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                var result = method.Invoke(component, null);
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, component); }
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal double resumeAt;
        internal bool finished;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogWarning($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine();
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.finished = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.finished = true;
            coroutines.Clear();
        }

        internal void ResumeCoroutines()
        {
            foreach (var c in coroutines.ToArray()) if (!c.finished && Ready(c)) Step(c);
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitingFor)
            {
                case WaitForSeconds _: return Time.time >= c.resumeAt;
                case Coroutine other: return other.finished;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        void Step(Coroutine c)
        {
            c.waitingFor = null;
            while (!c.finished && c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, this);
                    more = false;
                    c.stack.Clear();
                }
                if (!more) { if (c.stack.Count > 0) c.stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waitingFor = current;
                if (current is WaitForSeconds wait) c.resumeAt = Time.time + wait.seconds;
                return;
            }
            c.finished = true;
            coroutines.Remove(c);
        }
    }

    public static class Time
    {
        static double realNow;
        internal static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime => (float)realNow;
        public static double unscaledTimeAsDouble => realNow;
        public static double realtimeSinceStartupAsDouble => PlayerLoop.RealTime;

        /// <summary>
        /// deltaTime is capped at 0.1 seconds, while Unity's default Time.maximumDeltaTime is about
        /// a third of a second. There is no time scale, so time advances by the capped real frame
        /// time, and the first frame adds 0.
        /// </summary>
        internal static void Advance(float elapsed, double now)
        {
            realNow = now;
            unscaledDeltaTime = elapsed;
            deltaTime = Math.Min(elapsed, 0.1f);
            time += deltaTime;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720, where Unity reports the current screen or window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public static class Application
    {
        /// <summary>
        /// These are fixed answers, where Unity reports the real editor, play and focus state.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        /// <summary>
        /// Taken from the entry assembly's version (empty when there is none), where Unity returns
        /// the version set in the player settings.
        /// </summary>
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        public static string persistentDataPath
        {
            get
            {
                // An environment variable can redirect the folder; otherwise it is a folder under
                // the user's home .config directory. Unity instead picks a platform path built
                // from the company and product names.
                var folder = Environment.GetEnvironmentVariable("CYNEDEX_DATA");
                return string.IsNullOrEmpty(folder)
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "CyneDex")
                    : folder;
            }
        }
        /// <summary>
        /// Only raises PlayerLoop.Quitting, where Unity shuts the player down.
        /// </summary>
        public static void Quit() => PlayerLoop.Quitting = true;
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Write("log", message);
        /// <summary>
        /// The context object is dropped, where Unity uses it to point at the object in the editor.
        /// Every message goes to standard output under a kind tag.
        /// </summary>
        public static void Log(object message, Object context) => Write("log", message);
        public static void LogWarning(object message) => Write("warning", message);
        public static void LogWarning(object message, Object context) => Write("warning", message);
        public static void LogException(Exception exception) => Write("exception", exception);
        public static void LogException(Exception exception, Object context) => Write("exception", exception);
        static void Write(string kind, object message)
        {
            lock (typeof(Debug)) System.Console.Out.WriteLine($"[{kind}] {message}");
        }
    }
}
