using System.IO;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

internal sealed partial class ContinuousRecorder
{
	/// <summary>
	/// Deletes the pieces no order can still need: those ending more than KeepWithoutOrders seconds
	/// before the newest piece, but never any from the start of an order still being recorded on.
	/// </summary>
	void DeleteOldPieces()
	{
		IReadOnlyList<RecordingPiece> removed;
		lock (_timelineLock)
		{
			if (_timeline.LatestEnd is not double latest)
			{
				return;
			}

			double keepFrom = latest - KeepWithoutOrders;
			lock (_orders)
			{
				foreach (var order in _orders)
				{
					if (_timeline.ToRecordingTime(order.StartedAt) is double start)
					{
						keepFrom = Math.Min(keepFrom, start);
					}
				}
			}

			removed = _timeline.RemoveBefore(keepFrom);
		}

		foreach (var piece in removed)
		{
			try
			{
				File.Delete(Path.Combine(_directory, piece.FileName));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}
}
