using System;
using System.Collections;

//------------------------------
// Default comparison delegate
//------------------------------
namespace CYTANOR 
{
	/// <summary>
	/// Orders items by their ToString text using the culture-sensitive String.Compare; the explicit
	/// interface method delegates to a fresh instance.
	/// </summary>
	public class CompareClass : IComparer
	{
		int IComparer.Compare( object x, object y ) 
		{
			return( (new CompareClass()).Compare( x, y ) );
		}

		// The public Compare method that actually performs the comparison.
		public int Compare(object x, object y)
		{
			return( String.Compare(x.ToString(),  y.ToString()) );
		}
	}

	/// <summary>
	/// Same as CompareClass but upper-cases both strings first, so items differing only in letter
	/// case compare equal.
	/// </summary>
	public class UpperCompare : IComparer
	{
		int IComparer.Compare( object x, object y ) 
		{
			return( (new UpperCompare()).Compare( x, y ) );
		}

		// The public Compare method that actually performs the comparison.
		public int Compare(object x, object y)
		{
			return( String.Compare(x.ToString().ToUpper(),  y.ToString().ToUpper()) );
		}
	}
}
