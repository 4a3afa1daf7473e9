using System;
using System.Collections;

namespace CYTANOR
{
	/// <summary>
	/// Holds each value twice: key-sorted in the base list and insertion-ordered in m_ArrayList.
	/// Every mutation must update both.
	/// </summary>
	public class DriverTagList : SortedList
	{
		private ArrayList	m_ArrayList;

		public DriverTagList(IComparer comparer) : base(comparer)
		{
			m_ArrayList = new ArrayList();
		}
	
		public override object this[object key]
		{
			get 
			{
				return base[key];
			}
		}

		/// <summary>
		/// Add new element in both the sorted collection as well as the indexed collection
		/// </summary>
		/// <param name="key">Sorted key</param>
		/// <param name="value">Sorted Element pushed in at the end of the Indexed Array.</param>
		public override void Add(object key, object value)
		{
			base.Add(key, value);
			m_ArrayList.Add(value);
		}

		public override void Remove(object key)
		{
			if (ContainsKey(key))
			{
				object value = this[key];
				// ArrayList.Remove drops only the first equal value, so duplicate values across
				// keys shift whose position is lost.
				m_ArrayList.Remove(value);
				base.Remove(key);
			}
		}

		public override void RemoveAt(int index)
		{
			// Fetched before the base removal, after which the index no longer refers to this
			// value.
			object value = base.GetByIndex(index);
			m_ArrayList.Remove(value);
			base.RemoveAt(index);
		}

		public override void Clear()
		{
			base.Clear();
			m_ArrayList.Clear();
		}

		public void Edit(object oldkey, object newkey, object value)
		{
			if (ContainsKey(oldkey))
			{
				// Position is captured before Remove so the edited value returns to the same
				// insertion-order slot.
				int index = m_ArrayList.IndexOf(base[oldkey]);
				Remove(oldkey);
				base.Add(newkey, value);
				m_ArrayList.Insert(index,value);
			}
		}

		/// <summary>
		/// Index follows insertion order, unlike GetByIndex, which follows key order.
		/// </summary>
		public object GetByArrayIndex(int index)
		{
			return m_ArrayList[index];
		}
	}
}
