// Stand-in for Unity Input System's UnityEngine.InputSystem.Utilities.ReadOnlyArray<TValue>: a read-only view of an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array)
        {
            _array = array;
        }

        public int Count => _array?.Length ?? 0;
        /// <summary>
        /// A bad index throws IndexOutOfRangeException here; Unity throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
