/*
 * Models a shortcut made of several key gestures pressed in order. The binding is built only from
 * KeyGestures, which the constructor sets to an empty list. Because its setter is private, callers
 * fill that list in place. Preview-event use comes from command metadata with a default of false,
 * and no gesture priority is set.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;

    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;


    public class MultipleKeyShortcut : Shortcut
    {
        public MultipleKeyShortcut()
        {
            KeyGestures = new List<KeyUserGesture>();
        }

        #region Keys

        private IEnumerable<Key> keys;

        public IEnumerable<Key> Keys
        {
            get
            {
                return this.keys;
            }

            set
            {
                this.keys = value;
            }
        }

        #endregion

        #region Modifiers

        private ModifierKeys modifiers;

        public ModifierKeys Modifiers
        {
            get
            {
                return this.modifiers;
            }

            set
            {
                this.modifiers = value;
            }
        }

        #endregion

        #region KeyGestures

        /// <summary>
        /// The order of this list becomes the order of the gesture sequence, because Cast and
        /// ToArray keep element order.
        /// </summary>
        private IList<KeyUserGesture> keyGestures;

        public IList<KeyUserGesture> KeyGestures
        {
            get
            {
                return this.keyGestures;
            }

            private set
            {
                this.keyGestures = value;
            }
        }

        #endregion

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
        /// The list is copied into a new array when the binding is built, so adding or removing
        /// entries afterwards does not change an existing binding. An empty list produces an empty
        /// array to convert.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new UserGestureSequenceShortcutInputBinding
            {
                Gestures = (UserGestureCollection)this.KeyGestures.Cast<IUserGesture>().ToArray(),
                DisplayName = this.DisplayName,
                UsePreviewEvents =
                    cmd.Metadata.GetValue(
                        (UsePreviewEventsForShortcuts a) => a.UsePreviewEvents, false),
                 UnityContainer = UnityContainer,   
            };
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        public override object Clone()
        {
            // The clone is made property by property through ReflectionUtils.CloneByProperties,
            // which decides how the KeyGestures list is carried over.
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
