/*
 * Models a mouse double-click as a two-step gesture sequence: a plain click of the chosen button
 * followed by the second-click gesture built by MouseClickUserGesture.SecondDoubleClickClick for
 * the same button. Both the button and the priority are stored on the shortcut itself and copied
 * into each new binding.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using System.Windows.Input;

    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;

    public class MouseDoubleClickShortcut : Shortcut
    {
        /// <summary>
        /// Without these defaults, the button would be the enum's zero value and the priority would
        /// be 0 rather than int.MaxValue.
        /// </summary>
        public MouseDoubleClickShortcut()
        {
            MouseButton = MouseButton.Left;
            GesturePriority = int.MaxValue;
        }

        #region MouseButton

        private MouseButton mouseButton;

        public MouseButton MouseButton
        {
            get
            {
                return this.mouseButton;
            }

            set
            {
                this.mouseButton = value;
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

        #region GesturePriority

        /// <summary>
        /// Unlike KeyShortcut, this value is not read from command metadata. A caller sets it
        /// directly, and it is passed unchanged to the binding.
        /// </summary>
        private int gesturePriority;

        public int GesturePriority
        {
            get
            {
                return this.gesturePriority;
            }

            set
            {
                this.gesturePriority = value;
            }
        }

        #endregion

        /// <summary>
        /// Preview events default to true when the command has no UsePreviewEventsForShortcuts
        /// metadata, whereas the key shortcuts default to false.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new UserGestureSequenceShortcutInputBinding
            {
                Gestures = (UserGestureCollection)new IUserGesture[]
                           {
                               new MouseClickUserGesture
                               {
                                   // Both steps use this.MouseButton, so the two clicks always
                                   // target the same button. The second step is requested with
                                   // ModifierKeys.None, and no modifier option exists on this
                                   // shortcut.
                                   Button = this.MouseButton
                               },
                               MouseClickUserGesture.SecondDoubleClickClick(
                                   this.MouseButton,
                                   ModifierKeys.None)
                           },
                DisplayName = DisplayName,
                UsePreviewEvents =
                    cmd.Metadata.GetValue(
                        (UsePreviewEventsForShortcuts a) => a.UsePreviewEvents, true),
                    UnityContainer=UnityContainer,     
                    GesturePriority=GesturePriority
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
