/*
 * Serializable mesh data using the v3 and v2 types. The mesh setter copies vertices, colors, first
 * UVs and triangles from a Unity mesh, but not normals or second UVs. BakeUnityStructs converts
 * the stored arrays into Unity vectors. The mesh getter builds from those baked arrays, so
 * BakeUnityStructs must run first and again after any data change.
 */
using System;
using System.Collections.Generic;


[Serializable]
public class SerializableMesh {
    public v3[] vertices;
    public v3[] normals;
    public v2[] uvs;
    public v2[] uv2s;
    public int[] triangles;
    public int materialReferenceID;
    public UnityEngine.Color[] colors;
    public UnityEngine.Color[] texture;
    public int textureSize;
    public bool useCollider; 
    public bool decalReceiver;
    public float lodHeight;

    UnityEngine.Vector3[] bakedVerts;
    UnityEngine.Vector3[] bakedNormals;
    UnityEngine.Vector2[] bakedUVs;
    UnityEngine.Vector2[] bakedUV2s;
    public void BakeUnityStructs() {
        bakedVerts = new UnityEngine.Vector3[vertices.Length];
        for(int i = 0; i < vertices.Length; i++) {
            bakedVerts[i] = vertices[i].vector3;
        }
        // UVs are baked only when their count matches the vertex count; otherwise bakedUVs keeps
        // its earlier value.
        if(uvs != null && uvs.Length == vertices.Length) {
            bakedUVs = new UnityEngine.Vector2[uvs.Length];
            for (int i = 0; i < vertices.Length; i++) {
                bakedUVs[i] = uvs[i].vector2;
            }
        }
        if (uv2s != null && uv2s.Length == vertices.Length) {
            bakedUV2s = new UnityEngine.Vector2[uv2s.Length];
            for (int i = 0; i < vertices.Length; i++) {
                bakedUV2s[i] = uv2s[i].vector2;
            }
        }
        // Normals are baked whenever present, without a length check against the vertices.
        if (normals != null) {
            bakedNormals = new UnityEngine.Vector3[normals.Length];
            for (int i = 0; i < normals.Length; i++) {
                bakedNormals[i] = normals[i].vector3;
            }
        }
    }

    public UnityEngine.Mesh mesh {
        get {
            // Each read allocates a new Mesh.
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            mesh.vertices = bakedVerts;
            mesh.triangles = triangles;
            mesh.colors = colors;
            mesh.uv = bakedUVs;
            mesh.uv2 = bakedUV2s;
            // Without stored normals they are recalculated from the triangles.
            if (normals == null) {
                mesh.RecalculateNormals();
            }
            else {
                mesh.normals = bakedNormals;
            }
            return mesh;
        }
        set {
            UnityEngine.Mesh mesh = value;
            int length = mesh.vertices.Length;
            vertices = new v3[length];
            // Colors are always sized to the vertex count; a source mesh without colors leaves
            // every entry at the default Color.
            colors = new UnityEngine.Color[length];
            if(mesh.uv.Length > 0) {
                uvs = new v2[length];
            }
            for (int i = 0; i < length; i++) {
                vertices[i].vector3 = mesh.vertices[i];
                if (mesh.colors.Length > 0) {
                    colors[i] = mesh.colors[i];
                }
                if (mesh.uv.Length > 0) {
                    uvs[i].vector2 = mesh.uv[i];
                }
            }
            // Triangles are copied into a new array, so later changes to the source mesh do not
            // affect this data.
            int l2 = mesh.triangles.Length;
            triangles = new int[l2];
            mesh.triangles.CopyTo(triangles, 0);
        }
    }
}
