using System.Collections.Generic;

/// <summary>
/// A list whose indexer wraps around its ends.
/// </summary>
public class CircularList<T> : List<T>
{
	public new T this[int index]
	{
		get
		{
			// % keeps the sign, so -1 in a list of 3 gives -1 and then 2. An empty list throws
			// DivideByZeroException here.
			index %= this.Count;
			if(index < 0) index += this.Count;
			return base[index];
		}
		set
		{
			index %= this.Count;
			if(index < 0) index += this.Count;
			base[index] = value;
		}
	}

	public CircularList()
	{
	}
}
