/*
 * Immutable five-element tuple whose values are fixed at construction and exposed read-only as
 * Item1 to Item5. Equality compares the elements in order through the default comparers and stops
 * at the first mismatch. The hash code folds all five element hashes into one value, and ToString
 * fills a format string with each element's text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
internal sealed class Tuple5<T0, T1, T2, T3, T4>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 item1;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 item2;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T2 item3;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T3 item4;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T4 item5;

	public T0 Item1 => item1;

	public T1 Item2 => item2;

	public T2 Item3 => item3;

	public T3 Item4 => item4;

	public T4 Item5 => item5;

	[DebuggerHidden]
	public Tuple5(T0 item1, T1 item2, T2 item3, T3 item4, T4 item5)
	{
		this.item1 = item1;
		this.item2 = item2;
		this.item3 = item3;
		this.item4 = item4;
		this.item5 = item5;
	}

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		Tuple5<T0, T1, T2, T3, T4> other = obj as Tuple5<T0, T1, T2, T3, T4>;
		// Reference equality is checked first; for another instance, a non-null tuple of the
		// identical generic type must match the first four elements before the fifth decides the
		// result.
		if ((object)this != other)
		{
			// The && chain short-circuits, so later elements are not compared once an earlier pair
			// differs, and a null or differently typed argument skips all comparisons.
			if (other != null && EqualityComparer<T0>.Default.Equals(item1, other.item1) && EqualityComparer<T1>.Default.Equals(item2, other.item2) && EqualityComparer<T2>.Default.Equals(item3, other.item3) && EqualityComparer<T3>.Default.Equals(item4, other.item4))
			{
				return EqualityComparer<T4>.Default.Equals(item5, other.item5);
			}
			return ResourceArrays.GetInt(0) != 0;
		}
		return ResourceArrays.GetInt(1) != 0;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// Same fold as the pair type with a different seed: each step multiplies the running value
		// by the shared factor and adds the next element's hash, from item1 to item5.
		return ((((ResourceArrays.GetInt(2) * ResourceArrays.GetInt(3) + EqualityComparer<T0>.Default.GetHashCode(item1)) * ResourceArrays.GetInt(3) + EqualityComparer<T1>.Default.GetHashCode(item2)) * ResourceArrays.GetInt(3) + EqualityComparer<T2>.Default.GetHashCode(item3)) * ResourceArrays.GetInt(3) + EqualityComparer<T3>.Default.GetHashCode(item4)) * ResourceArrays.GetInt(3) + EqualityComparer<T4>.Default.GetHashCode(item5);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = StringUtil.GetString(19360);
		// The object array's size and each slot index come from ResourceArrays lookups, so the
		// argument positions seen by the format string depend on those values.
		object[] array = new object[ResourceArrays.GetInt(4)];
		T0 first = item1;
		array[ResourceArrays.GetInt(0)] = (((object)first == null) ? null : first.ToString());
		T1 second = item2;
		array[ResourceArrays.GetInt(1)] = (((object)second == null) ? null : second.ToString());
		T2 third = item3;
		array[ResourceArrays.GetInt(5)] = (((object)third == null) ? null : third.ToString());
		T3 fourth = item4;
		array[ResourceArrays.GetInt(6)] = (((object)fourth == null) ? null : fourth.ToString());
		T4 fifth = item5;
		// Each element is stored as its ToString text, or as null when it is null, so element
		// types need no formatting support of their own.
		array[ResourceArrays.GetInt(7)] = (((object)fifth == null) ? null : fifth.ToString());
		return string.Format((IFormatProvider)null, format, array);
	}
}
