using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Resources.Providers
{
    /// <summary>
    /// Texts from a .resx ResourceManager, in the current UI culture. A parameter is formatted into
    /// the text ({0}). Overridden texts take the place of the resource's.
    /// </summary>
    public class ResxTextResourceProvider : UIResourceProviderBase
    {
        private readonly ResourceManager resourceManager;
        /// <summary>
        /// Keys are lower-cased, so an override matches its name in any case. The resource lookup
        /// itself uses the name as given.
        /// </summary>
        private readonly Dictionary<string, object> overrides = new Dictionary<string, object>();

        public ResxTextResourceProvider(ResourceManager resourceManager)
        {
            this.resourceManager = resourceManager.AssertParameterNotNull("resourceManager");
        }

        public override object GetResourceInternal(string name, string parameter)
        {
            if (name == null) return null;
            object text;
            // An override, even a null one, wins over the resource's text.
            if (!overrides.TryGetValue(name.ToLowerInvariant(), out text))
            {
                text = resourceManager.GetString(name, CultureInfo.CurrentUICulture);
            }
            // A missing text stays null. With a parameter, the text must be a valid format string
            // or string.Format throws. A text without {0} ignores the parameter.
            if (text != null && parameter != null)
            {
                text = string.Format(CultureInfo.CurrentUICulture, text.ToString(), parameter);
            }
            return text;
        }

        public override IEnumerable<string> AllResources
        {
            get
            {
                // Loads the set if needed and falls back to parent cultures. It is null when no
                // set exists.
                var set = resourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);
                var names = set == null ? Enumerable.Empty<string>() : set.OfType<DictionaryEntry>().Select(e => (string)e.Key);
                // Union drops names listed twice. The list is built on each call.
                return names.Union(overrides.Keys).ToList();
            }
        }

        public override void OverrideResource(string name, object value)
        {
            name = name.AssertParameterNotNull("name").ToLowerInvariant();
            overrides[name] = value;
            // Watchers are told the lower-cased name.
            NotifyWatchers(name);
        }
    }
}
