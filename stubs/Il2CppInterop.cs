// Stand-in for Il2CppInterop's array wrapper (Il2CppInterop.Runtime.InteropTypes.Arrays): in the game it
// wraps an IL2CPP array; here a managed array holds the items.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppReferenceArray<T> where T : class
{
    private readonly T[] _items;

    public Il2CppReferenceArray(long size) => _items = new T[size];

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }
}
