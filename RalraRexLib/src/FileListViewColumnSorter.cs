using System;
using System.Windows.Forms;
using RalraRex.Configuration;
using System.Collections;

/// <summary>
/// This class is an implementation of the 'IComparer' interface.
/// </summary>
public class FileListViewColumnSorter : IComparer
{
    /// <summary>
    /// Specifies the column to be sorted
    /// </summary>
    private int ColumnToSort;
    /// <summary>
    /// Specifies the order in which to sort (i.e. 'Ascending').
    /// </summary>
    private SortOrder OrderOfSort;
    /// <summary>
    /// Case insensitive comparer object
    /// </summary>
    private CaseInsensitiveComparer ObjectCompare;

    /// <summary>
    /// Class constructor.  Initializes various elements
    /// </summary>
    public FileListViewColumnSorter()
    {
        // Initialize the column to '0'
        ColumnToSort = 0;

        // Initialize the sort order to 'none'
        OrderOfSort = SortOrder.None;

        // Initialize the CaseInsensitiveComparer object
        ObjectCompare = new CaseInsensitiveComparer();
    }

    /// <summary>
    /// This method is inherited from the IComparer interface.  It compares the two objects passed using a case
    /// insensitive comparison.
    /// </summary>
    /// <param name="x">First object to be compared</param>
    /// <param name="y">Second object to be compared</param>
    /// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and
    /// positive if 'x' is greater than 'y'</returns>
    public int Compare(object x, object y)
    {
        // Both items must be ListViewItems that have a subitem at SortColumn; anything else
        // throws.
        ListViewItem itemX = (ListViewItem)x;
        ListViewItem itemY = (ListViewItem)y;
        int compareResult;

        if (this.SortColumn == (int)FileColumn.Size)
        {
            // Only digits, dots and carets are kept before parsing, so "1,024 KB" becomes "1024"
            // and any unit is dropped.
            var sizeX = System.Text.RegularExpressions.Regex.Replace(itemX.SubItems[ColumnToSort].Text, @"[^0-9\^.]", string.Empty);
            var sizeY = System.Text.RegularExpressions.Regex.Replace(itemY.SubItems[ColumnToSort].Text, @"[^0-9\^.]", string.Empty);

            double fileSizeX = 0;
            double fileSizeY = 0;

            // Text that still fails to parse counts as 0.
            double.TryParse(sizeX, out fileSizeX);
            double.TryParse(sizeY, out fileSizeY);

            compareResult = fileSizeX.CompareTo(fileSizeY);
        }
        else if (this.SortColumn == (int)FileColumn.DateModified)
        {
            var dateX = DateTime.UtcNow;
            var dateY = DateTime.UtcNow;

            // Text that fails to parse sets the date to DateTime.MinValue, so that row sorts
            // before every real date when ascending.
            DateTime.TryParse(itemX.SubItems[ColumnToSort].Text, out dateX);
            DateTime.TryParse(itemY.SubItems[ColumnToSort].Text, out dateY);

            compareResult = dateX.CompareTo(dateY);
        }
        else
        {
            // All other columns compare the cell text, ignoring case.
            compareResult = ObjectCompare.Compare(
                        itemX.SubItems[ColumnToSort].Text,
                        itemY.SubItems[ColumnToSort].Text
                    );
        }

        // Calculate correct return value based on object comparison
        if (OrderOfSort == SortOrder.Ascending)
        {
            return compareResult;
        }
        else if (OrderOfSort == SortOrder.Descending)
        {
            return (-compareResult);
        }
        else
        {
            // With no order set, every pair compares equal.
            return 0;
        }
    }

    /// <summary>
    /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
    /// </summary>
    public int SortColumn
    {
        set
        {
            ColumnToSort = value;
        }
        get
        {
            return ColumnToSort;
        }
    }

    /// <summary>
    /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
    /// </summary>
    public SortOrder Order
    {
        set
        {
            OrderOfSort = value;
        }
        get
        {
            return OrderOfSort;
        }
    }

}
