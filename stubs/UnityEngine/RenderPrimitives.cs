// Stand-in for the game engine (UnityEngine): GameObject.CreatePrimitive with built-in meshes, a default
// material and the fitting collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PrimitiveType also has Quad = 5, which this enum leaves out. A cast value of 5 still
    /// falls to the default branches below, which give a one-cell quad facing -Z with a mesh
    /// collider, as Unity's quad has.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4 }

    public partial class GameObject
    {
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        /// <summary>A new object named after the type, with its built-in mesh, a renderer with the
        /// default material and a collider (box, sphere, capsule, or mesh for plane and quad).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    { var c = go.AddComponent<BoxCollider>(); c.center = Vector3.zero; c.size = Vector3.one; break; }
                case PrimitiveType.Sphere:
                    { var c = go.AddComponent<SphereCollider>(); c.center = Vector3.zero; c.radius = 0.5f; break; }
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    { var c = go.AddComponent<CapsuleCollider>(); c.center = Vector3.zero; c.radius = 0.5f; c.height = 2f; c.direction = 1; break; }
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }

        internal static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (primitiveMeshes.TryGetValue(type, out Mesh m) && m != null) return m;
            // The meshes are built by code here: 16 rings of 24 segments for the sphere and
            // capsule, 24 sides for the cylinder, and a 10 by 10 cell plane. Their vertex counts,
            // order and UV seams need not match Unity's built-in meshes. As in Unity, every
            // primitive of one type shares a single mesh.
            var b = new PrimBuilder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Rings(Rings(16, 0f, 0f), 24, 0.5f); break;
                case PrimitiveType.Capsule: b.Rings(Rings(16, 0.5f, -0.5f), 24, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(24); break;
                case PrimitiveType.Plane: b.Grid(10, 10f, new Vector3(0f, 1f, 0f)); break;
                default: b.Grid(1, 1f, new Vector3(0f, 0f, -1f)); break;
            }
            m = b.ToMesh(type.ToString());
            primitiveMeshes[type] = m;
            return m;
        }

        // Polar angles of the rings from top to bottom; the capsule repeats the equator ring so that
        // each half sits on its own sphere centre (top offset, bottom offset).
        private static List<KeyValuePair<float, float>> Rings(int n, float topOffset, float bottomOffset)
        {
            var r = new List<KeyValuePair<float, float>>();
            for (int i = 0; i <= n / 2; i++) r.Add(new KeyValuePair<float, float>(Mathf.PI * i / n, topOffset));
            for (int i = topOffset != bottomOffset ? n / 2 : n / 2 + 1; i <= n; i++) r.Add(new KeyValuePair<float, float>(Mathf.PI * i / n, bottomOffset));
            return r;
        }

        private sealed class PrimBuilder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 nn, Vector2 u) { v.Add(p); n.Add(nn); uv.Add(u); return v.Count - 1; }

            // Front faces wind clockwise seen from outside: cross(b - a, c - a) points along the normal.
            void Tri(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (f.sqrMagnitude < 1e-14f) return;   // degenerate (pole)
                Vector3 want = n[a] + n[b] + n[c];
                if (Vector3.Dot(f, want) >= 0f) { t.Add(a); t.Add(b); t.Add(c); }
                else { t.Add(a); t.Add(c); t.Add(b); }
            }
            void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            internal void Cube()
            {
                Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 nn in normals)
                {
                    Vector3 u = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(nn, u);
                    Vector3 c = nn * 0.5f;
                    int a = Add(c - u * 0.5f - w * 0.5f, nn, new Vector2(0f, 0f));
                    int b = Add(c + u * 0.5f - w * 0.5f, nn, new Vector2(1f, 0f));
                    int d = Add(c + u * 0.5f + w * 0.5f, nn, new Vector2(1f, 1f));
                    int e = Add(c - u * 0.5f + w * 0.5f, nn, new Vector2(0f, 1f));
                    Quad(a, b, d, e);
                }
            }

            internal void Rings(List<KeyValuePair<float, float>> rings, int seg, float r)
            {
                int start = v.Count;
                for (int i = 0; i < rings.Count; i++)
                {
                    float th = rings[i].Key, off = rings[i].Value;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        var nn = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        Add(nn * r + new Vector3(0f, off, 0f), nn, new Vector2((float)j / seg, 1f - (float)i / (rings.Count - 1)));
                    }
                }
                for (int i = 0; i < rings.Count - 1; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        int a = start + i * (seg + 1) + j, b = a + 1, c = a + seg + 1, d = c + 1;
                        Quad(a, b, d, c);
                    }
            }

            internal void Cylinder(int seg)
            {
                int side = v.Count;
                for (int k = 0; k < 2; k++)
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        var nn = new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph));
                        Add(nn * 0.5f + new Vector3(0f, k == 0 ? 1f : -1f, 0f), nn, new Vector2((float)j / seg, k == 0 ? 1f : 0f));
                    }
                for (int j = 0; j < seg; j++)
                {
                    int a = side + j, b = a + 1, c = a + seg + 1, d = c + 1;
                    Quad(a, b, d, c);
                }
                for (int k = 0; k < 2; k++)
                {
                    float y = k == 0 ? 1f : -1f;
                    var nn = new Vector3(0f, y, 0f);
                    int centre = Add(new Vector3(0f, y, 0f), nn, new Vector2(0.5f, 0.5f));
                    int ring = v.Count;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        Add(new Vector3(Mathf.Cos(ph) * 0.5f, y, Mathf.Sin(ph) * 0.5f), nn, new Vector2(0.5f + Mathf.Cos(ph) * 0.5f, 0.5f + Mathf.Sin(ph) * 0.5f));
                    }
                    for (int j = 0; j < seg; j++) Tri(centre, ring + j, ring + j + 1);
                }
            }

            // A square of cells x cells, size units across, centred on the origin, facing nn (up or -Z).
            internal void Grid(int cells, float size, Vector3 nn)
            {
                bool up = nn.y > 0.5f;
                int start = v.Count;
                for (int i = 0; i <= cells; i++)
                    for (int j = 0; j <= cells; j++)
                    {
                        float a = (float)j / cells - 0.5f, b = (float)i / cells - 0.5f;
                        Vector3 p = up ? new Vector3(-a * size, 0f, -b * size) : new Vector3(a * size, b * size, 0f);
                        Add(p, nn, new Vector2((float)j / cells, (float)i / cells));
                    }
                for (int i = 0; i < cells; i++)
                    for (int j = 0; j < cells; j++)
                    {
                        int a = start + i * (cells + 1) + j, b = a + 1, c = a + cells + 1, d = c + 1;
                        Quad(a, b, d, c);
                    }
            }

            internal Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                m.RecalculateTangents();
                return m;
            }
        }
    }
}
