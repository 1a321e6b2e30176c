// Stand-in for the host: Il2CppInterop's struct array, here a plain managed array behind an indexer.
using System;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _items;

        public Il2CppStructArray(long length) { _items = new T[length]; }
        private Il2CppStructArray(T[] items) { _items = items; }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        internal T[] Copy() => (T[])_items.Clone();

        public static implicit operator Il2CppStructArray<T>(T[] items) => new Il2CppStructArray<T>((T[])items.Clone());
    }
}
