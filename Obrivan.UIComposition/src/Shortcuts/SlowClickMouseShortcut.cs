/*
 * Models a slow double-click as a two-step sequence: a plain click of the chosen button followed
 * by the gesture from MouseClickUserGesture.SecondSlowDoubleClickClick for that button with no
 * modifiers. The button defaults to left.
 */
namespace Obrivan.UIComposition.Shortcuts
{
    using System.Windows.Input;

    using Obrivan.Utils;

    using Obrivan.UIComposition.Commanding;
    using Obrivan.UIComposition.Shortcuts.UserGesture;

    public class SlowClickMouseShortcut : Shortcut
    {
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
  
        public SlowClickMouseShortcut()
        {
            this.MouseButton = MouseButton.Left;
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

        /// <summary>
        /// Preview events default to true, as for MouseDoubleClickShortcut. Priority comes from
        /// CommonGestureConfiguration metadata and falls back to int.MaxValue, rather than being
        /// stored on the shortcut.
        /// </summary>
        public override IShortcutBinding CreateShortcutBinding(IManagedCommand cmd)
        {
            return new UserGestureSequenceShortcutInputBinding
            {
                Gestures = (UserGestureCollection)new IUserGesture[]
                           {
                               new MouseClickUserGesture
                               {
                                   // Reusing this.MouseButton for both steps keeps the two clicks
                                   // on the same button. A right-button setting, for example,
                                   // makes both steps right clicks.
                                   Button = this.MouseButton
                               },
                               MouseClickUserGesture.SecondSlowDoubleClickClick(this.MouseButton, ModifierKeys.None)
                           },
                DisplayName = this.DisplayName,
                UsePreviewEvents =
                    cmd.Metadata.GetValue(
                        (UsePreviewEventsForShortcuts a) => a.UsePreviewEvents, true),
                GesturePriority =
                    cmd.Metadata.GetValue(
                        (CommonGestureConfiguration a) => a.GesturePriority, int.MaxValue),
                UnityContainer=UnityContainer  
            };
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        public override object Clone()
        {
            // The clone is produced by ReflectionUtils.CloneByProperties, so MouseButton and
            // DisplayName are copied without a hand-written list.
            return ReflectionUtils.CloneByProperties(this);
        }
    }
}
