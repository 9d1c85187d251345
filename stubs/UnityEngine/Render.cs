// Stand-in for Unity's rendering and animation types (textures, materials, shaders, GL, cameras, canvas,
// animators, meshes) and the player loop. Nothing is drawn; pixels and settings are only kept.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the sizes, pixels and settings that plug-in code writes, without drawing anything.
    /// PlayerLoop.Run calls only the direct subsystems of the phase it is given and logs any
    /// exception they throw.
    /// </summary>
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum AnimatorUpdateMode { Normal }
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorControllerParameterType { Float = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        /// <summary>
        /// Builds a new texture on every read, whereas Unity hands back one shared built-in white
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.pixels[i] = Color.white; return t; } }
        /// <summary>
        /// Coordinates outside the texture are silently dropped here, whereas Unity clamps or
        /// repeats them according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels32(int x, int y, int w, int h, Color32[] colors)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                Color32 c = colors[j * w + i];
                SetPixel(x + i, y + j, new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never returns null here, whereas Unity's Shader.Find gives null for a shader name it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public bool SetPass(int pass) { return true; }
    }

    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Clear(bool depth, bool color, Color background) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class Graphics
    {
        public static void DrawTexture(Rect r, Texture t) { }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        static Camera mainCamera;
        /// <summary>
        /// Creates a camera when none is cached, whereas Unity returns null when no enabled camera
        /// is tagged MainCamera.
        /// </summary>
        public static Camera main { get { if (mainCamera == null) mainCamera = new GameObject("Main Camera").AddComponent<Camera>(); return mainCamera; } }
        public RenderTexture targetTexture { get; set; }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Mesh : Object
    {
        public int blendShapeCount { get; set; }
        public string GetBlendShapeName(int i) { return "shape" + i; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public bool isInitialized { get { return runtimeAnimatorController != null; } }
        public int layerCount { get { return 1; } }
        public string GetLayerName(int i) { return "Base Layer"; }
        public float GetLayerWeight(int i) { return 1f; }
        /// <summary>
        /// Uses string.GetHashCode, not Unity's own name hash, so these ids differ from the ones
        /// the real engine gives.
        /// </summary>
        public static int StringToHash(string name) { return name.GetHashCode(); }
        public void SetFloat(int id, float value) { floats[id] = value; }
        public float GetFloat(int id) { float v; return floats.TryGetValue(id, out v) ? v : 0f; }
    }

    public class AnimationState
    {
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float normalizedTime { get; set; }
    }

    public class Animation : Behaviour, IEnumerable
    {
        public readonly List<AnimationState> states = new List<AnimationState>();
        public IEnumerator GetEnumerator() { return states.GetEnumerator(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic { }
    public class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate { public struct DirectorFixedUpdate { } }
    public struct PreLateUpdate { public struct DirectorUpdateAnimationBegin { } }
    public struct Update { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    /// <summary>The player loop: a tree of systems; inserted systems run when the frame reaches their phase.</summary>
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.FixedUpdate), subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.FixedUpdate.DirectorFixedUpdate) } } },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), subSystemList = new PlayerLoopSystem[0] },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate.DirectorUpdateAnimationBegin) } } },
                new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
            }
        };
        public static PlayerLoopSystem GetCurrentPlayerLoop() { return current; }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = loop; }

        /// <summary>Runs the inserted systems of one phase.</summary>
        internal static void Run(Type phase)
        {
            foreach (PlayerLoopSystem s in current.subSystemList)
            {
                if (s.type != phase || s.subSystemList == null) continue;
                foreach (PlayerLoopSystem sub in s.subSystemList)
                {
                    if (sub.updateDelegate == null) continue;
                    try { sub.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
