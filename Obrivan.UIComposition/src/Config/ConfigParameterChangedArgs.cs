#region Using directives

using System;
using System.Linq.Expressions;
using Obrivan.Utils;

#endregion Using directives

namespace Obrivan.UIComposition.Config
{
  /// <summary>
  /// Configuration parameter changed event argument
  /// </summary>
  /// <typeparam name="T">The configuration class for which the changed event applies</typeparam>
  public class ConfigParameterChangedArgs<T> 
  {
    /// <summary>
    /// The old value 
    /// </summary>
    public object OldValue { get; set; }

    /// <summary>
    /// The new value
    /// </summary>
    public object NewValue { get; set; }

    /// <summary>
    /// The changed property name
    /// </summary>
    public string Property { get; set; }

    /// <summary>
    /// Check wheter this attribute is changed
    /// </summary>
    /// <typeparam name="TResult">The type of the new value</typeparam>
    /// <param name="propGetter">The property getter epxression of the flag parameter</param>
    public bool Is<TResult>(Expression<Func<T, TResult>> propGetter) { return ReflectionUtils.GetPropertyName(propGetter) == Property;  }
  }
}
