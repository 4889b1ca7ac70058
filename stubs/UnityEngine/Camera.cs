// Stand-in for the game engine (UnityEngine): Camera (perspective projection, no rendering), GeometryUtility and GL (draws nothing).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
    [Flags] public enum DepthTextureMode { None = 0 }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private static readonly List<Camera> cameras = new List<Camera>();

        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public bool useOcclusionCulling = true;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public int cullingMask = -1;
        public DepthTextureMode depthTextureMode;
        public RenderTexture targetTexture;
        /// <summary>
        /// Always false in this stub, unlike Unity, where stereoEnabled reports whether the camera
        /// renders in stereo for XR.
        /// </summary>
        public bool stereoEnabled => false;
        private float m_Aspect = -1f;

        internal override void OnAddedInternal() { cameras.Add(this); }
        internal override void OnDestroyedInternal() { cameras.Remove(this); }

        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)TargetWidth / Math.Max(1, TargetHeight); set => m_Aspect = value; }
        private int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>The enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in cameras) if (IsAlive(c) && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras
        {
            get
            {
                var l = new List<Camera>();
                foreach (Camera c in cameras) if (IsAlive(c) && c.isActiveAndEnabled) l.Add(c);
                return l.ToArray();
            }
        }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            renderingPath = other.renderingPath; cullingMask = other.cullingMask; depthTextureMode = other.depthTextureMode;
            targetTexture = other.targetTexture; m_Aspect = other.m_Aspect;
            // The engine copies the transform too.
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>Runs the render callbacks (nothing is drawn).</summary>
        public void Render() => EngineLoop.RenderCamera(this);

        // ---- projection ----
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        /// <summary>World to camera space (camera looks down -z, as in the engine).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
        }

        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        /// <summary>Viewport (0..1, 0..1) and z = distance along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            float z = l.z;
            float dz = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            float t = TanHalf;
            return new Vector3(0.5f + 0.5f * l.x / (dz * t * aspect), 0.5f + 0.5f * l.y / (dz * t), z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return ViewportToScreenPoint(v);
        }
        /// <summary>
        /// Maps across the whole target because this stub has no viewport rect. Unity maps through
        /// the camera's pixelRect, so the two agree only when that rect covers the full screen.
        /// </summary>
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * TargetWidth, v.y * TargetHeight, v.z);
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / TargetWidth, s.y / TargetHeight, s.z);
        public Ray ViewportPointToRay(Vector3 v)
        {
            float t = TanHalf;
            Vector3 local = new Vector3((v.x * 2f - 1f) * t * aspect, (v.y * 2f - 1f) * t, 1f);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = Make(r3 + r0);
            planes[1] = Make(r3 - r0);
            planes[2] = Make(r3 + r1);
            planes[3] = Make(r3 - r1);
            planes[4] = Make(r3 + r2);
            planes[5] = Make(r3 - r2);
        }
        private static Plane Make(Vector4 v)
        {
            Vector3 n = new Vector3(v.x, v.y, v.z);
            float mag = n.magnitude;
            return mag > 0f ? new Plane(n / mag, v.w / mag) : new Plane(Vector3.up, 0f);
        }
        /// <summary>False when the box lies wholly outside one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }

    /// <summary>Immediate-mode drawing: there is no renderer, so every call does nothing.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void Color(Color c) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
