// Stand-in for Unity's Unity.Collections.NativeArray<T> (engine core): a managed array; Dispose lets it go.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        /// <summary>The elements (null once disposed).</summary>
        internal T[] Array;

        public NativeArray(T[] array, Allocator allocator) => Array = (T[])array.Clone();

        public int Length => Array?.Length ?? 0;

        public T this[int index]
        {
            get => Array[index];
            set => Array[index] = value;
        }

        public T[] ToArray() => (T[])Array.Clone();
        public void Dispose() => Array = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(Array ?? System.Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
