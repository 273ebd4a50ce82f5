/*
 * Models a single key press, optionally with modifier keys, as a shortcut. CreateShortcutBinding
 * wraps Key, Modifiers and AllowRepeatKeys in one KeyUserGesture and converts a one-element array
 * into a UserGestureCollection, so the resulting sequence is always one gesture long. The
 * properties are plain stored values with no checks, and they are read only when a binding is
 * built.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using System.Windows.Input;

    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;

    public class KeyShortcut : Shortcut
    {
        public KeyShortcut()
        {
        }

        #region Key

        private Key key;

        public Key Key
        {
            get
            {
                return this.key;
            }

            set
            {
                this.key = value;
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
        /// Each call builds a new gesture and binding, so changing the properties later affects
        /// only bindings created after the change. Priority comes from CommonGestureConfiguration
        /// metadata and falls back to int.MaxValue. Preview events default to false.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new UserGestureSequenceShortcutInputBinding
            {
                Gestures = (UserGestureCollection)new IUserGesture[]
                           {
                               new KeyUserGesture
                               {
                                   // Key, Modifiers and AllowRepeatKeys are value types, so the
                                   // gesture holds copies taken at this moment.
                                   Key = this.Key,
                                   Modifiers = this.Modifiers,
                                   AllowRepeatKeys = this.AllowRepeatKeys
                               }
                           },
                DisplayName = DisplayName,
                UsePreviewEvents =
                    cmd.Metadata.GetValue(
                        (UsePreviewEventsForShortcuts a) => a.UsePreviewEvents, false),
                UnityContainer = UnityContainer,   
                GesturePriority =
                    cmd.Metadata.GetValue(
                        (CommonGestureConfiguration a) => a.GesturePriority, int.MaxValue)
            };
        }
        #region AllowRepeatKeys

        /// <summary>
        /// Only passed on to the KeyUserGesture, which decides how repeated key events are treated.
        /// </summary>
        private bool allowRepeatKeys;

        public bool AllowRepeatKeys
        {
            get
            {
                return this.allowRepeatKeys;
            }

            set
            {
                this.allowRepeatKeys = value;
            }
        }

        #endregion

        public override object Clone()
        {
            // The copy is made through ReflectionUtils.CloneByProperties rather than by hand, so
            // new properties are picked up without changing this method.
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
