/*
 * Matches property-change notifications by name, where "*" on either side matches any name and a
 * null argument never matches.
 */
using System.ComponentModel;

namespace Obsidian.Utils
{
    public static class PropertyChangedEventArgsExtensions
    {

        public static bool Is(this PropertyChangedEventArgs @this, PropertyChangedEventArgs args)
        {
            if ( @this == null )
                return false;
            if ( args == null )
                return false;
            return @this.PropertyName == args.PropertyName || @this.PropertyName == "*" || args.PropertyName == "*" ;
        }
    }
}
