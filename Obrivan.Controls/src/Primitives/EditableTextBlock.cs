/*
 * Shows text that turns into an editable text box while IsEditing is true. The template must
 * supply a TextBox named PART_TextBox: entering edit mode saves its text, focuses it once the
 * dispatcher is idle and raises EditingBegin. Leaving edit mode returns focus to the control and
 * raises EditingEnded. Escape restores the saved text. Return, loss of focus and loss of keyboard
 * focus end editing unless validation reports errors. With EnableOwnerLookup, a loaded instance
 * registers itself on the nearest visual ancestor marked IsEditableTextBlockOwner, so that
 * pressing F2 on that ancestor starts editing this block.
 */
namespace Obrivan.Controls.Primitives
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    using Utils;

    public class EditableTextBlock : Control
    {
        public static readonly RoutedEvent EditingEndedEvent = 
            EventManager.RegisterRoutedEvent(
                "EditingEnded", 
                RoutingStrategy.Bubble, 
                typeof(RoutedEventHandler), 
                typeof(EditableTextBlock));

        public static readonly RoutedEvent EditingBeginEvent = 
            EventManager.RegisterRoutedEvent(
                "EditingBegin", 
                RoutingStrategy.Bubble, 
                typeof(RoutedEventHandler), 
                typeof(EditableTextBlock));

        static EditableTextBlock()
        {
            // Makes the control pick up the default style keyed by its own type, which is where
            // PART_TextBox comes from.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(EditableTextBlock), 
                new FrameworkPropertyMetadata(typeof(EditableTextBlock)));
        }

        public EditableTextBlock()
        {
            this.Loaded += this.OnLoaded;
            this.Unloaded += this.OnUnloaded;
        }

        public event RoutedEventHandler EditingEnded
        {
            add { this.AddHandler(EditingEndedEvent, value); }
            remove { this.RemoveHandler(EditingEndedEvent, value); }
        }

        public event RoutedEventHandler EditingBegin
        {
            add { this.AddHandler(EditingBeginEvent, value); }
            remove { this.RemoveHandler(EditingBeginEvent, value); }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only clears the owner's registration if it still points here, so a block loaded
            // later under the same owner keeps its slot.
            if (this.owner != null && GetEditableTextBlock(this.owner) == this)
            {
                SetEditableTextBlock(this.owner, null);
            }
        }

        #region EnableOwnerLookup Property

        public static readonly DependencyProperty EnableOwnerLookupProperty =
            DependencyProperty.Register(
                "EnableOwnerLookup",
                typeof(bool),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(false));

        public bool EnableOwnerLookup
        {
            get
            {
                return (bool)this.GetValue(EnableOwnerLookupProperty);
            }

            set
            {
                this.SetValue(EnableOwnerLookupProperty, value);
            }
        }
        #endregion

        #region Loaded Event Handler

        private DependencyObject owner;

        /// <summary>
        /// Walks up the visual tree and registers with the first ancestor marked as owner; a later
        /// block doing the same replaces this one as the F2 target.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.EnableOwnerLookup)
            {
                DependencyObject obj = this;
                while (obj != null)
                {
                    obj = VisualTreeHelper.GetParent(obj);
                    if (GetIsEditableTextBlockOwner(obj))
                    {
                        this.owner = obj;
                        SetEditableTextBlock(obj, this);
                        break;
                    }
                }
            }
        }
        #endregion

        #region ApplyTemplate and TextBox

        private TextBox textBox;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Without a matching PART_TextBox, none of the editing handlers are attached and
            // IsEditing changes do nothing.
            this.textBox = this.Template.FindName("PART_TextBox", this) as TextBox;

            if (this.textBox != null)
            {
                this.textBox.PreviewKeyDown += this.textBox_PreviewKeyDown;
                this.textBox.LostFocus += this.textBox_LostFocus;
                this.textBox.LostKeyboardFocus += this.textBox_LostKeyboardFocus;

                Validation.AddErrorHandler(this, this.OnErrorEvent);
            }
        }

        private void OnErrorEvent(object sender, ValidationErrorEventArgs e)
        {
        }

        /// <summary>
        /// Validates the Text binding without writing to its source, then returns
        /// Validation.HasError. A true result means errors are present, and every caller then stays
        /// in edit mode.
        /// </summary>
        protected bool CanStopEditing()
        {
            this.GetBindingExpression(TextProperty).IfNotNull(a => a.ValidateWithoutUpdate(), false);
            return (bool)this.GetValue(Validation.HasErrorProperty);
        }

        private void textBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // While a menu is active, losing keyboard focus to it does not end editing.
            if (InputManager.Current.IsInMenuMode)
            {
                return;
            }

            if (this.CanStopEditing())
            {
                return;
            }

            this.IsEditing = false;
        }

        private void textBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.CanStopEditing())
            {
                return;
            }

            this.IsEditing = false;
        }

        private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape ends editing without consulting validation and restores the text saved when
            // editing began.
            if (e.Key == Key.Escape)
            {
                this.Text = this.originalText;
                this.IsEditing = false;
                e.Handled = true;
            }

            if (e.Key == Key.Return)
            {
                // With validation errors the key is left unhandled and editing continues.
                if (this.CanStopEditing())
                {
                    return;
                }

                this.IsEditing = false;
                e.Handled = true;
            }
        }
        #endregion

        #region IsEditing Property

        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register(
                "IsEditing",
                typeof(bool),
                typeof(EditableTextBlock),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure, OnIsEditingProperty));

        public bool IsEditing
        {
            get
            {
                return (bool)this.GetValue(IsEditingProperty);
            }

            set
            {
                this.SetValue(IsEditingProperty, value);
            }
        }

        private static void OnIsEditingProperty(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((EditableTextBlock)d).OnIsEditingProperty(e);
        }

        private string originalText;

        /// <summary>
        /// If the template has not been applied yet, the change is ignored and neither routed event
        /// is raised.
        /// </summary>
        public void OnIsEditingProperty(DependencyPropertyChangedEventArgs e)
        {
            if (this.textBox == null)
            {
                return;
            }

            if ((bool)e.NewValue)
            {
                // The text box's text is saved here, and Escape writes it back to Text.
                this.originalText = this.textBox.Text;

                // Focus is deferred to ApplicationIdle so it runs after pending layout and
                // rendering for the state change.
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle, 
                    (Action)(() =>
                        {
                            this.textBox.BringIntoView();
                            this.textBox.Focus();
                        }));

                this.RaiseEvent(new RoutedEventArgs(EditingBeginEvent));
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.ApplicationIdle, 
                    (Action)(() => this.Focus()));
                this.RaiseEvent(new RoutedEventArgs(EditingEndedEvent));
            }
        }
        #endregion

        #region Text Property

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text",
                typeof(string),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(null));

        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }

            set
            {
                this.SetValue(TextProperty, value);
            }
        }
        #endregion

        #region IsEditableTextBlockOwner Property

        public static readonly DependencyProperty IsEditableTextBlockOwnerProperty =
            DependencyProperty.RegisterAttached(
                "IsEditableTextBlockOwner",
                typeof(bool),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(false, OnIsEditableTextBlockOwnerChanged));

        public static bool GetIsEditableTextBlockOwner(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(IsEditableTextBlockOwnerProperty);
        }

        public static void SetIsEditableTextBlockOwner(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsEditableTextBlockOwnerProperty, value);
        }

        private static void OnIsEditableTextBlockOwnerChanged(
            DependencyObject d, 
            DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d.SafeCast<UIElement>(e.Property);
            // Removing the handler before adding it keeps it from being attached twice when the
            // property is set true repeatedly.
            uiElement.KeyDown -= uiElement_KeyDown;
            if ((bool)e.NewValue)
            {
                uiElement.KeyDown += uiElement_KeyDown;
            }
        }

        /// <summary>
        /// F2 on an owner element starts editing of whichever block registered on it, if any.
        /// </summary>
        private static void uiElement_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                var editableTextBlock = GetEditableTextBlock((DependencyObject)sender);
                if (editableTextBlock == null)
                {
                    return;
                }

                editableTextBlock.IsEditing = true;
                e.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Private attached slot on an owner element that holds the block F2 should activate.
        /// </summary>
        private static readonly DependencyProperty EditableTextBlockProperty =
            DependencyProperty.RegisterAttached(
                "EditableTextBlock",
                typeof(EditableTextBlock),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(null));

        private static EditableTextBlock GetEditableTextBlock(DependencyObject obj)
        {
            return (EditableTextBlock)obj.CheckedGetValue(EditableTextBlockProperty);
        }

        private static void SetEditableTextBlock(DependencyObject obj, EditableTextBlock value)
        {
            obj.CheckedSetValue(EditableTextBlockProperty, value);
        }

        #region DisplayText Property

        public static readonly DependencyProperty DisplayTextProperty =
            DependencyProperty.Register(
                "DisplayText",
                typeof(string),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(null));

        public string DisplayText
        {
            get
            {
                return (string)this.GetValue(DisplayTextProperty);
            }

            set
            {
                this.SetValue(DisplayTextProperty, value);
            }
        }
        #endregion

        #region TextTrimming Property

        public static readonly DependencyProperty TextTrimmingProperty =
            DependencyProperty.Register(
                "TextTrimming",
                typeof(TextTrimming),
                typeof(EditableTextBlock),
                new UIPropertyMetadata(TextTrimming.None));

        public TextTrimming TextTrimming
        {
            get
            {
                return (TextTrimming)this.GetValue(TextTrimmingProperty);
            }

            set
            {
                this.SetValue(TextTrimmingProperty, value);
            }
        }
        #endregion
    }
}
