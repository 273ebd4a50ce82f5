/*
 * Fills the image lookup from a WPF assembly's compiled resources, keeping only stream entries
 * whose key starts with the given path. The path prefix is removed from each key, so callers ask
 * for "icons/save.png" rather than "images/icons/save.png" when the path is "images/". The streams
 * are stored undecoded, and the base class turns each one into an image the first time it is
 * requested.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Xaml;
using Obrivan.UIComposition.Resources;
using System.IO;
using Microsoft.Practices.Composite.Events;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources.Providers
{
    public class ImageFromAssemblyResourceProvider : ImageResourceProviderBase
    {
        public ImageFromAssemblyResourceProvider(Assembly asm, string resourcePath)
        {
            asm.AssertParameterNotNull("asm");
            resourcePath.AssertParameterNotNull("resourcePath");

            // WPF stores compiled resources in a resource named after the assembly followed by
            // ".g".
            var resMgrName = asm.GetName().Name + ".g";
            var resMgr = new ResourceManager(resMgrName, asm);

            resourcePath = resourcePath.ToLowerInvariant();

            // The two true arguments ask the ResourceManager to load the resource set if needed
            // and to fall back to parent cultures.
            var relevantResources = resMgr.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true)
                 .OfType<DictionaryEntry>()
                 .Where(a => a.Value is Stream && ((string)a.Key).StartsWith(resourcePath, StringComparison.OrdinalIgnoreCase));

            // Remove the resourcePath from the name to make look up easier
            relevantResources.ForEach(a => ResourceLookup.Add(
                ((string)a.Key).Substring(resourcePath.Length), a.Value));
        }
    }

}
