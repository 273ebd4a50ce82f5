using System;
using System.Diagnostics;
using System.Linq;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    /// <summary>
    /// Shows DebugName in the debugger, which helps tell apart several adapters with the same type
    /// pair.
    /// </summary>
    [DebuggerDisplay("{DebugName}")]
    public class ParameterAdapter<TSource, TDestination> : IParameterAdapter
    {
        public int Priority
        {
            get; set; 
        }

        public Func<TSource,TDestination> ConvertHandler 
        { 
            get; set; 
        }

        public Func<TSource, bool> CanConvertHandler 
        { 
            get; set; 
        }

        /// <summary>
        /// Not read by IsCompatible below, so setting it does not change compatibility.
        /// </summary>
        public Func<IManagedCommand, bool> IsCompatibleHandler 
        { 
            get; set; 
        }

        public string DebugName
        {
            get ; set;
        }

        public bool CanConvert(IManagedCommand command, object parameter)
        {
            // A null parameter fails the 'is' test, so null never reaches CanConvertHandler even
            // when TSource is a reference type.
            return parameter is TSource && CanConvertHandler((TSource)parameter);
        }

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
            // Only generic managed commands are type-checked; any other command is treated as
            // compatible.
            if (CommandTypeUtils.IsManagedCommnad(cmdType))
            {
                // The argument is read from the ManagedCommand<> base itself, since the command's
                // own type may be non-generic.
                while (!cmdType.IsGenericType || cmdType.GetGenericTypeDefinition() != typeof(ManagedCommand<>))
                    cmdType = cmdType.BaseType;
                Type genArg = cmdType.GetGenericArguments().First();
                // Types are compatible in either direction, e.g. an adapter producing object fits
                // a ManagedCommand<string> and one producing string fits a ManagedCommand<object>.
                if (!genArg.IsAssignableFrom(typeof(TDestination)) && !typeof(TDestination).IsAssignableFrom(genArg))
                    return false;
            }
            return true;
        }

        public object Convert(IManagedCommand cmd, object parameter)
        {
            // Assumes CanConvert already passed; an unmatched parameter throws
            // InvalidCastException here.
            return ConvertHandler((TSource)parameter);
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
            // The handler is read twice, so a subscriber removed between the check and the call
            // can still produce a NullReferenceException.
            if (ConversionChanged != null)
            {
                ConversionChanged(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
