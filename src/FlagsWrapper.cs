using System;

/// <summary>
/// A set of [Flags] enum values. A new wrapper has every flag clear.
/// </summary>
public struct FlagsWrapper<T> where T : struct, Enum
{
	private long flags;

	public FlagsWrapper(T initialFlags)
	{
		flags = Convert.ToInt64(initialFlags);
	}

	public bool Has(T flag)
	{
		long f = Convert.ToInt64(flag);
		return (flags & f) == f;
	}

	public void Set(T flag)
	{
		flags |= Convert.ToInt64(flag);
	}

	public void Reset(T flag)
	{
		flags &= ~Convert.ToInt64(flag);
	}

	public override string ToString()
	{
		return ((T)Enum.ToObject(typeof(T), flags)).ToString();
	}
}
