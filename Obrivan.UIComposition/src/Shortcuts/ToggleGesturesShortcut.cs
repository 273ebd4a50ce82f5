/*
 * Holds a caller-filled gesture collection, like GesturesShortcut, but produces a
 * ToggleUserGestureSequenceShortcutInputBinding, so matching behaviour is decided by that binding
 * type. The constructor creates an empty collection, and only this class can replace it.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;

    public class ToggleGesturesShortcut : Shortcut
    {       
        #region Gestures

        private UserGestureCollection gestures;

        /// <summary>
        /// ReflectionUtils.CloneByProperties reads this attribute when Clone runs, and it decides
        /// how the flag changes copying of the collection.
        /// </summary>
        [CloneByProperties(true)]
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

        public ToggleGesturesShortcut()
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
        /// The binding receives the collection held here. Preview events default to false, and no
        /// gesture priority is set.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new ToggleUserGestureSequenceShortcutInputBinding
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
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
