/*
 * Sets a named value in the GlobalParametersService resolved from the container. The generic base
 * holds the name and a typed value. The object-typed class adds a factory that derives the name
 * from a property expression, and the bool and string classes fix the value type.
 */
using Unity;
using Obrivan.UIComposition.GlobalParameters;
using Obrivan.Utils;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Obrivan.UIComposition.UIConfiguration
{
    public abstract class SetGlobalParameterValue<T> : IUIConfigAction
    {
        public T Value { get; set; }

        public string ParameterName { get; set; }


        #region IUIConfigAction Members

        public void Run(Unity.IUnityContainer unityContainer)
        {
            unityContainer = unityContainer.AssertParameterNotNull("unityContainer");
            var paramService = unityContainer.Resolve<GlobalParametersService>();
            paramService.SetParameter(this.ParameterName, this.Value);
        }

        #endregion
    }

    public class SetGlobalParameterValue : SetGlobalParameterValue<object>
    {
        public static SetGlobalParameterValue New<TInterface, TPropType>(Expression<System.Func<TInterface, TPropType>> property, TPropType value)
        {
            PropertyInfo pi = ReflectionUtils.GetPropertyInfo<TInterface, TPropType>(property);
            // The name joins the property's reflected type name and the property name with a dot;
            // property Enabled reflected on T gives "<simple assembly-qualified name of
            // T>.Enabled".
            var paramName = pi.ReflectedType.GetSimpleAssemblyQualifiedName() + "." + pi.Name;
            return new SetGlobalParameterValue()
            {
                ParameterName = paramName,
                Value = value,
            };
        }
    }

    public class SetBoolGlobalParameterValue : SetGlobalParameterValue<bool>
    {
    }

    public class SetStringGlobalParameterValue : SetGlobalParameterValue<string>
    {
    }
}
