using System;
using System.Reflection;
using System.Windows;

namespace Obrivan.UIComposition.Resources
{
    /// <summary>
    /// A target a ResExtension gives its resource to: reads the resource of the extension's Category
    /// and Path from the UIResourceManager in the resources (the application puts it there), watches
    /// it, and sets it again on the target when it changes.
    /// </summary>
    internal abstract class ResClientBase : IResClient
    {
        /// <summary>
        /// Held weakly so the client does not keep its target alive.
        /// </summary>
        private readonly WeakReference target;
        private IUIResourceProvider watchedProvider;

        protected ResClientBase(ResExtension extension, object target)
        {
            Extension = extension;
            this.target = new WeakReference(target);
        }

        protected ResExtension Extension { get; private set; }

        protected object Target
        {
            get { return target.Target; }
        }

        public bool IsAlive
        {
            get { return target.IsAlive; }
        }

        protected virtual string Path
        {
            get { return Extension.Path; }
        }

        protected abstract UIResourceManager FindResourceManager();

        protected abstract void SetValue(object value);

        public object ProvideValue()
        {
            var manager = FindResourceManager();
            var provider = manager == null ? null : manager.GetResourceProvider(Extension.Category);
            // No manager, or no provider for the category, gives null.
            if (provider == null) return null;
            // The watch is added only when the provider differs from the last one, so repeated
            // calls do not register the same watcher again.
            if (provider != watchedProvider)
            {
                // The extension is the watcher, keyed by this client's Path, which for an element
                // can be the attached Path.
                provider.AddWatcher(Path, Extension);
                watchedProvider = provider;
            }
            return provider.GetResource(Path, Extension.Parameter);
        }

        public void UpdateValue()
        {
            // Once the target is collected, updates do nothing.
            if (!IsAlive) return;
            SetValue(ProvideValue());
        }

        protected static UIResourceManager FindInApplication()
        {
            var application = Application.Current;
            return application == null ? null : application.TryFindResource(typeof(UIResourceManager)) as UIResourceManager;
        }
    }

    /// <summary>
    /// Client for a FrameworkElement target; the attached ResExtension.Path, when set on the element,
    /// takes the place of the extension's Path.
    /// </summary>
    internal class FrameworkElementClient : ResClientBase
    {
        public FrameworkElementClient(ResExtension extension, FrameworkElement element)
            : base(extension, element)
        {
            // The element holds the client through the attached property. Because the client holds
            // the element only weakly, this keeps the client alive as long as the element.
            element.SetValue(ResExtension.ResClientProperty, this);
        }

        protected override string Path
        {
            get
            {
                var element = Target as FrameworkElement;
                // The attached Path is used when set; otherwise, or once the element is gone, the
                // extension's Path is used.
                return (element == null ? null : ResExtension.GetPath(element)) ?? base.Path;
            }
        }

        protected override UIResourceManager FindResourceManager()
        {
            var element = Target as FrameworkElement;
            // The element's own resource lookup comes first, so the nearest manager wins; the
            // application is the fallback.
            return (element == null ? null : element.TryFindResource(typeof(UIResourceManager)) as UIResourceManager) ?? FindInApplication();
        }

        protected override void SetValue(object value)
        {
            var element = Target as FrameworkElement;
            var property = Extension.TargetProperty as DependencyProperty;
            if (element != null && property != null)
                element.SetValue(property, value);
        }
    }

    /// <summary>
    /// Client for any other target object; its property is set through reflection.
    /// </summary>
    internal class GenericObjectClient : ResClientBase
    {
        public GenericObjectClient(ResExtension extension, object target)
            : base(extension, target)
        {
        }

        protected override UIResourceManager FindResourceManager()
        {
            // A plain object has no resource tree, so only the application's resources are
            // searched.
            return FindInApplication();
        }

        protected override void SetValue(object value)
        {
            var target = Target;
            if (target == null) return;
            var dependencyProperty = Extension.TargetProperty as DependencyProperty;
            var dependencyObject = target as DependencyObject;
            // A dependency property is used when both sides allow it, otherwise a reflected
            // property. Any other kind of target property is left untouched.
            if (dependencyProperty != null && dependencyObject != null)
                dependencyObject.SetValue(dependencyProperty, value);
            else if (Extension.TargetProperty is PropertyInfo)
                ((PropertyInfo)Extension.TargetProperty).SetValue(target, value, null);
        }
    }
}
