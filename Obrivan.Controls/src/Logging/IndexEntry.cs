/*
 * Seek point pairing a message's position in the filtered list and in the whole stream with its
 * byte offset.
 */
namespace Obrivan.Controls.Logging
{
	public class IndexEntry
	{
		public IndexEntry(int localReadIndex, int globalReadIndex, long filePos)
		{
			LocalReadIndex = localReadIndex;
			GlobalReadIndex = globalReadIndex;
			FilePos = filePos;
		}

		public int LocalReadIndex { get; set; }
		public int GlobalReadIndex { get; set; }
		public long FilePos { get; set; }
	}
}
