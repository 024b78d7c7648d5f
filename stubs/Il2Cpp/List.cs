// Stand-in for IL2CPP's Il2CppSystem.Collections.Generic (List<T> only): a plain replacement so the mod can run off the game; not the interop's code.
namespace Il2CppSystem.Collections.Generic;

public class List<T>
{
    readonly System.Collections.Generic.List<T> items = new();
    public int Count => items.Count;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public void Add(T item) => items.Add(item);
}
