using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrivan.UIComposition.Resources;
using Obrivan.UIComposition.Resources.Providers;
using Ionic.Zip;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources.Providers
{
    /// <summary>
    /// An image resource provider that loads its resources from the entries
    /// of a zip file
    /// </summary>
    public class ImagesFromZipFileResourceProvider : ImageResourceProviderBase
    {
        public ImagesFromZipFileResourceProvider(string zipFileName, string filter, string extraPath)
        {
            var zipFile = new ZipFile(zipFileName);
            // Directory entries are skipped; filter uses DotNetZip's selection syntax.
            var entries = zipFile.SelectEntries(filter).Where(a => !a.IsDirectory);

            // extraPath is cut from the front of each entry name, so every selected entry must be
            // at least that long, or Substring throws.
            entries.ForEach(a => ResourceLookup.Add(
                a.FileName.Substring(extraPath.Length).ToLowerInvariant(), LoadFileData(a)));
        }

        // Copies the data of a zip entry into a memory stream
        private static object LoadFileData(ZipEntry entry)
        {
            // Data is copied into memory so each resource can be decoded after the archive is
            // gone. The cast caps the initial capacity at int range.
            var memStream = new MemoryStream((int)entry.UncompressedSize);
            using (var s = entry.OpenReader())
                s.CopyTo(memStream);

            // The stream is rewound so the decoder reads from the start.
            memStream.Seek(0, SeekOrigin.Begin);

            return memStream;
        }
    }
}
