// Stand-in for Unity.Collections (NativeArray, NativeSlice, NativeList, Allocator, ReadOnly, ListExtensions)
// and Unity.Collections.LowLevel.Unsafe: native containers are managed arrays. Arrays of unmanaged
// element types live on the pinned object heap, so GetUnsafePtr can hand out a stable pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    /// <summary>Marks a job field or Execute parameter as only read.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    internal static class NativeStorage
    {
        // Unmanaged element types are allocated pinned so that their address never moves.
        public static T[] Allocate<T>(int length) =>
            RuntimeHelpers.IsReferenceOrContainsReferences<T>() ? new T[length] : GC.AllocateArray<T>(length, pinned: true);
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        /// <summary>
        /// The allocator and options are ignored. Memory always comes back zeroed, even with
        /// UninitializedMemory, and the garbage collector reclaims it, so an array that is never
        /// disposed leaks nothing here, unlike Unity.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = NativeStorage.Allocate<T>(length);
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { Array.Copy(array, m_Array, array.Length); }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator) { Array.Copy(array.m_Array, array.m_Offset, m_Array, 0, array.m_Length); }

        internal NativeArray(T[] storage, int offset, int length) { m_Array = storage; m_Offset = offset; m_Length = length; }

        public int Length => m_Length;
        public bool IsCreated => m_Array != null;

        public T this[int index]
        {
            get { Check(index); return m_Array[m_Offset + index]; }
            set { Check(index); m_Array[m_Offset + index] = value; }
        }

        void Check(int index)
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        /// <summary>
        /// Only this copy is released. Other copies of the struct still read and write the same
        /// storage, unlike Unity, whose safety checks make every copy invalid after Dispose.
        /// </summary>
        public void Dispose() { m_Array = null; m_Length = 0; }

        public NativeSlice<T> Slice(int start, int length) => new NativeSlice<T>(this, start, length);
        public NativeSlice<T> Slice() => new NativeSlice<T>(this, 0, m_Length);

        public T[] ToArray() { var r = new T[m_Length]; Array.Copy(m_Array, m_Offset, r, 0, m_Length); return r; }
        public void CopyFrom(T[] array) { if (array.Length != m_Length) throw new ArgumentException("length mismatch"); Array.Copy(array, 0, m_Array, m_Offset, m_Length); }
        public void CopyFrom(NativeArray<T> array) { if (array.m_Length != m_Length) throw new ArgumentException("length mismatch"); Array.Copy(array.m_Array, array.m_Offset, m_Array, m_Offset, m_Length); }
        public void CopyTo(T[] array) => Array.Copy(m_Array, m_Offset, array, 0, m_Length);

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Array[m_Offset + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> o) => m_Array == o.m_Array && m_Offset == o.m_Offset && m_Length == o.m_Length;
        public override bool Equals(object o) => o is NativeArray<T> a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(m_Array, m_Offset, m_Length);
    }

    public struct NativeSlice<T> : IEnumerable<T> where T : struct
    {
        readonly T[] m_Array;
        readonly int m_Start;
        readonly int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length) throw new ArgumentOutOfRangeException(nameof(start), $"Slice {start}+{length} is out of range of '{array.Length}' Length.");
            m_Array = array.m_Array; m_Start = array.m_Offset + start; m_Length = length;
        }

        public int Length => m_Length;
        public T this[int index]
        {
            get { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); return m_Array[m_Start + index]; }
            set { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); m_Array[m_Start + index] = value; }
        }
        public void CopyFrom(NativeSlice<T> slice)
        {
            if (slice.m_Length != m_Length) throw new ArgumentException("Slices must have the same length");
            Array.Copy(slice.m_Array, slice.m_Start, m_Array, m_Start, m_Length);
        }
        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("Array must have the slice's length");
            Array.Copy(array, 0, m_Array, m_Start, m_Length);
        }
        public void CopyTo(T[] array) => Array.Copy(m_Array, m_Start, array, 0, m_Length);
        public T[] ToArray() { var r = new T[m_Length]; CopyTo(r); return r; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Array[m_Start + i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A growable list; copies of the struct share the same storage, as native containers do.</summary>
    public struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        sealed class Data { public T[] items; public int length; }
        Data m_Data;

        public NativeList(Allocator allocator) : this(1, allocator) { }
        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Data = new Data { items = NativeStorage.Allocate<T>(Math.Max(1, initialCapacity)), length = 0 };
        }

        Data D => m_Data ?? throw new ObjectDisposedException("NativeList");

        public int Length => D.length;
        public bool IsCreated => m_Data != null;

        public T this[int index]
        {
            get { if ((uint)index >= (uint)D.length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{D.length}' Length."); return D.items[index]; }
            set { if ((uint)index >= (uint)D.length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{D.length}' Length."); D.items[index] = value; }
        }

        void Realloc(int capacity)
        {
            var n = NativeStorage.Allocate<T>(Math.Max(1, capacity));
            Array.Copy(D.items, n, D.length);
            D.items = n;
        }

        void EnsureCapacity(int needed) { if (needed > D.items.Length) Realloc(Math.Max(needed, D.items.Length * 2)); }

        public void Add(T value) { EnsureCapacity(D.length + 1); D.items[D.length++] = value; }
        public void Clear() => D.length = 0;
        public void RemoveAtSwapBack(int index)
        {
            if ((uint)index >= (uint)D.length) throw new IndexOutOfRangeException();
            D.items[index] = D.items[D.length - 1];
            D.length--;
        }
        public void Resize(int length, NativeArrayOptions options)
        {
            int old = D.length;
            EnsureCapacity(length);
            if (options == NativeArrayOptions.ClearMemory && length > old) Array.Clear(D.items, old, length - old);
            D.length = length;
        }
        public void ResizeUninitialized(int length) => Resize(length, NativeArrayOptions.UninitializedMemory);

        /// <summary>A NativeArray over the list's current elements (valid until the list grows).</summary>
        public NativeArray<T> AsArray() => new NativeArray<T>(D.items, 0, D.length);
        /// <summary>
        /// Copies share Data, but only this copy's reference is dropped, so other copies of the
        /// list keep working, unlike Unity, where Dispose invalidates every copy.
        /// </summary>
        public void Dispose() { m_Data = null; }

        public IEnumerator<T> GetEnumerator() { var d = D; for (int i = 0; i < d.length; i++) yield return d.items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ListExtensions
    {
        /// <summary>Removes the element at index by moving the last element into its place (order not kept).</summary>
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        /// <summary>The address of the first element. The storage is pinned for its whole life.</summary>
        public static void* GetUnsafePtr<T>(NativeArray<T> nativeArray) where T : struct
        {
            if (nativeArray.m_Array == null) throw new ObjectDisposedException("NativeArray");
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) throw new InvalidOperationException(typeof(T) + " is not an unmanaged type");
            if (nativeArray.m_Array.Length == 0) return null;
            return System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeArray.m_Array[nativeArray.m_Offset]);
        }
    }

    public static unsafe class UnsafeUtility
    {
        /// <summary>
        /// The size is cast to int with overflow checking, so clearing more than int.MaxValue bytes
        /// throws OverflowException here, while Unity takes the full long.
        /// </summary>
        public static void MemClear(void* destination, long size) => new Span<byte>(destination, checked((int)size)).Clear();
    }
}
