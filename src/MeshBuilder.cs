/*
 * Accumulates procedural geometry. Each shape call adds vertices run through the current matrix
 * and then adds triangles whose winding follows the vertex normals. Build copies the lists into a
 * Mesh, and BuildObject wraps that Mesh in a GameObject. The matrix stays in force across calls
 * until it is replaced, and the shape methods return the builder so calls can be chained.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KeysMonster
{
    internal sealed class MeshBuilder
    {
        /// <summary>
        /// verts, normals and uvs stay parallel, with one entry per AddVert; tris holds indices
        /// into them in groups of three.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        private Matrix4x4 matrix = Matrix4x4.identity;
        private Matrix4x4 normalMatrix = Matrix4x4.identity;

        /// <summary>
        /// Normals use the inverse transpose so they stay perpendicular to surfaces under
        /// non-uniform scale.
        /// </summary>
        public MeshBuilder SetMatrix(Matrix4x4 m)
        {
            matrix = m;
            normalMatrix = m.inverse.transpose;
            return this;
        }

        public MeshBuilder SetTRS(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            return SetMatrix(Matrix4x4.TRS(pos, rot, scale));
        }

        public MeshBuilder SetTRS(Vector3 pos, Quaternion rot)
        {
            return SetMatrix(Matrix4x4.TRS(pos, rot, Vector3.one));
        }

        public MeshBuilder ResetMatrix()
        {
            return SetMatrix(Matrix4x4.identity);
        }

        /// <summary>
        /// A normal that collapses to zero falls back to up. The UV is a planar projection of the
        /// transformed position: for example, (1, 0, 0) maps to (0.5, 0). The return value is the
        /// new vertex's index.
        /// </summary>
        private int AddVert(Vector3 p, Vector3 n)
        {
            var tp = matrix.MultiplyPoint3x4(p);
            var tn = normalMatrix.MultiplyVector(n);
            if (tn.sqrMagnitude < 1e-12f) tn = Vector3.up;
            verts.Add(tp);
            normals.Add(tn.normalized);
            uvs.Add(new Vector2(tp.x * 0.5f + tp.z * 0.25f, tp.y * 0.5f - tp.z * 0.25f));
            return verts.Count - 1;
        }

        /// <summary>
        /// If the winding's cross product points against the summed vertex normals, b and c are
        /// swapped, so callers may list the corners in either order.
        /// </summary>
        private void Tri(int a, int b, int c)
        {
            var wn = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            var n = normals[a] + normals[b] + normals[c];
            if (Vector3.Dot(wn, n) < 0f)
            {
                tris.Add(a);
                tris.Add(c);
                tris.Add(b);
            }
            else
            {
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
        }

        private void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        /// <summary>
        /// Each face gets its own four vertices and flat normal, for 24 vertices in all. For size
        /// (0.2, 0.42, 0.07) the right face sits 0.1 from the centre and spans ±0.21 by ±0.035.
        /// </summary>
        public MeshBuilder Box(Vector3 center, Vector3 size)
        {
            var h = size * 0.5f;
            var axes = new[]
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
            };
            foreach (var f in axes)
            {
                var up = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                var u = Vector3.Cross(f, up);
                up = Vector3.Cross(u, f);
                var c = center + Vector3.Scale(f, h);
                var e = Vector3.Scale(up, h);
                var s = Vector3.Scale(u, h);
                int i0 = AddVert(c - e - s, f), i1 = AddVert(c + e - s, f),
                    i2 = AddVert(c + e + s, f), i3 = AddVert(c - e + s, f);
                Quad(i0, i1, i2, i3);
            }

            return this;
        }

        public MeshBuilder Cylinder(Vector3 p0, Vector3 p1, float r0, float r1, int segments = 10,
            bool caps = true)
        {
            var axis = p1 - p0;
            float length = axis.magnitude;
            // A zero-length axis adds nothing, because the axis cannot be normalised.
            if (length < 1e-6f) return this;
            axis /= length;
            var side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            var side2 = Vector3.Cross(axis, side);
            // Normals tilt along the axis to match a cone's slope. For radii 0.06 and 0.1 over
            // length 0.99, slant is about -0.04, which leans the normals roughly 2.3 degrees
            // toward p0.
            float slant = (r0 - r1) / length;

            // The loop makes segments + 1 rings, with the seam duplicated. Vertices alternate p0
            // end then p1 end, so k and k + 1 form one edge and k + 2 and k + 3 the next.
            int b = verts.Count;
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                var radial = side * Mathf.Cos(a) + side2 * Mathf.Sin(a);
                var n = (radial + axis * slant).normalized;
                AddVert(p0 + radial * r0, n);
                AddVert(p1 + radial * r1, n);
            }

            for (int i = 0; i < segments; i++)
            {
                int k = b + i * 2;
                Quad(k, k + 1, k + 3, k + 2);
            }

            if (caps)
            {
                Cap(p0, -axis, side, side2, r0, segments, true);
                Cap(p1, axis, side, side2, r1, segments, false);
            }

            return this;
        }

        /// <summary>
        /// The cap uses its own vertices, so it shades flat rather than blending with the side. A
        /// radius near zero, as at a cone tip, adds nothing.
        /// </summary>
        private void Cap(Vector3 center, Vector3 normal, Vector3 side, Vector3 side2, float radius,
            int segments, bool flip)
        {
            if (radius <= 1e-5f) return;
            int c = AddVert(center, normal);
            int b = verts.Count;
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                AddVert(center + (side * Mathf.Cos(a) + side2 * Mathf.Sin(a)) * radius, normal);
            }

            for (int i = 0; i < segments; i++)
            {
                if (flip) Tri(c, b + i, b + i + 1);
                else Tri(c, b + i + 1, b + i);
            }
        }

        /// <summary>
        /// Rows run from the +y pole (v = 0) to the -y pole, with lon + 1 columns so the seam is
        /// duplicated.
        /// </summary>
        public MeshBuilder Sphere(Vector3 center, Vector3 radii, int lon = 12, int lat = 8)
        {
            int b = verts.Count;
            for (int y = 0; y <= lat; y++)
            {
                float v = (float)y / lat * Mathf.PI;
                for (int x = 0; x <= lon; x++)
                {
                    float u = (float)x / lon * Mathf.PI * 2f;
                    var unit = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                    // Dividing by the radii gives the ellipsoid's true normal. With radii (0.235,
                    // 0.235, 0.05), the unit point (0.7, 0, 0.7) gets the normal direction (2.98,
                    // 0, 14), which points mostly along z.
                    var n = new Vector3(unit.x / Mathf.Max(radii.x, 1e-5f),
                        unit.y / Mathf.Max(radii.y, 1e-5f),
                        unit.z / Mathf.Max(radii.z, 1e-5f)).normalized;
                    AddVert(center + Vector3.Scale(unit, radii), n);
                }
            }

            int row = lon + 1;
            for (int y = 0; y < lat; y++)
            {
                for (int x = 0; x < lon; x++)
                {
                    int k = b + y * row + x;
                    Quad(k, k + 1, k + row + 1, k + row);
                }
            }

            return this;
        }

        public MeshBuilder Sphere(Vector3 center, float radius, int lon = 12, int lat = 8)
        {
            return Sphere(center, new Vector3(radius, radius, radius), lon, lat);
        }

        /// <summary>
        /// The ring lies in the XY plane around center, with the tube bulging along z. Each ring
        /// holds minorSegments + 1 vertices, so index k + row is the same tube angle on the next
        /// ring.
        /// </summary>
        public MeshBuilder Torus(Vector3 center, float majorRadius, float minorRadius,
            int majorSegments = 20, int minorSegments = 8, float squashY = 1f)
        {
            int b = verts.Count;
            for (int i = 0; i <= majorSegments; i++)
            {
                float a = (float)i / majorSegments * Mathf.PI * 2f;
                var ring = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                var ringCenter = center + new Vector3(ring.x * majorRadius,
                    ring.y * majorRadius * squashY, 0f);
                for (int j = 0; j <= minorSegments; j++)
                {
                    float q = (float)j / minorSegments * Mathf.PI * 2f;
                    var n = ring * Mathf.Cos(q) + Vector3.forward * Mathf.Sin(q);
                    AddVert(ringCenter + n * minorRadius, n);
                }
            }

            int row = minorSegments + 1;
            for (int i = 0; i < majorSegments; i++)
            {
                for (int j = 0; j < minorSegments; j++)
                {
                    int k = b + i * row + j;
                    Tri(k, k + row + 1, k + 1);
                    Tri(k, k + row, k + row + 1);
                }
            }

            return this;
        }

        public bool IsEmpty => verts.Count == 0;

        public Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            try { mesh.RecalculateTangents(); } catch { }
            // Together with the flag below, a tangent failure is ignored, and the mesh is kept out
            // of the hierarchy and out of saved scenes.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        public GameObject BuildObject(string name, Transform parent, Material material,
            Vector3 localPosition = default, Quaternion? localRotation = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = localRotation ?? Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // An empty builder still yields a placed, bare transform with no renderer.
            if (!IsEmpty)
            {
                go.AddComponent<MeshFilter>().sharedMesh = Build(name);
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
            }

            return go;
        }
    }
}
