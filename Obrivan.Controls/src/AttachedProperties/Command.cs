/*
 * Lets XAML attach commands to WPF elements through attached dependency properties, each backed by
 * a change callback that wires the command to a gesture: F2 or Delete key bindings, Enter or text
 * changes in a text box, a double click, Ctrl+C and Ctrl+V, or whole input binding collections.
 * The callbacks subscribe static handlers, which read the current command back from the element
 * when the gesture arrives, so replacing a command needs no re-subscription. Rename and Delete
 * keep their KeyBinding in the element's InputBindings and locate it again by command reference
 * through GetBinding, so their parameter properties can update it later. A per-type cache of
 * compiled delegates lets a parameter change refresh a command's enabled state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Linq.Expressions;
using Obrivan.Utils;
using Obrivan.Core;

namespace Obrivan.Controls.AttachedProperties
{
    public static class Command
    {
        #region Parameter

        /// <summary>
        /// Mirrors its value into the CommandParameter of a ButtonBase or MenuItem, then asks the
        /// command to re-evaluate CanExecute.
        /// </summary>
        public static readonly DependencyProperty ParameterProperty =
            DependencyProperty.RegisterAttached("Parameter", typeof(object), typeof(Command),
                new UIPropertyMetadata(CommandParameterChanged));

        public static object GetParameter(DependencyObject obj)
        {
            return obj.CheckedGetValue(ParameterProperty);
        }

        public static void SetParameter(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(ParameterProperty, value);
        }

        //Update command when the parameter changed on a button or a memu item
        public static void CommandParameterChanged(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            ICommand command;
            bool changed;
            var btn = dependencyObject as ButtonBase;
            if (btn != null)
            {
                // Compared by reference on object, so a new boxed value equal to the old one (for
                // example 5 replaced by another boxed 5) still counts as a change.
                changed = btn.CommandParameter != e.NewValue;
                btn.CommandParameter = e.NewValue;
                command = btn.Command;
            }
            else
            {
                // Any element that is not a ButtonBase is handled as a MenuItem.
                var item = dependencyObject.SafeCast<MenuItem>(ParameterProperty);
                changed = item.CommandParameter != e.NewValue;
                item.CommandParameter = e.NewValue;
                command = item.Command;
            }

            // Nothing is requeried when no command is set yet or when the same instance was set
            // again.
            if (command == null || !changed)
                return;
            // Commands exposing their own RaiseCanExecuteChanged notify only their listeners; all
            // others fall back to a global requery, which makes WPF re-check every command.
            var raise = GetRaiseCanExecuteChanged(command);
            if (raise == null)
                CommandManager.InvalidateRequerySuggested();
            else
                raise(command);
        }

        /// <summary>
        /// Keyed by the command's runtime type; a null value records that the type has no
        /// RaiseCanExecuteChanged, so reflection runs once per type either way.
        /// </summary>
        private static readonly Dictionary<Type, Action<ICommand>> CachedDelegates =
            new Dictionary<Type, Action<ICommand>>();

        private static Action<ICommand> GetRaiseCanExecuteChanged(ICommand cmd)
        {
            Action<ICommand> action;
            var t = cmd.GetType();
            if (!CachedDelegates.TryGetValue(t, out action))
            {
                // Finds a public instance or static method by name only; if several overloads
                // share the name, Type.GetMethod throws AmbiguousMatchException.
                var m = t.GetMethod("RaiseCanExecuteChanged");
                if (m == null)
                    CachedDelegates.Add(t, null);
                else
                {
                    var p = System.Linq.Expressions.Expression.Parameter(typeof(ICommand), "p");
                    // Builds p => ((T)p).RaiseCanExecuteChanged() for the concrete type T, so
                    // later calls skip reflection; Expression.Call here passes no arguments, so it
                    // needs a parameterless method.
                    var exp = System.Linq.Expressions.Expression.Lambda<Action<ICommand>>(System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(p, t), m), p);
                    action = exp.Compile();
                    CachedDelegates.Add(t, action);
                }
            }
            return action;
        }

        #endregion

        #region Search

        public static readonly DependencyProperty SearchProperty =
            DependencyProperty.RegisterAttached("Search", typeof(ICommand), typeof(Command),
                new UIPropertyMetadata(SearchChanged));

        public static ICommand GetSearch(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(SearchProperty);
        }

        public static void SetSearch(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(SearchProperty, value);
        }

        /// <summary>
        /// Turns a TextBox into a live search field: each text change runs the command with the
        /// current text, and Enter runs it again.
        /// </summary>
        public static void SearchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var txt = d.SafeCast<System.Windows.Controls.TextBox>(SearchProperty);
            var cmd = e.NewValue as ICommand;
            // The old command's handlers go first, so a replaced command neither runs twice nor
            // keeps setting the box's read-only state.
            var oldCmd = e.OldValue as ICommand;
            if (oldCmd != null)
                oldCmd.CanExecuteChanged -= (EventHandler)txt.GetValue(SearchCanExecuteHandlerProperty);
            // The handlers are static methods, so removing them before adding keeps a single
            // subscription however often the command is replaced.
            txt.TextChanged -= txt_TextChanged;
            txt.KeyDown -= txt_KeyDown;
            if (cmd != null)
            {
                // Keeps the box read-only while the command cannot run on the current text. The
                // handler is stored on the text box so that it can be removed again.
                EventHandler handler = delegate { txt.IsReadOnly = !cmd.CanExecute(txt.Text); };
                txt.SetValue(SearchCanExecuteHandlerProperty, handler);
                cmd.CanExecuteChanged += handler;
                // Sets the initial read-only state immediately, since CanExecuteChanged may not
                // fire until the command's state changes.
                txt.IsReadOnly = !cmd.CanExecute(txt.Text);
                txt.TextChanged += txt_TextChanged;
                txt.KeyDown += txt_KeyDown;
            }
        }

        /// <summary>
        /// Private per-text-box slot holding the CanExecuteChanged handler of the current search
        /// command, the only reference that allows unsubscribing it later.
        /// </summary>
        private static readonly DependencyProperty SearchCanExecuteHandlerProperty =
            DependencyProperty.RegisterAttached("SearchCanExecuteHandler", typeof(EventHandler), typeof(Command));

        /// <summary>
        /// Enter repeats the search even when the text has not changed; marking the key handled
        /// keeps it from reaching other handlers.
        /// </summary>
        static void txt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            // Passes null event args; txt_TextChanged does not use them.
            txt_TextChanged(sender, null);
            e.Handled = true;
        }

        static void txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txt = sender.SafeCast<System.Windows.Controls.TextBox>("Textbox handler must be registered on a text box");
            // Reads the command at event time, so it always runs the one currently attached,
            // without checking CanExecute first.
            var cmd = GetSearch(txt);
            if (cmd != null)
                cmd.Execute(txt.Text);
        }

        #endregion Search

        #region Rename

        public static readonly DependencyProperty RenameProperty =
            DependencyProperty.RegisterAttached("Rename", typeof(ICommand), typeof(Command),
                new UIPropertyMetadata(RenameCommandChanged));

        public static ICommand GetRename(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(RenameProperty);
        }

        public static void SetRename(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(RenameProperty, value);
        }

        /// <summary>
        /// Binds F2 on the element to the command; the old command's binding is removed first so
        /// that F2 never maps to two commands.
        /// </summary>
        public static void RenameCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newCmd = e.NewValue as ICommand;
            var oldCmd = e.OldValue as ICommand;
            var uiElement = d.SafeCast<UIElement>(RenameProperty);
            var oldBinding = GetBinding(uiElement, oldCmd);
            if (oldBinding != null)
                uiElement.InputBindings.Remove(oldBinding);
            if (newCmd != null)
                uiElement.InputBindings.Add(new KeyBinding(newCmd, new KeyGesture(Key.F2))
                {
                    CommandParameter = GetRenameParameter(d)
                });
        }

        public static object GetRenameParameter(DependencyObject obj)
        {
            return obj.CheckedGetValue(RenameParameterProperty);
        }

        public static void SetRenameParameter(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(RenameParameterProperty, value);
        }

        public static readonly DependencyProperty RenameParameterProperty =
            DependencyProperty.RegisterAttached("RenameParameter", typeof(object), typeof(Command),
                new UIPropertyMetadata(RenameParameterChanged));

        /// <summary>
        /// Keeps the F2 binding's parameter current. If the parameter is set before the command, no
        /// binding exists yet and nothing happens here, but RenameCommandChanged later picks the
        /// value up.
        /// </summary>
        public static void RenameParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;
            if (uiElement == null)
                return;
            var cmd = GetRename(d);
            var binding = GetBinding(uiElement, cmd);
            if (binding != null)
                binding.CommandParameter = e.NewValue;
        }

        #endregion Rename

        #region Delete

        public static readonly DependencyProperty DeleteProperty =
            DependencyProperty.RegisterAttached("Delete", typeof(ICommand), typeof(Command),
                new UIPropertyMetadata(DeleteCommandChanged));

        public static ICommand GetDelete(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(DeleteProperty);
        }

        public static void SetDelete(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(DeleteProperty, value);
        }

        /// <summary>
        /// Same scheme as Rename, bound to the Delete key.
        /// </summary>
        public static void DeleteCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newCmd = e.NewValue as ICommand;
            var oldCmd = e.OldValue as ICommand;
            var uiElement = d.SafeCast<UIElement>(DeleteProperty);
            var oldBinding = GetBinding(uiElement, oldCmd);
            if (oldBinding != null)
                uiElement.InputBindings.Remove(oldBinding);
            if (newCmd != null)
                uiElement.InputBindings.Add(new KeyBinding(newCmd, new KeyGesture(Key.Delete))
                {
                    CommandParameter = GetDeleteParameter(d)
                });
        }

        public static object GetDeleteParameter(DependencyObject obj)
        {
            return obj.CheckedGetValue(DeleteParameterProperty);
        }

        public static void SetDeleteParameter(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(DeleteParameterProperty, value);
        }

        public static readonly DependencyProperty DeleteParameterProperty =
            DependencyProperty.RegisterAttached("DeleteParameter", typeof(object), typeof(Command),
                new UIPropertyMetadata(DeleteParamterChanged));

        /// <summary>
        /// Updates the Delete key binding's parameter; when no Delete command is set yet,
        /// GetBinding returns null and the value is only read when the command arrives.
        /// </summary>
        public static void DeleteParamterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;
            if (uiElement == null)
                return;
            var cmd = GetDelete(d);
            var binding = GetBinding(uiElement, cmd);
            if (binding != null)
                binding.CommandParameter = e.NewValue;
        }

        #endregion Delete

        #region DoubleClick

        public static readonly DependencyProperty DoubleClickProperty =
            DependencyProperty.RegisterAttached("DoubleClick", typeof(ICommand), typeof(Command),
                new UIPropertyMetadata(DoubleClickChanged));

        public static ICommand GetDoubleClick(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(DoubleClickProperty);
        }

        public static void SetDoubleClick(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(DoubleClickProperty, value);
        }

        /// <summary>
        /// Registers with handledEventsToo set to true so that a double click still reaches this
        /// handler after a child control has marked the mouse-down handled.
        /// </summary>
        public static void DoubleClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = d as UIElement;
            var newCmd = e.NewValue as ICommand;
            if (uiElement == null) return;
            // Removing first keeps one subscription per element when the command is replaced; a
            // null command leaves the element with no handler.
            uiElement.MouseLeftButtonDown -= MouseLeftButtonDown;
            if (newCmd != null)
                uiElement.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(MouseLeftButtonDown), true);
        }

        static void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount is 2 only on the second press of a double click, so single clicks pass
            // through untouched.
            if (e.ClickCount == 2)
            {
                var uiElement = sender as UIElement;
                // A double click whose source sits inside a button is ignored, so double-clicking
                // a button in a row does not also run the row's command.
                var bb = UIUtils.GetParent(e.OriginalSource as DependencyObject, null, typeof(ButtonBase));
                if (bb != null)
                    return; //Avoid invalid commands
                var cmd = GetDoubleClick(uiElement);
                var param = GetDoubleClickParameter(uiElement);
                // The command and parameter are read from the element at click time, so later
                // changes to either apply without re-registering.
                if (cmd != null && cmd.CanExecute(param))
                    cmd.Execute(param);
            }
        }

        public static object GetDoubleClickParameter(DependencyObject obj)
        {
            return obj.CheckedGetValue(DoubleClickParameterProperty);
        }

        public static void SetDoubleClickParameter(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(DoubleClickParameterProperty, value);
        }

        public static readonly DependencyProperty DoubleClickParameterProperty =
            DependencyProperty.RegisterAttached("DoubleClickParameter", typeof(object), typeof(Command),
                new UIPropertyMetadata(null));

        #endregion DoubleClick

        #region InputBindings

        public static readonly DependencyProperty InputBindingsProperty =
            DependencyProperty.RegisterAttached("InputBindings", typeof(InputBindingCollection),
                typeof(Command), new FrameworkPropertyMetadata(InputBindingChanged));

        /// <summary>
        /// Replaces the element's whole InputBindings with the given collection; the Clear also
        /// drops KeyBindings added by Rename or Delete, so setting this after them removes their F2
        /// or Delete gestures.
        /// </summary>
        public static void InputBindingChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var element = sender as UIElement;
            if (element == null) return;
            element.InputBindings.Clear();
            if (e.NewValue != null)
                element.InputBindings.AddRange((InputBindingCollection)e.NewValue);
        }

        public static InputBindingCollection GetInputBindings(UIElement element)
        {
            return (InputBindingCollection)element.CheckedGetValue(InputBindingsProperty);
        }

        public static void SetInputBindings(UIElement element, InputBindingCollection inputBindings)
        {
            element.CheckedSetValue(InputBindingsProperty, inputBindings);
        }

        #endregion InputBindings

        #region PreviewInputBindings

        public static readonly DependencyProperty PreviewInputBindingsProperty =
            DependencyProperty.RegisterAttached("PreviewInputBindings", typeof(InputBindingCollection),
                typeof(Command), new FrameworkPropertyMetadata(PreviewInputBindingChanged));

        /// <summary>
        /// Adds the bindings to the element and also runs them from PreviewKeyDown and
        /// PreviewMouseDown, so they fire during tunnelling, before child controls can consume the
        /// input.
        /// </summary>
        public static void PreviewInputBindingChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            UIElement element;
            element = sender as UIElement;
            if (element == null)
                return;
            var inputBindings = e.NewValue as InputBindingCollection;
            // A null value returns at once and leaves earlier bindings and handlers in place.
            if (inputBindings == null)
                return;
            element.InputBindings.AddRange((InputBindingCollection)e.NewValue);
            // Each lambda captures this particular collection, so the handler acts on the bindings
            // that were set at this point.
            element.PreviewKeyDown += (s, ee) => OnInputGesture(inputBindings, ee, s);
            element.PreviewMouseDown += (s, ee) => OnInputGesture(inputBindings, ee, s);
        }

        /// <summary>
        /// Input originating from these exact types skips the preview bindings, so typing in a
        /// TextBox is not hijacked; matching uses the exact runtime type, so a subclass of TextBox
        /// needs its own registration.
        /// </summary>
        private static readonly HashSet<Type> PreviewInputBindingsExceptedSource 
            = new HashSet<Type> { typeof(System.Windows.Controls.TextBox) };

        public static void RegisterExceptedPreviewInputBindingsSource(Type t)
        {
            PreviewInputBindingsExceptedSource.Add(t);
        }

        static void OnInputGesture(InputBindingCollection inputBindings, InputEventArgs ee, object source)
        {
            // Only bindings with a command, a matching gesture and an executable command take
            // part.
            if(!PreviewInputBindingsExceptedSource.Contains(ee.OriginalSource.GetType()))
                inputBindings.OfType<InputBinding>()
                    .Where(i => i.Command != null)
                    .Where(i => i.Gesture.Matches(source, ee))
                    .Where(i => i.Command.CanExecute(i.CommandParameter))
                    .ForEach(i =>
                        {
                            // Only the first qualifying binding executes, and only when the event
                            // was not already handled; any qualifying binding marks it handled,
                            // which also stops the normal bubbling InputBindings from running it a
                            // second time.
                            if (!ee.Handled)
                                i.Command.Execute(i.CommandParameter);
                            ee.Handled = true;
                        });
        }

        public static InputBindingCollection GetPreviewInputBindings(UIElement element)
        {
            return (InputBindingCollection)element.CheckedGetValue(PreviewInputBindingsProperty);
        }

        public static void SetPreviewInputBindings(UIElement element, InputBindingCollection PreviewInputBindings)
        {
            element.CheckedSetValue(PreviewInputBindingsProperty, PreviewInputBindings);
        }

        #endregion PreviewInputBindings

        #region Copy

        public static readonly DependencyProperty CopyProperty =
            DependencyProperty.RegisterAttached("Copy", typeof(ICommand), typeof(Command),
                                                new UIPropertyMetadata((object)null, CopyChanged));

        public static ICommand GetCopy(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(CopyProperty);
        }

        public static void SetCopy(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(CopyProperty, value);
        }

        /// <summary>
        /// Only FrameworkElements are wired; for any other object the property is stored without
        /// effect.
        /// </summary>
        public static void CopyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as System.Windows.FrameworkElement;
            if (ctrl == null) return;
            // When one command replaces another, the handler is removed and added again, leaving
            // exactly one subscription; a null new value leaves none.
            if (e.OldValue != null)
            {
                ctrl.KeyDown -= copy_KeyDown;
            }

            if (e.NewValue != null)
            {
                ctrl.KeyDown += copy_KeyDown;
            }
        }

        static void copy_KeyDown(object sender, KeyEventArgs e)
        {
            var cmd = GetCopy(sender as DependencyObject);
            // Modifiers must be exactly Control, so Ctrl+Shift+C does not trigger; the command
            // runs with a null parameter and without a CanExecute check.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && cmd != null)
            {
                cmd.Execute(null);
            }
        }

        #endregion Copy

        #region Paste

        public static readonly DependencyProperty PasteProperty =
            DependencyProperty.RegisterAttached("Paste", typeof(ICommand), typeof(Command),
                                                new UIPropertyMetadata((object)null, PasteChanged));

        public static ICommand GetPaste(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(PasteProperty);
        }

        public static void SetPaste(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(PasteProperty, value);
        }

        public static void PasteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as System.Windows.FrameworkElement;
            if (ctrl == null) return;
            if (e.OldValue != null)
            {
                ctrl.KeyDown -= Paste_KeyDown;
            }

            if (e.NewValue != null)
            {
                ctrl.KeyDown += Paste_KeyDown;
            }
        }

        static void Paste_KeyDown(object sender, KeyEventArgs e)
        {
            var cmd = GetPaste(sender as DependencyObject);
            // Same rule as copy: exactly Control plus V, null parameter, no CanExecute check.
            if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && cmd != null)
            {
                cmd.Execute(null);
            }
        }

        #endregion Paste

        #region Generic

        /// <summary>
        /// Plain storage with no change callback, read and written with GetValue and SetValue
        /// directly; nothing here executes it.
        /// </summary>
        public static readonly DependencyProperty GenericProperty =
            DependencyProperty.RegisterAttached("Generic", typeof(ICommand), typeof(Command),
                                                new UIPropertyMetadata(null));

        public static ICommand GetGeneric(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(GenericProperty);
        }

        public static void SetGeneric(DependencyObject obj, ICommand value)
        {
            obj.SetValue(GenericProperty, value);
        }

        public static readonly DependencyProperty GenericParameterProperty =
            DependencyProperty.RegisterAttached("GenericParameter", typeof(object), typeof(Command),
                                                new UIPropertyMetadata(null));

        public static object GetGenericParameter(DependencyObject obj)
        {
            return obj.GetValue(GenericParameterProperty);
        }

        public static void SetGenericParameter(DependencyObject obj, object value)
        {
            obj.SetValue(GenericParameterProperty, value);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns the first KeyBinding whose command is the same instance as cmd, or null for a
        /// null command; if the same command was also bound another way, that binding may be the
        /// one found.
        /// </summary>
        private static KeyBinding GetBinding(UIElement uiElement, ICommand cmd)
        {
            if (cmd == null) return null;
            return uiElement.InputBindings.OfType<KeyBinding>().FirstOrDefault(kb => kb.Command == cmd);
        }

        #endregion
    }
}
