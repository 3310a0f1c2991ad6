// Stand-in for Unity's rendering side (renderers, meshes, materials, LOD groups, lights, cameras,
// QualitySettings, Screen, SystemInfo, frame timing, IMGUI) and UnityEngine.Rendering's enums. Nothing
// is drawn: each type holds the values set on it; what a GPU would measure (GPU frame time,
// visibility) is set by the scene as input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine
{
    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        public bool enableInstancing;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int subMeshCount = 1;
        public bool isReadable = true;
        public IndexFormat indexFormat;
        public Bounds bounds;

        /// <summary>Puts the instances' vertices, moved by their transforms, into this mesh.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Only vertices, submesh count and bounds are combined, and subMeshIndex is ignored.
            // Unity's CombineMeshes also merges triangles, normals, UVs and the other channels,
            // and honours subMeshIndex.
            var all = new List<Vector3>();
            foreach (var c in combine)
                foreach (var v in c.mesh.vertices) all.Add(useMatrices ? c.transform.MultiplyPoint3x4(v) : v);
            vertices = all.ToArray();
            subMeshCount = mergeSubMeshes ? 1 : combine.Length;
            if (all.Count == 0) return;
            Vector3 lo = all.Aggregate(Vector3.Min), hi = all.Aggregate(Vector3.Max);
            bounds = new Bounds((lo + hi) / 2, hi - lo);
        }

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        /// <summary>Whether a camera sees it: set by the scene, as the renderer would.</summary>
        public bool isVisible;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        internal bool propertyBlock;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public bool HasPropertyBlock() => propertyBlock;

        /// <summary>World bounds; empty at the origin while the object is inactive, as Unity reports them.</summary>
        public Bounds bounds
        {
            get
            {
                if (!gameObject.activeInHierarchy) return default;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : default;
                // Scales and moves the mesh bounds but ignores rotation, so a rotated object keeps
                // its unrotated box. Unity's renderer bounds enclose the rotated mesh.
                return new Bounds(transform.position + Vector3.Scale(local.center, transform.lossyScale),
                    Vector3.Scale(local.size, transform.lossyScale));
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float height, Renderer[] renderers) { screenRelativeTransitionHeight = height; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];
        public bool enabled = true;
        public float size = 1f;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] l) => lods = (LOD[])l.Clone();

        public void RecalculateBounds()
        {
            Bounds b = default;
            bool any = false;
            foreach (var r in lods.Where(l => l.renderers != null).SelectMany(l => l.renderers))
            {
                if (r == null) continue;
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            size = any ? Mathf.Max(b.size.x, b.size.y, b.size.z) : 1f;
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightShadows shadows;
        public float[] layerShadowCullDistances = new float[32];
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first active and enabled camera without checking for the MainCamera tag,
        /// which Unity requires.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);
    }

    public static class QualitySettings
    {
        public static bool streamingMipmapsActive, streamingMipmapsAddAllCameras = true;
        public static float streamingMipmapsMemoryBudget = 512f;
        public static float shadowDistance = 150f;
    }

    public class Texture : Object
    {
        /// <summary>Textures that stream: set by the scene.</summary>
        public static int streamingTextureCount;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime;
    }

    /// <summary>Captures each frame's CPU time (the frame's length) and the GPU time the scene sets
    /// in GpuFrameTime (0: no GPU timing).</summary>
    public static class FrameTimingManager
    {
        public static double GpuFrameTime;
        private static FrameTiming latest;
        private static int capturedFrame = -1;

        /// <summary>
        /// Always reports the feature as available. In Unity the answer depends on the platform and
        /// the project settings.
        /// </summary>
        public static bool IsFeatureEnabled() => true;

        public static void CaptureFrameTimings()
        {
            if (capturedFrame == Time.frameCount) return;
            capturedFrame = Time.frameCount;
            latest = new FrameTiming { cpuFrameTime = Time.unscaledDeltaTime * 1000.0, gpuFrameTime = GpuFrameTime };
        }

        public static uint GetLatestTimings(uint count, FrameTiming[] into)
        {
            // Gives back at most one timing, from the latest captured frame, whatever count asks
            // for. Unity can fill up to count frames.
            if (capturedFrame < 0 || count == 0 || into.Length == 0) return 0;
            into[0] = latest;
            return 1;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public int fontSize = 12;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap; fontSize = other.fontSize; padding = other.padding; }

        /// <summary>A rough size: half the font size per character of the longest line, one font
        /// size and a half per line, plus padding.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = (c.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize / 2f + padding.left + padding.right,
                lines.Length * fontSize * 1.5f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        /// <summary>What was drawn in this frame's OnGUI calls.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static void Box(Rect r, string text, GUIStyle style) => Drawn.Add(text);
    }
}
