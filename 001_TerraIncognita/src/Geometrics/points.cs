/*
 * Holds a Point array together with a closed flag; in the closed state, indexes wrap so the array
 * acts as a ring, while an open list passes indexes through unchanged. SetPoints with a Point
 * array, the Point[] conversion, Duplicate and, in some cases, Reindex take or hand out the same
 * array rather than a copy, so changes made through one are seen by the other. The copy
 * constructor, CopyTo and CopyPartially make new arrays. Enumeration visits each stored point once
 * from index 0 and never wraps.
 */
using System;
using System.Collections;
using System.Drawing;

namespace TerraIncognita.Geometrics
{
	/// <summary>
	/// Differs from <see cref="PointF"/>s in that it works as a circular container,
	/// with possibly a "circular" class member (<i>isClosed</i>).
	/// <para>
	/// In the closed state, its items are computed circularly - index Length*2 returns the point
	/// at index 0, Points[-1] is the point at Length - 1 and so on.
	/// Be aware of this, when you're iterating this class' members.
	/// </para>
	/// </summary>
	[Serializable]
	internal class Points:IEnumerable
	{
		private Point[]	m_PointArray;
		private bool	m_closed;
		#region Constructors
		public Points()
		{
			m_PointArray	= null;
			m_closed		= false;
		}
		public Points(int size, bool closed)
		{
			m_PointArray = new Point[size];
			m_closed     = closed;
		}
		public Points(Points from)
		{
			m_PointArray = new Point[from.Length];
			m_closed     = from.m_closed;
			
			from.CopyTo(m_PointArray);
		}
		public Points(PointF[] p, bool closed)
		{
			m_closed		= closed;
			SetPoints(p);
		}
		public Points(Point[] p, bool closed)
		{
			m_closed		= closed;
			SetPoints(p);
		}
		#endregion
		#region Array operations

		public void SetPoints(Point[] p)
		{
			m_PointArray = p;
		}
		public void SetPoints(PointF[] p)
		{
			m_PointArray = new Point[p.Length];
			for(int i=0; i < p.Length; ++i)
			{
				m_PointArray[i] = (Point)p[i];
			}
		}
		private int circularIndex(int index)
		{
			if(m_PointArray != null && m_PointArray.Length > 0)
			{
				if(m_closed)
				{
					if(index < 0)
					{
						// For a closed list of 5 points, -1 becomes 4, 7 becomes 2, and -5 becomes
						// 5 here and then 0 below. An empty or missing array gives 0.
						index = (index % m_PointArray.Length) + m_PointArray.Length;
					}
					if(index >= m_PointArray.Length)
					{
						index = index % m_PointArray.Length;
					}
				}
				return index;
			}
			return 0;
		}
		public Point this[int index]
		{
			get
			{
				index = circularIndex(index);
				if(m_PointArray != null && m_PointArray.Length > 0)
				{
					return m_PointArray[index];
				}
				else
				{
					// With no points stored, reads return Point.Empty rather than throwing, and
					// writes with no array are ignored.
					return Point.Empty;
				}
			}
			set
			{
				index = circularIndex(index);
				if(m_PointArray != null)
				{
					m_PointArray[index] = value;
				}
			}
		}
		public int Length
		{
			get
			{
				if(m_PointArray != null)
				{
					return m_PointArray.Length;
				}
				return 0;
			}
		}
		public bool isClosed
		{
			get{return m_closed;}
		}
		public void Close()
		{
			m_closed = true;
		}
		internal void Close(bool close)
		{
			m_closed = close;
		}
		public void OpenAt(int index)
		{
			if(m_closed)
			{
				if(index != 0)
				{
					// The point at index moves to the front, then a copy of that first point is
					// appended so the array starts and ends at the same point. With 4 points and
					// index 2, the result is 2, 3, 0, 1, 2.
					SetPoints(Reindex(index));
				}
				if(m_PointArray != null)
				{
					Array.Resize(ref m_PointArray, m_PointArray.Length + 1);
					m_PointArray[m_PointArray.Length - 1] = m_PointArray[0];
				}
			}
		}
		#endregion
		#region Conversion operators
		public static implicit operator Points(PointF[] p)
		{
			// An array whose first and last points are equal counts as closed; PointF arrays are
			// compared with ==, Point arrays with Equals.
			return new Points(p, (p[0] == p[p.Length - 1]));
		}
		public static implicit operator Points(Point[] p)
		{
			return new Points(p, p[0].Equals(p[p.Length - 1]));
		}
		public static implicit operator PointF[](Points pts)
		{
			if(pts.m_PointArray != null)
			{
				PointF[] pres = new PointF[pts.Length];
				for(int i=0; i<pts.Length; ++i)
				{
					pres[i] = (PointF)pts.m_PointArray[i];
				}
				return pres;
			}
			return null;
		}
		public static implicit operator Point[](Points pts)
		{
			if(pts.m_PointArray != null)
			{
				// Returns the stored array itself, so writes to the result change this list.
				return pts.m_PointArray;
			}
			return null;
		}
		#endregion

		#region Array methods

		public bool ContainsNear(Point pt)
		{
			if(m_PointArray != null)
			{
				for(int i=0; i < m_PointArray.Length; ++i)
				{
					// Compares with Point's == operator, while Contains uses Equals; what each one
					// counts as a match is set by Point.
					if(pt == m_PointArray[i])
						return true;
				}
			}
			return false;
		}
		public bool Contains(Point pt)
		{
			if(m_PointArray != null)
			{
				for(int i=0; i < m_PointArray.Length; ++i)
				{
					if(pt.Equals(m_PointArray[i]))
						return true;
				}
			}
			return false;
		}

