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

        // Copies the given elements, as the engine does.
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }

        public T this[int index]
        {
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        public T[] ToArray() { return m_Array == null ? new T[0] : (T[])m_Array.Clone(); }

        public void Dispose() { m_Array = null; }
    }
}
