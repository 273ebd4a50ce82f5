/*
 * Metadata that, when its owner is registered, adds to a predefined DongoureSet an action that
 * sets a named global parameter to a fixed value. The action ignores the owner, and every
 * container is accepted.
 */
using System;
using System.Linq.Expressions;
using Obrivan.Utils;

using Unity;

namespace Obrivan.UIComposition.UIConfiguration
{
    public class PredefinedDongoureParameter : IDefinitionMetadata
    {
        public bool SupportsMultiple
        {
            get { return true; }
        }

        public void OwnerRegistered(IUnityContainer container, object newOwner)
        {
            container.AssertParameterNotNull("container").Resolve<UIConfigurator>().AddActionToDongoureSet(DongoureSetCode, CreateAction(newOwner));
        }

        public static PredefinedDongoureParameter New<TInterface, TPropType>(object feature, Expression<Func<TInterface, TPropType>> property, TPropType value)
        {
            var propInfo = property.GetPropertyInfo();
            // The name is the reflected type's simple assembly-qualified name, a dot, then the
            // property name; for x => x.Width on IFoo it is IFoo's qualified name followed by
            // ".Width".
            var propFullName = propInfo.ReflectedType.GetSimpleAssemblyQualifiedName() + "." + propInfo.Name;
            return new PredefinedDongoureParameter
                       {
                           DongoureSetCode = feature,
                           ParameterName = propFullName,
                           ParameterValue = value,
                       };
        }

        /// <summary>
        /// Each call builds a new SetGlobalParameterValue, so each registered owner adds its own
        /// action object to the set.
        /// </summary>
        protected virtual IUIConfigAction CreateAction(object owner)
        {
            var result = new SetGlobalParameterValue
                             {
                                 Value = ParameterValue,
                                 ParameterName = ParameterName,
                             };
            return result;
        }

        public void Overridden(IUnityContainer container, object oldOwner)
        {
        }

        public bool IsContainerSupported(object container)
        {
            return true;
        }

        public object DongoureSetCode { get; set; }

        public string ParameterName { get; set; }

        public object ParameterValue { get; set; }

        #region ICloneable Members

        public object Clone()
        {
            return this.CloneByProperties<PredefinedDongoureParameter>();
        }

        #endregion ICloneable Members
    }
}
