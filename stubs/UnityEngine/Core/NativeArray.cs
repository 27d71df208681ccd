// Stand-in for Unity's Unity.Collections.NativeArray<T> (engine core): a managed array shared by all copies
// of the struct, pinned while a raw pointer to it is handed out, freed on Dispose.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private sealed class Buffer
        {
            internal T[] Items;
            internal GCHandle Pin;
        }

        private readonly Buffer _buffer;

        public NativeArray(int length, Allocator allocator) => _buffer = new Buffer { Items = new T[length] };
        public NativeArray(T[] array, Allocator allocator) => _buffer = new Buffer { Items = (T[])array.Clone() };

        /// <summary>The elements (null once disposed).</summary>
        internal T[] Array => _buffer?.Items;

        public int Length => Array?.Length ?? 0;
        public bool IsCreated => Array != null;

        public T this[int index]
        {
            get => Array[index];
            set => Array[index] = value;
        }

        public T[] ToArray() => (T[])Array.Clone();

        /// <summary>The address of element 0; the elements stay pinned until Dispose.</summary>
        internal IntPtr Pin()
        {
            if (!_buffer.Pin.IsAllocated)
            {
                _buffer.Pin = GCHandle.Alloc(_buffer.Items, GCHandleType.Pinned);
            }
            return _buffer.Pin.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            if (_buffer == null)
            {
                return;
            }
            if (_buffer.Pin.IsAllocated)
            {
                _buffer.Pin.Free();
            }
            _buffer.Items = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(Array ?? System.Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
