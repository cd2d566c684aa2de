/*
 * Immutable pair whose two values are set once by the constructor and exposed read-only. It has
 * value equality, compared element by element with the default equality comparers, a hash code
 * combined from both elements, and a formatted text form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
internal sealed class Tuple2<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 item1;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 item2;

	public T0 Item1 => item1;

	public T1 Item2 => item2;

	[DebuggerHidden]
	public Tuple2(T0 item1, T1 item2)
	{
		this.item1 = item1;
		this.item2 = item2;
	}

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		Tuple2<T0, T1> other = obj as Tuple2<T0, T1>;
		// Any object other than this same instance is compared element by element: a non-null pair
		// of the same generic type with equal first elements is decided by its second elements.
		if ((object)this != other)
		{
			if (other != null && EqualityComparer<T0>.Default.Equals(item1, other.item1))
			{
				return EqualityComparer<T1>.Default.Equals(item2, other.item2);
			}
			return ResourceArrays.GetInt(0) != 0;
		}
		return ResourceArrays.GetInt(1) != 0;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Multiply-and-add combining: a seed is multiplied by a factor and the first element's
		// hash added, then multiplied again and the second's added; a null element contributes the
		// default comparer's hash for null.
		return (ResourceArrays.GetInt(8) * ResourceArrays.GetInt(3) + EqualityComparer<T0>.Default.GetHashCode(item1)) * ResourceArrays.GetInt(3) + EqualityComparer<T1>.Default.GetHashCode(item2);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringUtil.GetString(19298);
		object[] array = new object[ResourceArrays.GetInt(5)];
		T0 item = item1;
		// A null element is stored as null rather than its ToString text; the array is then
		// formatted with the looked-up format string and the current culture, since no provider is
		// passed.
		array[ResourceArrays.GetInt(0)] = (((object)item == null) ? null : item.ToString());
		T1 second = item2;
		array[ResourceArrays.GetInt(1)] = (((object)second == null) ? null : second.ToString());
		return string.Format((IFormatProvider)null, format, array);
	}
}
