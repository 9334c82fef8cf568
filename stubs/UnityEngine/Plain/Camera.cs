// Stand-in for UnityEngine's Camera, GeometryUtility and CullingGroup: real perspective maths from the
// camera's transform, Screen size and fieldOfView; nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Projects points with a pinhole model built from the transform, fieldOfView and aspect, and
    /// GeometryUtility and CullingGroup test spheres against the frustum planes built from the same
    /// values; nothing is drawn.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        float m_Aspect = -1f;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        /// <summary>
        /// The full Screen size, where Unity gives the pixel size of the camera's viewport rect.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>Width over height of the screen unless set.</summary>
        public float aspect { get => m_Aspect > 0 ? m_Aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }

        /// <summary>The first enabled camera on an active GameObject.</summary>
        public static Camera main
        {
            get
            {
                // Only the enabled flag and active state are checked; Unity's Camera.main also
                // requires the MainCamera tag.
                foreach (var c in Object.FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_Buffers.TryGetValue(evt, out var l)) m_Buffers[evt] = l = new List<CommandBuffer>();
            // Buffers are only stored and never executed, where Unity runs them at that camera
            // event while rendering.
            l.Add(buffer);
        }

        float TanHalfFov => (float)Math.Tan(fieldOfView * Math.PI / 360.0);

        /// <summary>x,y in 0..1 across the view, z = distance along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = TanHalfFov;
            return new Vector3(l.x / (l.z * t * aspect) * 0.5f + 0.5f, l.y / (l.z * t) * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float t = TanHalfFov, z = position.z;
            var l = new Vector3((position.x - 0.5f) * 2f * t * aspect * z, (position.y - 0.5f) * 2f * t * z, z);
            return transform.position + transform.rotation * l;
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        /// <summary>A ray from the near plane point under the viewport position, away from the camera.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(origin, origin - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        /// <summary>Order: left, right, bottom, top, near, far; normals point into the frustum.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            var t = camera.transform;
            Vector3 pos = t.position, f = t.rotation * Vector3.forward, r = t.rotation * Vector3.right, u = t.rotation * Vector3.up;
            float tanV = (float)Math.Tan(camera.fieldOfView * Math.PI / 360.0), tanH = tanV * camera.aspect;
            planes[0] = new Plane(r + f * tanH, pos);
            planes[1] = new Plane(-r + f * tanH, pos);
            planes[2] = new Plane(u + f * tanV, pos);
            planes[3] = new Plane(-u + f * tanV, pos);
            planes[4] = new Plane(f, pos + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, pos + f * camera.farClipPlane);
        }
    }

    public struct CullingGroupEvent
    {
        internal int m_Index;
        internal int m_Current, m_Previous;
        public int index => m_Index;
        public int currentDistance => m_Current;
        public int previousDistance => m_Previous;
    }

    /// <summary>
    /// Keeps its spheres, bands and camera. IsVisible, GetDistance and QueryIndices compute the answer
    /// when called (sphere against the target camera's frustum; distance from the reference point to the
    /// sphere's surface against the bands). onStateChanged is kept but never raised: nothing runs the
    /// group each frame.
    /// </summary>
    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        BoundingSphere[] m_Spheres = new BoundingSphere[0];
        int m_Count;
        float[] m_Distances = new float[0];
        Transform m_RefTransform;
        Vector3 m_RefPoint;
        bool m_Disposed;

        public StateChanged onStateChanged { get; set; }
        public Camera targetCamera { get; set; }
        public bool enabled { get; set; } = true;

        public void Dispose() { m_Disposed = true; m_Spheres = new BoundingSphere[0]; m_Count = 0; onStateChanged = null; targetCamera = null; }
        void Check() { if (m_Disposed) throw new InvalidOperationException("The CullingGroup has been disposed."); }

        public void SetBoundingSpheres(BoundingSphere[] array) { Check(); m_Spheres = array; m_Count = array.Length; }
        public void SetBoundingSphereCount(int count)
        {
            Check();
            if (count < 0 || count > m_Spheres.Length) throw new ArgumentOutOfRangeException(nameof(count));
            m_Count = count;
        }
        public void SetBoundingDistances(float[] distances) { Check(); m_Distances = (float[])distances.Clone(); }
        public void SetDistanceReferencePoint(Vector3 point) { m_RefPoint = point; m_RefTransform = null; }
        public void SetDistanceReferencePoint(Transform transform) { m_RefTransform = transform; }

        /// <summary>Moves the last used sphere into the slot and shrinks the count by one.</summary>
        public void EraseSwapBack(int index)
        {
            Check();
            if (index < 0 || index >= m_Count) throw new ArgumentOutOfRangeException(nameof(index));
            m_Spheres[index] = m_Spheres[m_Count - 1];
            m_Count--;
        }
        public static void EraseSwapBack<T>(int index, T[] myArray, ref int size)
        {
            size--;
            myArray[index] = myArray[size];
        }

        public bool IsVisible(int index)
        {
            Check();
            if (targetCamera == null || index < 0 || index >= m_Count) return false;
            var s = m_Spheres[index];
            foreach (var p in GeometryUtility.CalculateFrustumPlanes(targetCamera))
                if (p.GetDistanceToPoint(s.position) < -s.radius) return false;
            return true;
        }

        /// <summary>The band index: the first band whose distance is not passed, or the band count beyond them all.</summary>
        public int GetDistance(int index)
        {
            Check();
            var s = m_Spheres[index];
            var refPoint = m_RefTransform != null ? m_RefTransform.position : m_RefPoint;
            float d = Math.Max(0f, Vector3.Distance(refPoint, s.position) - s.radius);
            for (int i = 0; i < m_Distances.Length; i++) if (d <= m_Distances[i]) return i;
            return m_Distances.Length;
        }

        public int QueryIndices(bool visible, int[] result, int firstIndex) => Query(i => IsVisible(i) == visible, result, firstIndex);
        public int QueryIndices(int distanceIndex, int[] result, int firstIndex) => Query(i => GetDistance(i) == distanceIndex, result, firstIndex);
        public int QueryIndices(bool visible, int distanceIndex, int[] result, int firstIndex) => Query(i => IsVisible(i) == visible && GetDistance(i) == distanceIndex, result, firstIndex);

        int Query(Func<int, bool> match, int[] result, int firstIndex)
        {
            Check();
            int n = 0;
            for (int i = firstIndex; i < m_Count && n < result.Length; i++) if (match(i)) result[n++] = i;
            return n;
        }
    }
}
