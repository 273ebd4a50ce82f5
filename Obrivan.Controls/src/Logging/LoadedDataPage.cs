/*
 * Caches a contiguous run of filtered messages addressed by list index; CurrentDataPage keeps only
 * the newest ones and slides its window as items arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrivan.Controls.Logging
{
	public class LoadedDataPage<T>
	{
		protected List<T> Data;

		public LoadedDataPage(int startIndex)
		{
			StartIndex = startIndex;
			Data = new List<T>();
		}

		public virtual DateTime LastTouched { get; protected set; }

		public int StartIndex { get; protected set; }

		public virtual void Add(T data)
		{
			Data.Add(data);
		}

		public int IndexOf(T data)
		{
			var indexOf = Data.IndexOf(data);
			if (indexOf == -1)
				return indexOf;
			return indexOf + StartIndex;
		}

		/// <summary>
		/// Maps a list index into Data by subtracting StartIndex; an index outside the page yields
		/// default and false.
		/// </summary>
		public virtual bool TryGetAt(int index, out T data)
		{
			LastTouched = DateTime.Now;
			var transformedIndex = index - StartIndex;
			if (transformedIndex < 0 || transformedIndex >= Data.Count)
			{
				data = default(T);
				return false;
			}

			data = Data[transformedIndex];
			return true;
		}
	}

	public class CurrentDataPage<T> : LoadedDataPage<T>
	{
		private readonly int maxCount;

		public CurrentDataPage(int maxCount) : base(0)
		{
			this.maxCount = maxCount;
		}

		public override DateTime LastTouched
		{
			get
			{
				return DateTime.Now.AddDays(1);
			}
			protected set
			{
				base.LastTouched = value;
			}
		}

		/// <summary>
		/// Keeps at most maxCount items: with maxCount 20, after 25 adds StartIndex is 5 and
		/// indices 5 to 24 are held.
		/// </summary>
		public override void Add(T data)
		{
			base.Add(data);
			if (Data.Count > maxCount)
			{
				StartIndex++;
				Data.RemoveAt(0);
			}
		}
	}
}
