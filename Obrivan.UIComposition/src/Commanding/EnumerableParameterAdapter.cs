using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// This class offers specialized adapter for transforming a source parameter to an enumerable destination.
    /// Source parameter is converted to an enumerable, and then in this enumerable the elements, which are asssignable
    /// to the destination command's enumerable item are searched. Items are then converted to typed enumerable and sent
    /// to the destination command.
    /// </summary>
    /// <typeparam name="TSource">Type if the source parameter</typeparam>
    /// <typeparam name="TDestinationEnumerableItem">Type of the enum item of the destination command.</typeparam>
    public class EnumerableParameterAdapter<TSource, TDestinationEnumerableItem> : IParameterAdapter
    {
        #region Properties
        public int Priority
        {
            get; set;
        }

        public Func<TSource, IEnumerable<TDestinationEnumerableItem>> ConvertHandler 
        { 
            get; set; 
        }

        public Func<TSource,bool> CanConvertHandler 
        { 
            get; set; 
        }

        public Func<IManagedCommand, bool> IsCompatibleHandler
        {
            get; set; 
        }
        #endregion

        #region IParameterAdapter Members

        /// <summary>
        /// Determines whether the specified CMD is compatible.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <returns>
        ///   <c>true</c> if compatible with specified CMD; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCompatible(IManagedCommand cmd)
        {
            Type cmdType = cmd.AssertParameterNotNull("cmd").GetType();
            // Only these three generic command kinds are matched by exact definition; subclasses
            // closing them are rejected because their own generic definition differs.
            if (!cmdType.IsGenericType || (cmdType.GetGenericTypeDefinition() != typeof(ManagedCommand<>) && 
                cmdType.GetGenericTypeDefinition() != typeof(StatefulManagedCommand<>) && 
                cmdType.GetGenericTypeDefinition() != typeof(ComplexManagedCommand<>)))
            {
                return false;
            }
            Type cmdParam = cmdType.GetGenericArguments().First();
            // The command parameter must be exactly IEnumerable<T>; List<T> or array parameters
            // are not accepted.
            if (!cmdParam.IsGenericType || cmdParam.GetGenericTypeDefinition() != typeof(IEnumerable<>))
            {
                return false;
            }
            Type enumParam = cmdParam.GetGenericArguments().First();
            // check for compatibility of destination enumerable type and command's enumerable type
            return typeof(TDestinationEnumerableItem).IsAssignableFrom(enumParam) || enumParam.IsAssignableFrom(typeof(TDestinationEnumerableItem));
        }        

        #region Enum caster stuff

        /// <summary>
        /// Caches functions used to cast to enumerable based on command type of the destination command.
        /// </summary>
        Dictionary<Type, Func<IEnumerable<TDestinationEnumerableItem>, object>> EnumCasters = new Dictionary<Type, Func<IEnumerable<TDestinationEnumerableItem>, object>>();

        /// <summary>
        /// Returns method used to cast enumerable of NakedObjects to enumerable which matches command
        /// generic argument (command with multiple patients requires IEnumerable&lt;Patient&gt;). Because cmd is
        /// a generic command that is encapsulating an complex method containing generic param such as
        /// "bool TransferPatients(IEnumerable&lt;Patient&gt; patients)", type that is needed is the type used
        /// in the enclosing type. This is determined through reflection as seen in the following code.
        /// 
        /// Compiled function is then cached for the specific command type.
        /// </summary>
        /// <param name="cmd">Command to which you're sending the params.</param>
        /// <returns>Function used to cast IEnumerable with specific arg type to valid IEnumerable for command.</returns>
        public Func<IEnumerable<TDestinationEnumerableItem>, object> GetEnumCaster(IManagedCommand cmd)
        {
            cmd.AssertParameterNotNull("cmd");

            return EnumCasters.GetValueOrCreate(cmd.GetType(), cmdType =>
            {
                // Assumes the command type has passed IsCompatible; otherwise the nested generic
                // lookups throw.
                Type cmdParamType = cmdType.GetGenericArguments().First();
                Type enumParam = cmdParamType.GetGenericArguments().First();
                ParameterExpression argExp = Expression.Parameter(typeof(IEnumerable<TDestinationEnumerableItem>));
                // OfType, not Cast, so items not of the command's item type are silently dropped
                // instead of throwing.
                MethodInfo castMethodInfo = typeof(Enumerable).GetMethod("OfType");
                MethodInfo concreteMethodInfo = castMethodInfo.MakeGenericMethod(
                    enumParam
                );
                var exp = Expression.Call(concreteMethodInfo, argExp);
                // Boxes the typed sequence as object because the command type is only known at run
                // time.
                return Expression.Lambda<Func<IEnumerable<TDestinationEnumerableItem>, object>>(exp, argExp).Compile();
            });
        }

        public bool CanConvert(IManagedCommand command, object parameter)
        {
            if (!(parameter is TSource))
                return false;
            if(!CanConvertHandler((TSource)parameter))
                return false;

            // The converted sequence is enumerated here and again at execute time, so a converter
            // with side effects runs twice per use.
            IEnumerable<TDestinationEnumerableItem> enumParams = ConvertHandler((TSource)parameter);

            IEnumerable<object> casted = ((IEnumerable)GetEnumCaster(command)(enumParams)).Cast<object>();
            // An empty result after filtering means "cannot convert", e.g. a selection containing
            // no item of the command's type disables the command.
            return casted.Any();
        }

        public object Convert(IManagedCommand cmd, object parameter)
        {
            IEnumerable<TDestinationEnumerableItem> enumParams = ConvertHandler((TSource)parameter);
            // Returns a lazy OfType sequence; filtering happens when the command enumerates it.
            return GetEnumCaster(cmd)(enumParams);
        }

        /// <summary>
        /// It happens that for example markup converter dynamically chooses which adapter to use according to <see cref="CurrentCommandingMode"/>.
        /// This adapter is then thrown away (because it's command is not used anymore) with CommandAdapter, but if an instance of the
        /// command explicitly binds to Execute event. Then the new adapter is sadly not bound to the command
        /// so never gets request to convert parameter - thus execution context is wrongly passed.
        /// 
        /// As a bypass for this ParameterAdapter offers <see cref="ConversionChanged"/> event that notifies interested
        /// commands that something interesting has happened. To notify interested party just call <see cref="RaiseConversionChanged"/>.
        /// </summary>
        public event EventHandler ConversionChanged;

        /// <summary>
        /// Raises the <see cref="ConversionChanged"/> event.
        /// </summary>
        public void RaiseConversionChanged()
        {
            if (ConversionChanged != null)
            {
                ConversionChanged(this, EventArgs.Empty);
            }
        }

        #endregion

        #endregion
    }
}
