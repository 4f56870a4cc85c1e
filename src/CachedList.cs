using System.Collections.Generic;

/// <summary>
/// A list whose Lock freezes the view that Count and the indexer read until the next Lock, so
/// items added or removed during a loop over it show up only after the loop.
/// </summary>
public class CachedList<T>
{
	private List<T> items = new List<T>();
	private List<T> locked;

	public int Count
	{
		get { return (locked ?? items).Count; }
	}

	public T this[int i]
	{
		get { return (locked ?? items)[i]; }
	}

	public void Add(T item)
	{
		items.Add(item);
	}

	public void Remove(T item)
	{
		items.Remove(item);
	}

	public void Lock()
	{
		locked = new List<T>(items);
	}
}
