using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obrivan.UIComposition.Commanding;
using Obrivan.UIComposition.Paneling.Definitions;

namespace Obrivan.UIComposition.ToolBars
{
    /// <summary>
    /// A toolbar button running Command. Content is shown as given, except a ButtonContent, which
    /// is shown as its state's image and its name; Style is the key of a style.
    /// </summary>
    public class ToolBarButtonDefinition : ToolBarElementDefinition
    {
        /// <summary>
        /// Shared by all buttons and incremented atomically, so names run ToolBarButton1,
        /// ToolBarButton2 and so on without repeats across threads.
        /// </summary>
        private static int lastId;
        private readonly string uniqueName;

        public ToolBarButtonDefinition()
            : base(null, null, null, null)
        {
            uniqueName = "ToolBarButton" + Interlocked.Increment(ref lastId);
        }

        public IManagedCommand Command { get; set; }

        public object Content { get; set; }

        public object Style { get; set; }

        public object ToolTip { get; set; }

        /// <summary>
        /// A button has no view model type to be named by, so each one has its own name.
        /// </summary>
        public override string UniqueName
        {
            get { return uniqueName; }
        }

        public override object CreateToolBarItem(IUIElementManager manager, out UIElementRuntimeInfo runtimeInfo)
        {
            // A button has no runtime info.
            runtimeInfo = null;
            var button = new Button { Command = Command, ToolTip = ToolTip };
            if (Style != null)
                button.SetResourceReference(FrameworkElement.StyleProperty, Style);

            var buttonContent = Content as ButtonContent;
            button.Content = buttonContent == null ? Content : CreateContent(button, buttonContent);
            return button;
        }

        private static object CreateContent(Button button, ButtonContent content)
        {
            var image = new Image { Stretch = Stretch.None };
            // The icon follows the state in this order of priority: disabled, pressed, mouse over,
            // normal. A state with no icon falls back to Icon, so a button with only Icon shows it
            // in every state.
            Action update = () => image.Source =
                LoadImage(!button.IsEnabled ? content.OffIcon
                          : button.IsPressed ? content.PressedIcon
                          : button.IsMouseOver ? content.OverIcon
                          : content.Icon) ?? LoadImage(content.Icon);
            update();
            button.IsEnabledChanged += (s, e) => update();
            button.MouseEnter += (s, e) => update();
            button.MouseLeave += (s, e) => update();
            // IsPressed has no changed event, so the property descriptor reports its changes.
            DependencyPropertyDescriptor.FromProperty(Button.IsPressedProperty, typeof(Button))
                .AddValueChanged(button, (s, e) => update());

            // Without a name, only the image is shown.
            if (string.IsNullOrEmpty(content.Name))
                return image;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(image);
            panel.Children.Add(new TextBlock { Text = content.Name, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }

        private static ImageSource LoadImage(string path)
        {
            // An empty path gives no image. Each call makes a new BitmapImage, so every state
            // change loads the icon again.
            return string.IsNullOrEmpty(path) ? null : new BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute));
        }
    }
}
