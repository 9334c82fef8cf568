using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the procedural meshes: pipes, progress circles, hexagon borders, wind-baked trees and
/// cut-out parts of meshes.
/// </summary>
public static class MeshHelper
{
    /// <summary>
    /// A tube through the positions (world space), with vertices relative to origin. Every
    /// position gets a ring of vertexCount vertices, in order, so averaging ring vertex i with
    /// vertex i + vertexCount / 2 gives the ring's centre. subdivisions adds rings between
    /// positions (1 means one ring per position). capEnds closes the tube by adding a ring of
    /// radius zero before the first and after the last ring, keeping the ring layout. UV x goes
    /// round the tube and UV y is the length along it times uvScale.
    /// </summary>
    public static Mesh BuildPipeMesh(v3[] positions, Vector3 origin, int vertexCount, float radius, float uvScale, int subdivisions = 1, bool capEnds = false)
    {
        Mesh mesh = new Mesh();
        BuildPipeMesh(positions, origin, vertexCount, radius, uvScale, mesh, subdivisions, capEnds);
        return mesh;
    }

    /// <summary>
    /// Refills target in place with the tube described above, so a dynamic mesh can be updated
    /// every frame without allocating a new one.
    /// </summary>
    public static void BuildPipeMesh(v3[] positions, Vector3 origin, int vertexCount, float radius, float uvScale, Mesh target, int subdivisions, bool capEnds = false)
    {
        vertexCount = Math.Max(3, vertexCount);
        subdivisions = Math.Max(1, subdivisions);

        List<v3> centres = new List<v3>();
        for (int i = 0; i < positions.Length; i++)
        {
            if (i > 0)
            {
                for (int s = 1; s < subdivisions; s++)
                {
                    centres.Add(v3.Lerp(positions[i - 1], positions[i], s / (float)subdivisions));
                }
            }
            centres.Add(positions[i]);
        }

        List<float> ringRadii = new List<float>();
        for (int i = 0; i < centres.Count; i++)
        {
            ringRadii.Add(radius);
        }
        if (capEnds && centres.Count > 0)
        {
            centres.Insert(0, centres[0]);
            ringRadii.Insert(0, 0f);
            centres.Add(centres[centres.Count - 1]);
            ringRadii.Add(0f);
        }

        int rings = centres.Count;
        Vector3[] vertices = new Vector3[rings * vertexCount];
        Vector3[] normals = new Vector3[rings * vertexCount];
        Vector2[] uvs = new Vector2[rings * vertexCount];

        // The ring frame is carried from ring to ring (the previous side vector projected onto the
        // new ring plane), so the tube does not twist at bends.
        Vector3 side = Vector3.zero;
        float length = 0f;
        for (int r = 0; r < rings; r++)
        {
            Vector3 centre = centres[r];
            if (r > 0)
            {
                length += (centres[r] - centres[r - 1]).magnitude;
            }
            Vector3 tangent = PipeTangent(centres, r);
            if (r == 0)
            {
                side = Vector3.Cross(tangent, Math.Abs(tangent.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            }
            else
            {
                side = (side - tangent * Vector3.Dot(side, tangent));
                if (side.sqrMagnitude < 1e-8f)
                {
                    side = Vector3.Cross(tangent, Math.Abs(tangent.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                side = side.normalized;
            }
            Vector3 binormal = Vector3.Cross(tangent, side);

            for (int v = 0; v < vertexCount; v++)
            {
                float angle = v * 2f * Mathf.PI / vertexCount;
                Vector3 outward = side * (float)Math.Cos(angle) + binormal * (float)Math.Sin(angle);
                int index = r * vertexCount + v;
                vertices[index] = centre + outward * ringRadii[r] - origin;
                normals[index] = outward;
                uvs[index] = new Vector2(v / (float)vertexCount, length * uvScale);
            }
        }

        int[] triangles = new int[Math.Max(0, rings - 1) * vertexCount * 6];
        int t = 0;
        for (int r = 0; r < rings - 1; r++)
        {
            for (int v = 0; v < vertexCount; v++)
            {
                int a = r * vertexCount + v;
                int b = r * vertexCount + (v + 1) % vertexCount;
                int c = a + vertexCount;
                int d = b + vertexCount;
                triangles[t++] = a;
                triangles[t++] = c;
                triangles[t++] = b;
                triangles[t++] = b;
                triangles[t++] = c;
                triangles[t++] = d;
            }
        }

        // Triangles are emptied first so a refill with fewer vertices never points past the end.
        target.triangles = new int[0];
        target.vertices = vertices;
        target.normals = normals;
        target.uv = uvs;
        target.triangles = triangles;
        target.RecalculateBounds();
    }

    static Vector3 PipeTangent(List<v3> centres, int index)
    {
        // Central difference, falling back to the nearest non-zero step at the ends and at
        // repeated points (the cap rings sit on their neighbours).
        for (int reach = 1; reach < centres.Count; reach++)
        {
            int before = Math.Max(0, index - reach);
            int after = Math.Min(centres.Count - 1, index + reach);
            Vector3 direction = centres[after] - centres[before];
            if (direction.sqrMagnitude > 1e-10f)
            {
                return direction.normalized;
            }
        }
        return Vector3.up;
    }

    /// <summary>
    /// A flat pie in the x/y plane of radius 0.5 round the origin, filled clockwise from the top
    /// to the fraction progress (0..1) of a full turn, made of segments triangles fanned from the
    /// centre.
    /// </summary>
    public static Mesh CircleProgressMesh(float progress, int segments)
    {
        progress = Mathf.Clamp01(progress);
        segments = Math.Max(1, segments);
        Vector3[] vertices = new Vector3[segments + 2];
        Vector3[] normals = new Vector3[segments + 2];
        Vector2[] uvs = new Vector2[segments + 2];
        int[] triangles = new int[segments * 3];

        vertices[0] = Vector3.zero;
        uvs[0] = new Vector2(0.5f, 0.5f);
        float sweep = progress * 2f * Mathf.PI;
        for (int i = 0; i <= segments; i++)
        {
            float angle = Mathf.PI / 2f - sweep * i / segments;
            Vector3 rim = new Vector3(0.5f * (float)Math.Cos(angle), 0.5f * (float)Math.Sin(angle), 0f);
            vertices[i + 1] = rim;
            uvs[i + 1] = new Vector2(rim.x + 0.5f, rim.y + 0.5f);
        }
        for (int i = 0; i < normals.Length; i++)
        {
            normals[i] = new Vector3(0f, 0f, -1f);
        }
        for (int i = 0; i < segments; i++)
        {
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = i + 2;
        }

        Mesh mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Hexagon rings round the rectangle of rect (in its local space, pointed at the left and
    /// right like the game's hexagon sprites). Ring i lies diffs[i] outside the rectangle, at
    /// z = depths[i]; neighbouring rings are joined by quads, so the mesh is a bevelled frame.
    /// </summary>
    public static Mesh BuildHexMeshAroundRectangle(RectTransform rect, float[] diffs, float[] depths)
    {
        Rect area = rect.rect;
        float centreX = area.x + area.width * 0.5f;
        float centreY = area.y + area.height * 0.5f;
        int rings = Math.Min(diffs.Length, depths.Length);

        Vector3[] vertices = new Vector3[rings * 6];
        Vector2[] uvs = new Vector2[rings * 6];
        for (int r = 0; r < rings; r++)
        {
            float halfWidth = area.width * 0.5f + diffs[r];
            float halfHeight = area.height * 0.5f + diffs[r];
            // The points stick out half the height beyond the sides, so the slanted edges leave
            // the rectangle's corners inside the hexagon.
            Vector2[] corners = {
                new Vector2(halfWidth, halfHeight), new Vector2(halfWidth + halfHeight, 0f), new Vector2(halfWidth, -halfHeight),
                new Vector2(-halfWidth, -halfHeight), new Vector2(-halfWidth - halfHeight, 0f), new Vector2(-halfWidth, halfHeight)
            };
            for (int c = 0; c < 6; c++)
            {
                vertices[r * 6 + c] = new Vector3(centreX + corners[c].x, centreY + corners[c].y, depths[r]);
                uvs[r * 6 + c] = new Vector2(c / 6f, rings > 1 ? r / (float)(rings - 1) : 0f);
            }
        }

        int[] triangles = new int[Math.Max(0, rings - 1) * 6 * 6];
        int t = 0;
        for (int r = 0; r < rings - 1; r++)
        {
            for (int c = 0; c < 6; c++)
            {
                int a = r * 6 + c;
                int b = r * 6 + (c + 1) % 6;
                int d = a + 6;
                int e = b + 6;
                triangles[t++] = a;
                triangles[t++] = b;
                triangles[t++] = d;
                triangles[t++] = b;
                triangles[t++] = e;
                triangles[t++] = d;
            }
        }

        Mesh mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A copy of the tree mesh with wind data in the vertex colours for the wind shader: red is a
    /// sway phase (0..1) taken from the world position, so neighbouring trees sway out of step;
    /// green is how far the vertex bends, growing with its height above the ground (local y plus
    /// localY) times windMultiplier; blue is the world-space height of the vertex.
    /// </summary>
    public static Mesh GetTreeBakedMesh(Mesh source, Vector3 position, Quaternion rotation, float windMultiplier, float localY)
    {
        Vector3[] vertices = source.vertices;
        Color[] colors = new Color[vertices.Length];
        float phase = position.x * 0.137f + position.z * 0.071f;
        phase -= (float)Math.Floor(phase);
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 world = position + rotation * vertices[i];
            float height = Math.Max(0f, vertices[i].y + localY);
            colors[i] = new Color(phase, height * windMultiplier, world.y, 1f);
        }

        Mesh mesh = new Mesh();
        mesh.name = source.name + " (baked)";
        mesh.vertices = vertices;
        mesh.normals = source.normals;
        mesh.uv = source.uv;
        mesh.uv2 = source.uv2;
        mesh.colors = colors;
        mesh.triangles = source.triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The triangles of mesh that lie wholly inside the box with corners bottomLeft and topRight,
    /// as a new mesh. An axis on which both corners agree is not cut, so two corners in the x/y
    /// plane cut a column through the mesh.
    /// </summary>
    public static Mesh GenerateSubmesh(Mesh mesh, Vector3 bottomLeft, Vector3 topRight)
    {
        Vector3 min = Vector3.Min(bottomLeft, topRight);
        Vector3 max = Vector3.Max(bottomLeft, topRight);
        Vector3[] vertices = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        Vector3[] normals = mesh.normals;
        int[] triangles = mesh.triangles;

        bool[] inside = new bool[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            inside[i] = InsideAxis(vertices[i].x, min.x, max.x) && InsideAxis(vertices[i].y, min.y, max.y) && InsideAxis(vertices[i].z, min.z, max.z);
        }

        Dictionary<int, int> remap = new Dictionary<int, int>();
        List<Vector3> newVertices = new List<Vector3>();
        List<Vector2> newUVs = new List<Vector2>();
        List<Vector3> newNormals = new List<Vector3>();
        List<int> newTriangles = new List<int>();
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            if (!inside[triangles[t]] || !inside[triangles[t + 1]] || !inside[triangles[t + 2]])
            {
                continue;
            }
            for (int k = 0; k < 3; k++)
            {
                int old = triangles[t + k];
                if (!remap.TryGetValue(old, out int index))
                {
                    index = newVertices.Count;
                    remap[old] = index;
                    newVertices.Add(vertices[old]);
                    if (uvs != null && uvs.Length == vertices.Length) newUVs.Add(uvs[old]);
                    if (normals != null && normals.Length == vertices.Length) newNormals.Add(normals[old]);
                }
                newTriangles.Add(index);
            }
        }

        Mesh subMesh = new Mesh();
        subMesh.vertices = newVertices.ToArray();
        if (newUVs.Count == newVertices.Count) subMesh.uv = newUVs.ToArray();
        subMesh.triangles = newTriangles.ToArray();
        if (newNormals.Count == newVertices.Count && newNormals.Count > 0) subMesh.normals = newNormals.ToArray();
        else subMesh.RecalculateNormals();
        subMesh.RecalculateBounds();
        return subMesh;
    }

    static bool InsideAxis(float value, float min, float max)
    {
        return min == max || (value >= min && value <= max);
    }
}
