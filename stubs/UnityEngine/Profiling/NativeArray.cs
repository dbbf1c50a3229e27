// Stand-in for the Unity engine's API (Unity.Collections.NativeArray<T>): a plain managed array behind the engine's shape.
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Array;

        public NativeArray(int length, Allocator allocator) { m_Array = new T[length]; }

        // Copies the given elements, as the engine does.
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }

        public int Length { get { return m_Array == null ? 0 : m_Array.Length; } }
        public bool IsCreated { get { return m_Array != null; } }

        public T this[int index]
        {
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        public T[] ToArray() { return m_Array == null ? new T[0] : (T[])m_Array.Clone(); }

        public void Dispose() { m_Array = null; }
    }
}
