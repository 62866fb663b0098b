// Stand-in for Il2CppInterop's struct array and for the game's player rig component (Il2CppSLZ.Marrow).
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        /// <summary>
        /// Keeps the elements in a managed array, whereas Il2CppInterop's wraps an array owned by
        /// the IL2CPP runtime.
        /// </summary>
        private readonly T[] _a;
        public Il2CppStructArray(long size) { _a = new T[size]; }

        public int Length => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }

        internal Il2CppStructArray<T> Copy()
        {
            var c = new Il2CppStructArray<T>(_a.Length);
            _a.CopyTo(c._a, 0);
            return c;
        }
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : Component { }
}
