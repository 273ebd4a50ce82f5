/*
 * Image resource store, keyed by lowercased name, that resolves entries lazily. An entry can hold
 * a Stream, a decoded ImageSource or null. A stream is decoded and frozen on its first lookup, and
 * the result replaces the stream in the dictionary, so later lookups return the same image. Each
 * override replaces the entry and notifies watchers registered for that name, as well as those
 * registered for all names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obrivan.UIComposition.Resources;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources.Providers
{
    public class ImageResourceProviderBase : UIResourceProviderBase
    {
        /// <summary>
        /// Subclasses fill this in their constructors; all public writes and reads lowercase the
        /// key first.
        /// </summary>
        protected Dictionary<string, object> ResourceLookup { get; private set; }

        public ImageResourceProviderBase()
            : base()
        {
            ResourceLookup = new Dictionary<string, object>();
        }

        public void OverrideResource(string name, Stream stream)
        {
            name = name.ToLowerInvariant();
            ResourceLookup[name] = stream;
            NotifyWatchers(name);
        }

        public void OverrideResource(string name, ImageSource source)
        {
            name = name.ToLowerInvariant();
            ResourceLookup[name] = source;
            NotifyWatchers(name);
        }

        public void OverrideResource(string name, string fileName)
        {
            name = name.AssertParameterNotNull("name").ToLowerInvariant();

            try
            {
                // FileShare.ReadWrite lets other processes keep writing the file while it is open
                // here.
                ResourceLookup[name] = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch { ResourceLookup[name] = null; }

            NotifyWatchers(name);
        }

        protected virtual ImageSource DecodeImage(Stream stream)
        {
            stream.AssertParameterNotNull("stream");

            // BitmapCacheOption.OnLoad reads all pixel data now, which is why the stream can be
            // disposed a few lines later; only the first frame is kept.
            var a = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            ImageSource ret = null;

            if (a.Frames.Count > 0) ret = a.Frames[0];
            // Freezing makes the ImageSource read-only and usable from any thread.
            ret.Freeze();
            stream.Dispose();

            return ret;
        }

        public override object GetResourceInternal(string name, string parameter)
        {
            if (name == null) return null;
            name = name.ToLowerInvariant();
            var r = GeneralUtils.GetValueOrDefault(ResourceLookup, name, null);
            if (r == null) return null;

            // The stream is replaced by its decoded image, so decoding, and disposing the stream,
            // happen only once per entry.
            if (r is Stream str)
                r = ResourceLookup[name] = DecodeImage(str);

            return r;
        }

        public override IEnumerable<string> AllResources
        {
            get { return ResourceLookup.Keys; }
        }

        public override void OverrideResource(string name, object value)
        {
            // Sends string (a file name), ImageSource and Stream values to the matching typed
            // overload.
            value.CaseType((string a) => OverrideResource(name, a))
                .CaseType((ImageSource a) => OverrideResource(name, a))
                .CaseType((Stream a) => OverrideResource(name, a));
        }
    }
}
