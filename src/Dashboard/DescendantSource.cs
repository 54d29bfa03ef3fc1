using System.Collections;

namespace Patterns;

/// <summary>
/// Une suite d'un seul élément, en lecture seule : ce que les appelants passent là où une liste
/// est attendue pour une seule valeur (une tâche, un projet, une réglette).
/// </summary>
internal sealed class DescendantSource<T>(T element) : IReadOnlyList<T>, IList<T>
{
    public T this[int index]
    {
        get => index == 0 ? element : throw new ArgumentOutOfRangeException(nameof(index));
        set => throw new NotSupportedException();
    }

    public int Count => 1;

    public bool IsReadOnly => true;

    public IEnumerator<T> GetEnumerator()
    {
        yield return element;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Contains(T item) => EqualityComparer<T>.Default.Equals(element, item);

    public int IndexOf(T item) => Contains(item) ? 0 : -1;

    public void CopyTo(T[] array, int arrayIndex) => array[arrayIndex] = element;

    public void Add(T item) => throw new NotSupportedException();
    public void Clear() => throw new NotSupportedException();
    public void Insert(int index, T item) => throw new NotSupportedException();
    public bool Remove(T item) => throw new NotSupportedException();
    public void RemoveAt(int index) => throw new NotSupportedException();
}