		public void Resize(int newSize)
		{
			if(m_PointArray != null)
			{
				Array.Resize(ref m_PointArray, newSize);
			}
		}
		public void Reverse()
		{
			if(m_PointArray != null)
			{
				Array.Reverse(m_PointArray);
			}
		}
		public void CopyPartially(out Points dest, int fromIndex, int toIndex)
		{
			if(toIndex < fromIndex)
			{
				dest = new Points();
				return;
			}
			if(fromIndex < 0)
			{
				fromIndex = 0;
			}
			if(toIndex >= Length)
			{
				// toIndex is exclusive and clamped to Length. With 5 points, 1 to 3 copies points
				// 1 and 2, and 1 to 9 copies points 1 to 4. The copy is always open.
				toIndex = Length;
			}
			int count = toIndex - fromIndex;
			if(m_PointArray != null)
			{
				Point[] dPts = new Point[count];
				Array.Copy(m_PointArray, fromIndex, dPts, 0, count);
				dest = new Points(dPts, false);
			}
			else
			{
				dest = new Points();
			}
		}
		public void CopyTo(out Points dest)
		{
			if(m_PointArray != null)
			{
				Point[] dPts = new Point[m_PointArray.Length];
				Array.Copy(m_PointArray, dPts, m_PointArray.Length);
				dest = new Points(dPts, m_closed);
			}
			else
			{
				dest = new Points();
			}
		}
		public void CopyTo(Point[] dest)
		{
			if(m_PointArray != null)
			{
				// dest must hold at least Length points.
				Array.Copy(m_PointArray, dest, m_PointArray.Length);
			}
		}
		public Points Duplicate()
		{
			return new Points(){m_PointArray = this.m_PointArray,
					m_closed = this.m_closed};
		}
		/// <summary>
		/// In a ring a wrapped index of 0 appends at the end instead of inserting at the front, so
		/// inserting before its first point places the new points after the last one; an open
		/// list gets them at its front. An empty list, or one with no array yet, takes the new
		/// points as they are.
		/// </summary>
		public void InsertAt(int index, Points newPts)
		{
			index = circularIndex(index);
			if(index == 0 && m_closed)
			{
				index = Length;
			}
			if(newPts.Length > 0)
			{
				Array.Resize(ref m_PointArray, Length + newPts.Length);
				// After the resize, the tail from index is shifted right by the inserted count.
				// With 4 points, index 1 and 2 new points, points 1 to 3 move to 3 to 5 and the
				// new points fill slots 1 and 2.
				Array.Copy(m_PointArray, index, m_PointArray, index + newPts.Length, m_PointArray.Length - index - newPts.Length);
				Array.Copy((Point[])newPts, 0, m_PointArray, index, newPts.Length);
			}
		}
		public void RemoveAt(int index)
		{
			index = circularIndex(index);
			if(m_PointArray != null && m_PointArray.Length > 0)
			{
				if(index < m_PointArray.Length - 1)
				{
					Array.Copy(m_PointArray, index + 1, m_PointArray, index, m_PointArray.Length - index - 1);
				}
				Array.Resize(ref m_PointArray, m_PointArray.Length - 1);
			}
		}
		public Point[] Reindex(int startIndex)
		{
			if(!m_closed)
			{
				return (Point[])this;
			}
			if(Length < 2 || startIndex >= Length || startIndex < 0)
			{
				return (Point[])this;
			}
			Point[] res = new Point[Length];
			if(m_PointArray != null)
			{
				// Rotates the points into a new array starting at startIndex; with 5 points and
				// start 2 the order is 2, 3, 4, 0, 1. Open lists and out-of-range starts get the
				// stored array itself.
				Array.Copy(m_PointArray, startIndex, res, 0, m_PointArray.Length - startIndex);
				Array.Copy(m_PointArray, 0, res, m_PointArray.Length - startIndex, startIndex);
			}
			return res;
		}
		public int IndexDistance(int fromIndex, int toIndex)
		{
			if((toIndex < fromIndex)&&(m_closed))
			{
				// Counts steps forward from fromIndex to toIndex, wrapping in a ring: with 5
				// points, 4 to 1 is 2. An open list gives a negative count.
				return Length - (fromIndex - toIndex);
			}
			return toIndex - fromIndex;
		}
		#endregion

		#region IEnumerable
		IEnumerator IEnumerable.GetEnumerator()
		{
			return (IEnumerator)new PointsEnumerator(this);
		}

		public class PointsEnumerator: System.Collections.IEnumerator
		{
			private Points m_data;
			private int m_index = -1;

			public PointsEnumerator(Points data)
			{
				m_data = data;
				Reset();
			}
			#region System.Collections.IEnumerator implementation
			object IEnumerator.Current
			{
				get{return (object)m_data[m_index];}
			}
			bool IEnumerator.MoveNext()
			{
				// Reads go through the indexer but stop at Length, so a closed list is still
				// walked only once.
				m_index++;
				return (m_index < m_data.Length);
			}
			public void Reset()
			{
				m_index = -1;
			}
			#endregion 
		}
		#endregion
	}
}
