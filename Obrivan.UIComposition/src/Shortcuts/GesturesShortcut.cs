/*
 * Models a shortcut triggered by a caller-supplied sequence of user gestures and turns it into a
 * gesture-sequence input binding for a command. The constructor creates an empty collection and
 * only this class can replace it, so callers add gestures to the existing collection before
 * CreateShortcutBinding runs. The binding is handed the collection held here together with the
 * display name and the base class's UnityContainer.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;

    public class GesturesShortcut : Shortcut
    {
        #region Gestures

        private UserGestureCollection gestures;

        public UserGestureCollection Gestures
        {
            get
            {
                return this.gestures;
            }

            private set
            {
                this.gestures = value;
            }
        }

        #endregion
  
        public GesturesShortcut()
        {
            this.Gestures = new UserGestureCollection();
        }

        #region DisplayName

        private string displayName;

        public string DisplayName
        {
            get
            {
                return this.displayName;
            }

            set
            {
                this.displayName = value;
            }
        }
        #endregion

        /// <summary>
        /// Preview-event use comes from the command's UsePreviewEventsForShortcuts metadata and is
        /// false when that metadata is absent. No gesture priority is set on this binding.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new UserGestureSequenceShortcutInputBinding
            {
                Gestures = this.Gestures,
                DisplayName = DisplayName,
                UsePreviewEvents =
                    cmd.Metadata.GetValue(
                        (UsePreviewEventsForShortcuts a) => a.UsePreviewEvents, false),
                UnityContainer=UnityContainer  
            };
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        public override object Clone()
        {
            // ReflectionUtils.CloneByProperties copies the shortcut property by property, and that
            // routine decides how Gestures is carried over.
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
