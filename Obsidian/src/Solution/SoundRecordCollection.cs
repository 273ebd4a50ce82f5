namespace Obsidian.Solution
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obrivan.Utils;
    using Obsidian.Resources;
    using Obsidian.Services;

    public class SoundRecordCollection : SolutionObjectCollection<SoundRecord>
    {
        /// <summary>
        /// Upper bound enforced by InsertItem; it starts at zero, so it must be set before any item
        /// is added or every insert throws.
        /// </summary>
        public int MaxRecords { get; set; }

        /// <summary>
        /// Re-runs the GetDeviceEntries filter on each call rather than caching a count.
        /// </summary>
        public int DeviceCount()
        {
            return this.GetDeviceEntries().Count();
        }

        public IEnumerable<SoundRecord> GetDeviceEntries()
        {
            // Keeps records whose actual volume is not equal to zero within a double.Epsilon
            // tolerance.
            return this.Where(b => !b.GetActualVolume().IsEqual(0d, double.Epsilon));
        }

        protected override void InsertItem(int index, SoundRecord item)
        {
            // Checked before the base insert so a full collection stays unchanged: with MaxRecords
            // 3 and three items, the fourth insert throws.
            if (this.Count >= this.MaxRecords)
            {
                throw new CollectionMaxCountReachedException(this.MaxRecords);
            }

            base.InsertItem(index, item);
        }
    }

    public class CollectionMaxCountReachedException : Exception, IUserMessageException
    {
        /// <summary>
        /// The message text is the UserMessages template filled with the limit.
        /// </summary>
        public CollectionMaxCountReachedException(int maxRecords)
            : base(UserMessages.CollectionMaxCountReachedMessage.FormatStr(maxRecords))
        {
        }
    }
}
