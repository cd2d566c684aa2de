using System;

internal sealed class Pair<T0, T1>
{
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 first;
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 second;

	/// <summary>
	/// Gets the first element.
	/// </summary>
	public T0 First
	{
		get { return this.first; }
	}

	/// <summary>
	/// Gets the second element.
	/// </summary>
	public T1 Second
	{
		get { return this.second; }
	}

	/// <summary>
	/// Initializes an instance of the <see cref="Pair{T0, T1}"/> class.
	/// </summary>
	/// <param name="i0">The initial value of the first element.</param>
	/// <param name="i1">The initial value of the second element.</param>
	[global::System.Diagnostics.DebuggerHidden]
	public Pair(T0 i0, T1 i1)
	{
		this.first = i0;
		this.second = i1;
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override bool Equals(object value)
	{
		global::Pair<T0, T1> other = value as global::Pair<T0, T1>;
		return this != other ? other != null && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.first, other.first) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.second, other.second) : true;
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		return (23 * 27 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.first)) * 27 + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.second);
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		return string.Format((global::System.IFormatProvider)null, "{{ ai = {0}, aj = {1} }}", new object[2] { this.first != null ? this.first.ToString() : null, this.second != null ? this.second.ToString() : null });
	}
}

internal sealed class Quad<T0, T1, T2, T3>
{
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 first;
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 second;
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T2 third;
	[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T3 fourth;

	/// <summary>
	/// Gets the first element.
	/// </summary>
	public T0 First
	{
		get { return this.first; }
	}

	/// <summary>
	/// Gets the second element.
	/// </summary>
	public T1 Second
	{
		get { return this.second; }
	}

	/// <summary>
	/// Gets the third element.
	/// </summary>
	public T2 Third
	{
		get { return this.third; }
	}

	/// <summary>
	/// Gets the fourth element.
	/// </summary>
	public T3 Fourth
	{
		get { return this.fourth; }
	}

	/// <summary>
	/// Initializes an instance of the <see cref="Quad{T0, T1, T2, T3}"/> class.
	/// </summary>
	/// <param name="i0">The initial value of the first element.</param>
	/// <param name="i1">The initial value of the second element.</param>
	/// <param name="i2">The initial value of the third element.</param>
	/// <param name="i3">The initial value of the fourth element.</param>
	[global::System.Diagnostics.DebuggerHidden]
	public Quad(T0 i0, T1 i1, T2 i2, T3 i3)
	{
		this.first = i0;
		this.second = i1;
		this.third = i2;
		this.fourth = i3;
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override bool Equals(object value)
	{
		global::Quad<T0, T1, T2, T3> other = value as global::Quad<T0, T1, T2, T3>;
		return this != other ? other != null && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.first, other.first) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.second, other.second) && global::System.Collections.Generic.EqualityComparer<T2>.Default.Equals(this.third, other.third) && global::System.Collections.Generic.EqualityComparer<T3>.Default.Equals(this.fourth, other.fourth) : true;
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		return (((23 * 27 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.first)) * 27 + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.second)) * 27 + global::System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(this.third)) * 27 + global::System.Collections.Generic.EqualityComparer<T3>.Default.GetHashCode(this.fourth);
	}

	[global::System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		return string.Format((global::System.IFormatProvider)null, "{{ am = {0}, an = {1}, ao = {2}, ap = {3} }}", new object[4] { this.first != null ? this.first.ToString() : null, this.second != null ? this.second.ToString() : null, this.third != null ? this.third.ToString() : null, this.fourth != null ? this.fourth.ToString() : null });
	}
}
