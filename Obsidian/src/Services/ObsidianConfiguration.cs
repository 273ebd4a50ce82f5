/*
 * Holds a maximum device size and a list of LED types as one settings object.
 */
using System.Collections.Generic;

namespace Obsidian.Services
{
    public class ObsidianConfiguration
    {
        public ObsidianConfiguration()
        {
            // Starts the list empty so LED types can be added right after construction.
            LedTypes = new LedTypeConfig();
        }

        public int MaximumDeviceSize { get; set; }

        public LedTypeConfig LedTypes { get; set; }
    }

    public class LedTypeConfig : List<LedType>
    {
    }
}
