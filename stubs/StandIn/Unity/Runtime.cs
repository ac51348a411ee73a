// Stand-in plumbing for the engine loop (not part of any real library): the frame loop that drives Unity's
// messages and coroutines, the world's ground and water, the player's device, and the output lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>Output: every line the player would see, "[tag] text".</summary>
    public static class Out
    {
        public static Action<string> Write = s => System.Console.WriteLine(s);
        public static void Line(string tag, string text) => Write("[" + tag + "] " + text);
    }

    /// <summary>The world's shape: ground height at (x, z) and the water level covering ground below it.</summary>
    public static class World
    {
        public static Func<float, float, float> GroundHeight = (x, z) => 0f;
        public static float WaterLevel = 30f;
    }

    /// <summary>What the player's device does this frame: held buttons/keys, this frame's edges, mouse delta.</summary>
    public static class Hands
    {
        public static HashSet<string> Held = new HashSet<string>();
        public static HashSet<string> Pressed = new HashSet<string>();
        public static HashSet<string> Released = new HashSet<string>();
        public static Vector2 Mouse;

        public static void Press(string name) { if (Held.Add(name)) Pressed.Add(name); }
        public static void Release(string name) { if (Held.Remove(name)) Released.Add(name); }
        /// <summary>Called by Engine.Step at the end of each frame.</summary>
        public static void EndFrame()
        {
            Pressed.Clear();
            Released.Clear();
            Mouse = Vector2.zero;
        }
    }

    /// <summary>
    /// The frame loop. Step(dt): Time advances; fixed steps (FixedUpdate, physics, WaitForFixedUpdate
    /// coroutines); Start for new scripts; Update; coroutines (null, WaitForSeconds); animators back to their rest
    /// pose; the cloth's pre-simulation event (MagicaCloth2.MagicaManager); LateUpdate; OnGUI;
    /// end-of-frame destroys; Hands.EndFrame. Messages are found by name (private ones and base-class
    /// ones too); an exception in one is logged as "[log] [Error] ..." and the loop goes on.
    /// Instantiate copies, as Unity serializes: public fields (and [SerializeField] ones) of the game's
    /// types, every field of the stand-in's namespaced types (UnityEngine, TMPro, ...); lists, arrays and
    /// [Serializable] classes are copied; references to objects inside the copied hierarchy are remapped.
    /// </summary>
    public static class Engine
    {
        /// <summary>Set for a dedicated server: no graphics device (SystemInfo.graphicsDeviceType is Null).</summary>
        public static bool Headless;
        /// <summary>Text drawn by OnGUI this frame (GUI.Label); printed as "[gui]" lines when it changes.</summary>
        public static readonly List<string> GuiText = new List<string>();
        private static List<string> s_lastGui = new List<string>();

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static int s_fixedCount;
        private const int MaxFixedSteps = 16;

        // ---------------------------------------------------------------- frame loop

        public static void Step(float dt)
        {
            Time.s_frameCount++;
            Time.s_unscaledDeltaTime = dt;
            Time.s_unscaledTime += dt;
            Time.s_deltaTime = dt;
            Time.s_time += dt;

            int steps = 0;
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                FixedStep();
                // After 16 fixed steps in one frame, the fixed clock jumps to the frame's time and
                // the remaining steps are dropped. Unity instead limits catch-up by clamping a
                // long frame's delta to Time.maximumDeltaTime.
                if (++steps >= MaxFixedSteps) { Time.s_fixedTime = Time.s_time; break; }
            }

            RunStarts();
            foreach (var mb in Behaviours()) if (mb.m_enabledState) Call(mb, "Update");
            Resume(false);
            // Bones are only put back to their rest pose. No clip or state machine is played,
            // unlike Unity's animation update.
            foreach (var anim in Live<Animator>()) anim.Rest();
            MagicaCloth2.MagicaManager.RaisePreSimulation();
            foreach (var mb in Behaviours()) if (mb.m_enabledState) Call(mb, "LateUpdate");

            GuiText.Clear();
            // OnGUI runs once per frame, with a Repaint event only. Unity also calls it for Layout
            // and for each input event, so there it may run several times a frame.
            Event.current = new Event { type = EventType.Repaint };
            foreach (var mb in Behaviours()) if (mb.m_enabledState) Call(mb, "OnGUI");
            PrintGui();

            FlushDestroys();
            Hands.EndFrame();
            s_objects.RemoveAll(g => g.m_destroyed);
        }

        private static void FixedStep()
        {
            Time.s_inFixed = true;
            try
            {
                RunStarts();
                foreach (var mb in Behaviours()) if (mb.m_enabledState) Call(mb, "FixedUpdate");
                Physics.StepWorld(Time.fixedDeltaTime);
                s_fixedCount++;
                Resume(true);
            }
            finally { Time.s_inFixed = false; }
        }

        private static void RunStarts()
        {
            foreach (var mb in Behaviours())
            {
                if (mb.m_started || !mb.m_enabledState) continue;
                mb.m_started = true;
                if (Call(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
            }
        }

        private static void PrintGui()
        {
            bool same = GuiText.Count == s_lastGui.Count;
            for (int i = 0; same && i < GuiText.Count; i++) same = GuiText[i] == s_lastGui[i];
            if (same) return;
            s_lastGui = new List<string>(GuiText);
            foreach (var text in GuiText)
                foreach (var line in text.Split('\n'))
                    if (line.Trim().Length > 0) Out.Line("gui", line.TrimEnd('\r'));
        }

        /// <summary>Destroys every object and forgets every routine (a fresh world, for tests).</summary>
        public static void Reset()
        {
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
            s_objects.Clear();
            s_pendingDestroy.Clear();
            s_coroutines.Clear();
            GuiText.Clear();
            s_lastGui.Clear();
            Hands.Held.Clear();
            Hands.EndFrame();
        }

        // ---------------------------------------------------------------- registry and messages

        internal static void Register(GameObject go) => s_objects.Add(go);

        /// <summary>Live components of a type: not destroyed, on an active GameObject, enabled if a Behaviour.</summary>
        internal static IEnumerable<T> Live<T>()
        {
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.m_components.ToArray())
                    if (!c.m_destroyed && c is T t && (!(c is Behaviour b) || b.m_enabled)) yield return t;
            }
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in s_objects.ToArray())
            {
                if (go.m_destroyed) continue;
                foreach (var c in go.m_components)
                    if (c is MonoBehaviour mb && mb.m_enabledState && !mb.m_destroyed) list.Add(mb);
            }
            return list;
        }

        /// <summary>Calls a message on every MonoBehaviour of the GameObject that declares it.</summary>
        internal static void Send(GameObject go, string message, object arg)
        {
            if (Object.IsDead(go)) return;
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed) Call(mb, message, arg);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition) { m = mi; break; }
            s_methods[(type, name)] = m;
            return m;
        }

        internal static object Call(Component c, string message, object arg = null)
        {
            var m = Find(c.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void LogException(Exception e) => Out.Line("log", "[Error] " + e);

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its GameObject and enabled flag.</summary>
        internal static void Refresh(Component c)
        {
            if (c.m_destroyed || c.m_gameObject == null) return;
            bool active = c.m_gameObject.activeInHierarchy;
            if (active && !c.m_awoken)
            {
                c.m_awoken = true;
                if (c is MonoBehaviour) Call(c, "Awake");
                if (c.m_destroyed) return;
                active = c.m_gameObject.activeInHierarchy;
            }
            bool want = active && (!(c is Behaviour b) || b.m_enabled);
            if (want && !c.m_enabledState)
            {
                c.m_enabledState = true;
                if (c is MonoBehaviour) Call(c, "OnEnable");
            }
            else if (!want && c.m_enabledState)
            {
                c.m_enabledState = false;
                if (c is MonoBehaviour) Call(c, "OnDisable");
            }
            if (!active && c is MonoBehaviour mb) StopCoroutines(mb);
        }

        /// <summary>The same for a whole hierarchy (after SetActive, SetParent, Instantiate).</summary>
        internal static void Refresh(GameObject go)
        {
            if (go == null || go.m_destroyed) return;
            foreach (var c in go.m_components.ToArray()) Refresh(c);
            foreach (var child in go.m_transform.m_children.ToArray()) Refresh(child.m_gameObject);
        }

        // ---------------------------------------------------------------- destroy

        internal static void DestroyLater(Object obj)
        {
            if (!Object.IsDead(obj) && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj)) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Gather(go, all);
                foreach (var g in all)
                    foreach (var c in g.m_components.ToArray())
                        if (c.m_enabledState) { c.m_enabledState = false; if (c is MonoBehaviour) Call(c, "OnDisable"); }
                foreach (var g in all)
                    foreach (var c in g.m_components.ToArray())
                        if (c.m_awoken && c is MonoBehaviour && !c.m_destroyed) Call(c, "OnDestroy");
                foreach (var g in all)
                {
                    foreach (var c in g.m_components)
                    {
                        c.m_destroyed = true;
                        if (c is MonoBehaviour mb) StopCoroutines(mb);
                    }
                    g.m_destroyed = true;
                }
                var t = go.m_transform;
                t.m_parent?.m_children.Remove(t);
                t.m_parent = null;
            }
            else if (obj is Transform tr)
            {
                Out.Line("log", "[Error] Destroying the Transform of '" + tr.name + "' is not allowed");
            }
            else if (obj is Component c)
            {
                if (c.m_enabledState) { c.m_enabledState = false; if (c is MonoBehaviour) Call(c, "OnDisable"); }
                if (c.m_awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                c.m_destroyed = true;
                if (c is MonoBehaviour mb) StopCoroutines(mb);
                c.m_gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        private static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var child in go.m_transform.m_children) Gather(child.m_gameObject, all);
        }

        // ---------------------------------------------------------------- instantiate

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcRoot == null)
            {
                var copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneTree(srcRoot, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            root.name = srcRoot.name + "(Clone)";

            Transform st = srcRoot.m_transform, rt = root.m_transform;
            Vector3 worldPos = st.position;
            Quaternion worldRot = st.rotation;
            rt.m_parent = parent;
            parent?.m_children.Add(rt);
            if (position.HasValue)
            {
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (worldPositionStays)
            {
                rt.position = worldPos;
                rt.rotation = worldRot;
            }
            Refresh(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = new GameObject(src.name);
            dst.m_activeSelf = src.m_activeSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            map[src] = dst;
            if (src.m_transform is RectTransform) dst.EnsureRectTransform();
            Transform s = src.m_transform, d = dst.m_transform;
            d.m_localPosition = s.m_localPosition;
            d.m_localRotation = s.m_localRotation;
            d.m_localScale = s.m_localScale;
            map[s] = d;
            pairs.Add((s, d));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = dst;
                if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                dst.m_components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in s.m_children)
            {
                var cc = CloneTree(child.m_gameObject, map, pairs);
                cc.m_transform.m_parent = d;
                d.m_children.Add(cc.m_transform);
            }
            return dst;
        }

        private static readonly HashSet<Type> s_plumbing = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        private static readonly object Skip = new object();

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(object) && !s_plumbing.Contains(t); t = t.BaseType)
            {
                bool all = t.Assembly == typeof(Engine).Assembly && t.Namespace != null;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!all && !f.IsPublic && !HasSerializeField(f)) continue;
                    var v = CopyValue(f.GetValue(src), map, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        private static bool HasSerializeField(FieldInfo f)
        {
            foreach (var a in f.GetCustomAttributes(true))
                if (a.GetType().Name == "SerializeField") return true;
            return false;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsValueType || v is string) return v;
            if (depth > 8) return Skip;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    var e = CopyValue(a.GetValue(i), map, depth + 1);
                    copy.SetValue(e == Skip ? null : e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    var e = CopyValue(item, map, depth + 1);
                    list.Add(e == Skip ? null : e);
                }
                return list;
            }
            if (type.IsSerializable && !(v is Delegate) && type.Namespace?.StartsWith("System") != true)
            {
                var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true)
                    : RuntimeHelpers.GetUninitializedObject(type);
                foreach (var f in AllFields(type))
                {
                    var e = CopyValue(f.GetValue(v), map, depth + 1);
                    if (e != Skip) f.SetValue(copy, e);
                }
                return copy;
            }
            return Skip;
        }

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) yield return f;
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy)
            {
                Out.Line("log", "[Error] Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co != null) co.m_done = true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines)
                if (co.m_owner == (object)owner) co.m_done = true;
        }

        // Runs the routine until it waits; nested enumerators run to completion first.
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                var top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); co.m_done = true; return; }
                if (co.m_done) return;
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) co.m_done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = y;
                co.m_yieldFrame = Time.frameCount;
                co.m_yieldFixed = s_fixedCount;
                if (y is WaitForSeconds w) co.m_resumeAt = Time.time + w.m_seconds;
                return;
            }
        }

        private static void Resume(bool fixedPhase)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (Object.IsDead(co.m_owner)) { co.m_done = true; continue; }
                // Any yielded value not matched below, WaitForEndOfFrame included, resumes in the
                // next frame's Update pass. In Unity, WaitForEndOfFrame resumes at the end of the
                // same frame, after rendering.
                bool ready;
                if (fixedPhase) ready = co.m_wait is WaitForFixedUpdate && s_fixedCount > co.m_yieldFixed;
                else if (co.m_wait is WaitForFixedUpdate) ready = false;
                else if (co.m_wait is WaitForSeconds) ready = Time.frameCount > co.m_yieldFrame && Time.time >= co.m_resumeAt;
                else if (co.m_wait is Coroutine other) ready = other.m_done;
                else ready = Time.frameCount > co.m_yieldFrame;
                if (ready) Advance(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }
    }
}
