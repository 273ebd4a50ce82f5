using System.Windows;
using System.Windows.Markup;
using System.Windows.Data;
using System;
using System.Collections.Generic;
using Obrivan.Utils;
using System.Linq;

namespace Obrivan.UIComposition.Resources
{
    /// <summary>
    /// A specialized markup extension for consuming localization 
    /// system resources either through a binding or simple assignment.
    /// </summary>
    public class ResExtension : MarkupExtension, IUIResourceWatcher
    {
        public static readonly DependencyProperty PathProperty = DependencyProperty.RegisterAttached("Path", typeof(string), typeof(ResExtension), new PropertyMetadata(null, (s, e) =>
        {
            // A Path change only re-resolves objects that already carry a client. Objects without
            // one are ignored.
            var client = s.GetValue(ResClientProperty) as IResClient;
            if (client != null)
            {
                client.UpdateValue();
            }
        }));

        /// <summary>
        /// This links a target object to its client so that a later Path change can reach it.
        /// </summary>
        internal static readonly DependencyProperty ResClientProperty = DependencyProperty.RegisterAttached("ResClient", typeof(IResClient), typeof(ResExtension), new PropertyMetadata());

        public static string GetPath(DependencyObject obj)
        {
            return (string)obj.CheckedGetValue(PathProperty);
        }


        public static void SetPath(DependencyObject obj, string value)
        {
            obj.CheckedSetValue(PathProperty, value);
        }

        /// <summary>
        /// Creates a new uninitialized resource extension. 
        /// </summary>
        public ResExtension()
        {
            TargetClients = new List<IResClient>();
        }

        /// <summary>
        /// Creates a new resource extension with path and category
        /// preinitialized.
        /// </summary>
        /// <param name="category">Sets the Category property.</param>
        /// <param name="path">Sets the Path property</param>
        public ResExtension(string category, string path)
            : this()
        {
            Path = path;
            Category = category;
        }

        /// <summary>
        /// Creates a new resource extension with the category
        /// preinitialized.
        /// </summary>
        /// <param name="category">Sets the Category property.</param>
        public ResExtension(string category)
            : this()
        {
            Category = category;
        }

        /// <summary>
        /// Returns the category to resolve resource requests with.
        /// </summary>
        [ConstructorArgument("category")]
        public string Category { get; set; }

        /// <summary>
        /// Returns the resource key path to resolve resource requests with.
        /// </summary>
        [ConstructorArgument("path")]
        public string Path { get; set; }

        /// <summary>
        /// Returns the format parameter fed to the resource request
        /// </summary>
        public string Parameter { get; set; }

        /// <summary>
        /// Returns the dependency property this resource extension
        /// instance wants to set the value for.
        /// </summary>
        public object TargetProperty { get; set; }

        /// <summary>
        /// Gets the list of clients that reference this instance of the markup
        /// extension.
        /// </summary>
        public IList<IResClient> TargetClients
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates all target properties assigned with this instance of the markup extension.
        /// </summary>
        public void UpdateAllValues()
        {
            var deadRefs = 0;
            TargetClients.ForEach(a =>
            {
                // Clients whose target is gone are skipped but counted, so they are never updated.
                if (!a.IsAlive)
                {
                    deadRefs++;
                    return;
                }

                a.UpdateValue();
            });

            // Dead clients are only dropped once they exceed a quarter of the list, e.g. with 12
            // clients, 3 dead keeps the list and 4 dead rebuilds it with 8. The rebuild happens
            // after the loop, so the list is never replaced while it is being walked.
            if (deadRefs > TargetClients.Count * 0.25)
            {
                TargetClients = TargetClients.Where(a => a.IsAlive).ToList();
            }
        }

        /// <summary>
        /// Does operations necessary to support the setter's insertion of
        /// localization outputs.
        /// </summary>
        /// <returns>The property value to assign to the representing property.</returns>
        private object SetupForSetter(IProvideValueTarget target)
        {
            // We cannot do anything with the BindingExpression because
            // it is only available inside the provideValue at runtime. 
            // So we return what we were intended to return so people
            // can bind to the UI property
            var setter = target.TargetObject as Setter;
            // The caller has already checked that the target is a Setter, so the cast cannot yield
            // null here.
            TargetProperty = setter.Property;

            if (TargetProperty != null
                && setter.Property.PropertyType != typeof(object))
            {
                throw new InvalidOperationException(ErrorMessages.ResExtensionUnsupportedInSetterOfTypeObject);
            }

            // The reason why we return the extension instead of the binding is because
            // we want to keep the extension, since it's the knowledgeable parent that must
            // be able to update all the bindings. If we return the binding, the extension itself
            // gets discarded, leaving the binding dangling, and we can no longer update the
            // value manually.
            return this;
        }

        private object SetupForFrameworkElement(IProvideValueTarget target)
        {
            // This is null when the target is not a dependency property.
            TargetProperty = target.TargetProperty as DependencyProperty;
            FrameworkElement element = target.TargetObject as FrameworkElement;
            var client = new FrameworkElementClient(this, element);
            TargetClients.Add(client);
            return client.ProvideValue();
        }

        /// <summary>
        /// Handles the markup extension being provided by the parser.
        /// </summary>
        /// <param name="serviceProvider">The service provider for this markup extension.</param>
        /// <returns>A binding expression that can be used as a value for a dependency property.</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            serviceProvider = serviceProvider.AssertParameterNotNull("serviceProvider");

            System.Windows.Markup.IProvideValueTarget target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            var targetObj = target.TargetObject;

            // support for 4.0xaml
            if (targetObj.GetType().FullName == "System.Windows.SharedDp")
            {
                return this;
            }
            else if (targetObj is Setter)
            {
                return SetupForSetter(target);
            }
            else if (targetObj is FrameworkElement)
            {
                return SetupForFrameworkElement(target);
            }

            // Any target that is neither a setter nor a FrameworkElement falls through to a
            // generic client. It is registered so that language changes still update it.
            var client = new GenericObjectClient(this, targetObj);
            TargetClients.Add(client);
            return client.ProvideValue();
        }

        /// <summary>
        /// On each resource change, every live client re-reads its value and dead clients may be
        /// pruned.
        /// </summary>
        public void OnResourceChanged()
        {
            UpdateAllValues();
        }
    }
}
