/*
 * Lets a PasswordBox's text be bound through an attached Password property, kept in step in both
 * directions. Attach turns on listening to PasswordChanged, which copies the box's text into the
 * attached property. Changing the attached property writes its value back into the box. The
 * private IsUpdating flag marks writes that came from the box, so the callback does not push the
 * same text back in.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Provides access to password box's  
    /// </summary>
    public static class PasswordBox
    {
        /// <summary>
        /// No metadata options are passed, so the property does not bind two-way by default. The
        /// default value is the empty string.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password", typeof (string), typeof (PasswordBox),
                                              new FrameworkPropertyMetadata(string.Empty, OnPasswordPropertyChanged));

        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof (bool), typeof (PasswordBox),
                                              new PropertyMetadata(false, OnAttachChanged));

        /// <summary>
        /// No metadata is given, so the flag defaults to false.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordBox));

        public static string GetPassword(DependencyObject obj)
        {
            return (string)obj.CheckedGetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject obj, string value)
        {
            obj.CheckedSetValue(PasswordProperty, value);
        }

        public static void SetAttach(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(AttachProperty);
        }

        private static bool GetIsUpdating(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(IsUpdatingProperty, value);
        }


        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender.SafeCast<System.Windows.Controls.PasswordBox>(PasswordProperty);
            // The handler is removed before the write and re-added after it, so setting Password
            // below cannot re-enter OnPasswordChanged. The re-add happens whether or not Attach is
            // true.
            passwordBox.PasswordChanged -= OnPasswordChanged;

            // IsUpdating is true only while OnPasswordChanged runs, when the value already matches
            // the box's text, so the write is skipped in that case.
            if (!GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += OnPasswordChanged;
        }

        private static void OnAttachChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender.SafeCast<System.Windows.Controls.PasswordBox>(PasswordProperty);
            
            // Old and new values are unboxed as bool, which relies on the false default.
            if ((bool)e.OldValue)
            {
                passwordBox.PasswordChanged -= OnPasswordChanged;
            }

            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += OnPasswordChanged;
            }
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {

            var passwordBox = sender.SafeCast<System.Windows.Controls.PasswordBox>("OnPasswordChnaged handler must be registered on a PasswordBox");
            
            // For example, typing makes the box hold "ab". IsUpdating goes true, SetPassword
            // stores "ab", the callback sees the flag and skips writing back, and then the flag is
            // cleared.
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox,passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }
    }
}
