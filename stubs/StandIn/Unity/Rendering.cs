// Stand-in for Unity's rendering, UI-base and animation types (Camera, Canvas, Renderer, LineRenderer,
// Material, Shader, Mesh, textures, fonts, Animator): plain, written from what the mod calls; not the real
// library. Nothing is drawn; each object holds what is set on it. Missing art is a blank placeholder.
// StandIn.Lines tells what the player would see of the drawn lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using StandIn;
using UnityEngine;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static Camera s_main;
        public float fieldOfView { get; set; } = 65f;

        /// <summary>The live camera tagged MainCamera; made on demand. None on a dedicated server.</summary>
        public static Camera main
        {
            get
            {
                if (Engine.Headless) return null;
                if (s_main != null && s_main.isActiveAndEnabled) return s_main;
                foreach (var cam in Engine.Live<Camera>())
                    if (cam.CompareTag("MainCamera")) return s_main = cam;
                // When no live camera is tagged MainCamera, this stub makes one on a new
                // GameObject and returns it. Unity's Camera.main returns null in that case.
                var go = new GameObject("Main Camera") { tag = "MainCamera" };
                return s_main = go.AddComponent<Camera>();
            }
        }

        /// <summary>Pixels from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float z = local.z == 0f ? 1e-5f : local.z;
            return new Vector3(Screen.width / 2f + local.x * f / z, Screen.height / 2f + local.y * f / z, local.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>True when no Canvas sits above this one.</summary>
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.m_parent; t != null; t = t.m_parent)
                    if (t.m_gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.m_parent; t != null; t = t.m_parent)
                {
                    var c = t.m_gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>With no camera (an overlay canvas) world points are screen points.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        /// <summary>
        /// Both properties read and write the same object here. In Unity, reading material gives
        /// the renderer its own copy of the shared material, so changes made through it reach only
        /// that renderer.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private Shader() { }
        /// <summary>Every name is found: a blank placeholder shader.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it cannot find. This stub instead caches
            // and returns a placeholder for any name, so a wrong shader name goes unnoticed here.
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Holds its shader, keywords and the properties set on it; HasProperty is true for those.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for names set through SetColor or SetFloat, or copied from a source material.
        /// Unity instead answers from the properties the shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    /// <summary>A placeholder model: only its bounds (set by whoever builds it).</summary>
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LODGroup : Component { }

    public enum TextureFormat { Alpha8, RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat is stored, but mipChain is ignored and no pixel data is kept. In Unity,
        /// mipChain decides whether mip levels are allocated.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    public class Font : Object
    {
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, fontSize = size };
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        /// <summary>A placeholder of the asked type, one per path.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_builtin.TryGetValue(path, out var o) || !(o is T))
            {
                o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = path;
                s_builtin[path] = o;
            }
            return (T)o;
        }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum HorizontalWrapMode { Wrap }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public enum AnimatorUpdateMode { Normal }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest }

    /// <summary>A humanoid rig of plain child transforms, made bone by bone on demand (a standing figure about 1.8 m tall).</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<HumanBodyBones, Transform> m_bones = new Dictionary<HumanBodyBones, Transform>();
        /// <summary>
        /// Always true here. In Unity, isHuman is true only when the Animator has a humanoid
        /// avatar.
        /// </summary>
        public bool isHuman => true;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        private static readonly Dictionary<HumanBodyBones, (HumanBodyBones? parent, Vector3 offset)> Rig =
            new Dictionary<HumanBodyBones, (HumanBodyBones?, Vector3)>
        {
            [HumanBodyBones.Hips] = (null, new Vector3(0f, 1f, 0f)),
            [HumanBodyBones.Spine] = (HumanBodyBones.Hips, new Vector3(0f, 0.12f, 0f)),
            [HumanBodyBones.Chest] = (HumanBodyBones.Spine, new Vector3(0f, 0.15f, 0f)),
            [HumanBodyBones.UpperChest] = (HumanBodyBones.Chest, new Vector3(0f, 0.13f, 0f)),
            [HumanBodyBones.Neck] = (HumanBodyBones.UpperChest, new Vector3(0f, 0.12f, 0f)),
            [HumanBodyBones.Head] = (HumanBodyBones.Neck, new Vector3(0f, 0.1f, 0f)),
            [HumanBodyBones.LeftShoulder] = (HumanBodyBones.UpperChest, new Vector3(-0.05f, 0.08f, 0f)),
            [HumanBodyBones.RightShoulder] = (HumanBodyBones.UpperChest, new Vector3(0.05f, 0.08f, 0f)),
            [HumanBodyBones.LeftUpperArm] = (HumanBodyBones.LeftShoulder, new Vector3(-0.13f, 0f, 0f)),
            [HumanBodyBones.RightUpperArm] = (HumanBodyBones.RightShoulder, new Vector3(0.13f, 0f, 0f)),
            [HumanBodyBones.LeftLowerArm] = (HumanBodyBones.LeftUpperArm, new Vector3(-0.28f, 0f, 0f)),
            [HumanBodyBones.RightLowerArm] = (HumanBodyBones.RightUpperArm, new Vector3(0.28f, 0f, 0f)),
            [HumanBodyBones.LeftHand] = (HumanBodyBones.LeftLowerArm, new Vector3(-0.26f, 0f, 0f)),
            [HumanBodyBones.RightHand] = (HumanBodyBones.RightLowerArm, new Vector3(0.26f, 0f, 0f)),
            [HumanBodyBones.LeftUpperLeg] = (HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0f)),
            [HumanBodyBones.RightUpperLeg] = (HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0f)),
            [HumanBodyBones.LeftLowerLeg] = (HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.44f, 0f)),
            [HumanBodyBones.RightLowerLeg] = (HumanBodyBones.RightUpperLeg, new Vector3(0f, -0.44f, 0f)),
            [HumanBodyBones.LeftFoot] = (HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.42f, 0f)),
            [HumanBodyBones.RightFoot] = (HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.42f, 0f)),
        };

        /// <summary>
        /// Any bone in the rig table is made on first request, parents first, as a child of its
        /// parent bone. Unity instead returns the avatar's mapped bone, or null for a bone that is
        /// not mapped.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (m_bones.TryGetValue(bone, out var t) && t != null) return t;
            Rig.TryGetValue(bone, out var spec);
            Transform parent = spec.parent.HasValue ? GetBoneTransform(spec.parent.Value) : transform;
            var go = new GameObject(bone.ToString());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = spec.offset;
            return m_bones[bone] = go.transform;
        }

        /// <summary>Puts the bones made so far back to the rig's rest pose, as an animator writes its bones each frame.</summary>
        internal void Rest()
        {
            foreach (var kv in m_bones)
            {
                if (kv.Value == null) continue;
                kv.Value.localPosition = Rig[kv.Key].offset;
                kv.Value.localRotation = Quaternion.identity;
            }
        }
    }
}

namespace StandIn
{
    public static class Lines
    {
        /// <summary>A line per visible LineRenderer (enabled, active, with points): its object's name, its point count,
        /// the centre of its points and their mean distance from that centre.</summary>
        public static List<string> Seen()
        {
            var seen = new List<string>();
            foreach (var lr in Engine.Live<LineRenderer>())
            {
                int n = lr.positionCount;
                if (!lr.enabled || n == 0) continue;
                Vector3 centre = Vector3.zero;
                for (int i = 0; i < n; i++) centre += lr.GetPosition(i);
                centre /= n;
                float mean = 0f;
                for (int i = 0; i < n; i++) mean += Vector3.Distance(lr.GetPosition(i), centre) / n;
                seen.Add("line " + lr.name + " " + n + " points around " + centre.ToString("F2") + " mean " +
                    mean.ToString("F2", CultureInfo.InvariantCulture) + " m");
            }
            return seen;
        }
    }
}
