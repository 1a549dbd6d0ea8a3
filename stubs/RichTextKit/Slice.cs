// Replacement for Topten.RichTextKit's Slice<T> (see README, "Stand-ins"): a read-only view over a whole array.
namespace Topten.RichTextKit.Utils;

public readonly struct Slice<T>(T[] array)
{
    private readonly T[] _array = array;

    public int Length => _array.Length;

    public T this[int index] => _array[index];

    /// <summary>A copy, so the caller keeps it after the owner reuses the array.</summary>
    public T[] ToArray() => (T[])_array.Clone();
}
