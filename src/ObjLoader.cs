/*
 * Builds a Unity mesh from a Wavefront OBJ text file, read line by line. Positions, texture
 * coordinates and normals are gathered into their own lists, and each face corner is turned into
 * an output vertex. Identical position/uv/normal triples are shared through a packed-key
 * dictionary. Faces become triangle fans, wound to match the file normals. The result is null,
 * with a warning, when no triangles come out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace KeysMonster
{
    static class ObjLoader
    {
        public static Mesh Load(string path, float scale, Vector3 offset)
        {
            // Raw attribute lists, indexed by the file's own (0-based after resolving) v, vt and
            // vn numbers.
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            // Output streams stay parallel: entry k of each describes output vertex k, which is
            // what the triangle indices point at.
            var outVertices = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outNormals = new List<Vector3>();
            var indices = new List<int>();
            // Maps a packed (position, uv, normal) triple to its output vertex index, so corners
            // that repeat the exact triple reuse one vertex while differing uvs or normals split
            // it.
            var map = new Dictionary<long, int>();
            var inv = CultureInfo.InvariantCulture;
            var sep = new[] { ' ', '\t' };
            var face = new List<int>();
            // Set once any output vertex takes a normal from the file; it decides later between
            // using the stored normals and recomputing them.
            bool hasNormals = false;

            foreach (string raw in File.ReadLines(path))
            {
                // Lines under two characters cannot hold a keyword plus a value and are skipped.
                if (raw.Length < 2) continue;
                var parts = raw.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                switch (parts[0])
                {
                    case "v":
                        if (parts.Length < 4) break;
                        // float.Parse throws on malformed numbers, and that exception leaves Load
                        // uncaught.
                        positions.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));   // flip X: OBJ is right-handed
                        break;
                    case "vt":
                        if (parts.Length < 3) break;
                        uvs.Add(new Vector2(float.Parse(parts[1], inv), float.Parse(parts[2], inv)));
                        break;
                    case "vn":
                        if (parts.Length < 4) break;
                        // Normals get the same X negation as positions, so they stay consistent
                        // with the mirrored geometry.
                        normals.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                        break;
                    case "f":
                        face.Clear();
                        for (int i = 1; i < parts.Length; i++)
                        {
                            var corner = parts[i].Split('/');
                            int vi = ResolveIndex(corner[0], positions.Count, inv);
                            // An empty middle field, as in "3//5", leaves ti at -1 instead of
                            // parsing an empty string.
                            int ti = corner.Length > 1 && corner[1].Length > 0 ? ResolveIndex(corner[1], uvs.Count, inv) : -1;
                            int ni = corner.Length > 2 && corner[2].Length > 0 ? ResolveIndex(corner[2], normals.Count, inv) : -1;
                            // A corner whose position does not resolve is dropped, so the fan
                            // below is built from the remaining corners only.
                            if (vi < 0 || vi >= positions.Count) continue;
                            // Each index is stored plus one in its own 21-bit field, so an absent
                            // -1 packs as 0; e.g. vi 0, ti -1, ni 2 gives (1<<42)|(0<<21)|3.
                            long key = ((long)(vi + 1) << 42) | ((long)(ti + 1) << 21) | (long)(ni + 1);
                            if (!map.TryGetValue(key, out int outIndex))
                            {
                                outIndex = outVertices.Count;
                                map[key] = outIndex;
                                // Scale is applied before offset, after the X flip done at parse
                                // time.
                                outVertices.Add(positions[vi] * scale + offset);
                                // Missing or out-of-range uv and normal references become zero
                                // vectors, keeping the output streams the same length.
                                outUvs.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.zero);
                                if (ni >= 0 && ni < normals.Count) { outNormals.Add(normals[ni].normalized); hasNormals = true; }
                                else outNormals.Add(Vector3.zero);
                            }
                            face.Add(outIndex);
                        }

                        // triangle fan (faces are convex in practice)
                        for (int i = 1; i + 1 < face.Count; i++)
                        {
                            int a = face[0], b = face[i], c = face[i + 1];
                            // Geometric normal from the cross product (b-a)×(c-a), compared below
                            // with the summed file normals.
                            Vector3 geo = Vector3.Cross(outVertices[b] - outVertices[a], outVertices[c] - outVertices[a]);
                            Vector3 nrm = outNormals[a] + outNormals[b] + outNormals[c];

                            // Wind each triangle so its geometric normal agrees with the file normals;
                            // without usable normals it is reversed to undo the X flip.
                            bool reversed = nrm.sqrMagnitude <= 1e-8f || Vector3.Dot(geo, nrm) < 0f;
                            indices.Add(a);
                            indices.Add(reversed ? c : b);
                            indices.Add(reversed ? b : c);
                        }
                        break;
                }
            }

            // A file with only corners that fail to resolve, or faces under three corners, yields
            // vertices but no indices and ends here.
            if (outVertices.Count == 0 || indices.Count == 0)
            {
                Plugin.Log.LogWarning($"'{Path.GetFileName(path)}' contains no geometry.");
                return null;
            }

            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // Above 65000 vertices the index buffer switches to 32-bit, since 16-bit indices top
            // out at 65535.
            if (outVertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(outVertices);
            mesh.SetUVs(0, outUvs);
            mesh.SetTriangles(indices, 0);

            // When only some vertices had file normals, the others keep the zero normals stored
            // for them.
            if (hasNormals) mesh.SetNormals(outNormals);
            else mesh.RecalculateNormals();

            mesh.RecalculateBounds();
            try { mesh.RecalculateTangents(); } catch { /* not worth failing the mesh over */ }

            // Keeps the mesh out of the hierarchy and scene saving, and out of unused-asset
            // unloading, so the caller owns its lifetime.
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        // OBJ indices are 1-based, negative indices count back from the end of the list defined so far.
        private static int ResolveIndex(string text, int count, IFormatProvider inv)
        {
            if (!int.TryParse(text, NumberStyles.Integer, inv, out int value)) return -1;
            if (value > 0) return value - 1;
            return count + value;
        }
    }
}
