// Stand-in for Il2CppInterop's Il2CppInterop.Runtime.InteropTypes.Arrays: a plain replacement so the mod can run off the game; not Il2CppInterop's code.
// IL2CPP arrays as managed arrays: fixed length, indexer, enumeration, built from T[] (copied) as the interop does.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : IEnumerable<T>
{
    internal readonly T[] items;
    protected Il2CppArrayBase(T[] items) => this.items = items;
    public int Length => items.Length;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
{
    public Il2CppStructArray(long size) : base(new T[size]) { }
    public Il2CppStructArray(T[] array) : base((T[])array.Clone()) { }
    public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new(array);
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }
    public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }
    public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new(array);
}
