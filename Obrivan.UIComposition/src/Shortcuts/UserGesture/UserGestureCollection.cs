using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obrivan.Metadata.ScmlParser;

namespace Obrivan.UIComposition.Shortcuts.UserGesture
{
    /// <summary>
    /// The gestures of a shortcut, in the order they must be made. An array of gestures converts
    /// to it.
    /// </summary>
    [ScmlTypeInfo(IsCollectionType = true)]
    public class UserGestureCollection : Collection<IUserGesture>
    {
        public UserGestureCollection()
        {
        }

        public UserGestureCollection(IList<IUserGesture> gestures)
            : base(new List<IUserGesture>(gestures))
        {
        }

        public static implicit operator UserGestureCollection(IUserGesture[] gestures)
        {
            return new UserGestureCollection(gestures);
        }

        public override string ToString()
        {
            return GestureSequenceFormatter.Default.ToString(this);
        }
    }
}
