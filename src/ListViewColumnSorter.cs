// ListViewColumnSorter: the server list's ListViewItemSorter. It compares two rows by the cells of
// one column, as numbers where both cells are numbers and else as text, ignoring case.
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

//===============================================================================
//							LIST VIEW COLUMN SORTER CLASS
//===============================================================================


namespace ServerBrowse
{
	public class ListViewColumnSorter : IComparer
	{
		// MainDisplay_ColumnClick sets both. Order is None until the first click, so rows stay
		// in the order they arrived.
		public int SortColumn = 0;
		public SortOrder Order = SortOrder.None;

		public int Compare(object x, object y)
		{
			string CellX = ((ListViewItem)x).SubItems[SortColumn].Text;
			string CellY = ((ListViewItem)y).SubItems[SortColumn].Text;
			double NumberX;
			double NumberY;
			int Result;
			if (Double.TryParse(CellX, NumberStyles.Float, CultureInfo.InvariantCulture, out NumberX) && Double.TryParse(CellY, NumberStyles.Float, CultureInfo.InvariantCulture, out NumberY))
			{
				Result = NumberX.CompareTo(NumberY);
			}
			else
			{
				Result = String.Compare(CellX, CellY, true);
			}

			if (Order == SortOrder.Ascending)
			{
				return Result;
			}
			else if (Order == SortOrder.Descending)
			{
				return -Result;
			}
			return 0;
		} // End of Compare
	} // End of ListViewColumnSorter class
} // End of ServerBrowse namespace
