/*
 * A sound entry that can receive files and remove itself.
 */
using System.IO;

namespace Obsidian.UI.LightSaber
{
    public interface ISoundViewModelItem
    {
        void AddFile(FileInfo fileInfo);

        void Remove();
    }
}
