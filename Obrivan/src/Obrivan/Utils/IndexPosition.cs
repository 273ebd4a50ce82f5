/*
 * Holds a text position as an absolute index plus a line and a column.
 */
namespace Obrivan.Utils
{
	public class IndexPosition
	{
		public int GlobalIndex { get; set; }
		public int LineIndex { get; set; }
		public int ColumnIndex { get; set; }
	}
}
