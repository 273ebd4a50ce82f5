/*
 * Wraps another parameter adapter and runs each incoming parameter through a converter function
 * before the wrapped adapter checks or converts it. Priority, compatibility and the
 * conversion-changed event all come from the wrapped adapter unchanged.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Commanding
{
    public class ParameterAdapterAlias : IParameterAdapter
    {
        private readonly IParameterAdapter baseAdapter;
        private readonly Func<object, object> converter;

        public ParameterAdapterAlias(IParameterAdapter baseAdapter, Func<object, object> converter)
        {
            this.baseAdapter = baseAdapter.AssertParameterNotNull("baseAdapter");
            this.converter = converter.AssertParameterNotNull("converter");
        }

        public int Priority
        {
            get { return baseAdapter.Priority; }
        }

        #region IParameterAdapter

        public bool IsCompatible(IManagedCommand cmd)
        {
            return baseAdapter.IsCompatible(cmd);
        }

        /// <summary>
        /// The converter runs here as well as in Convert, so a check followed by a conversion calls
        /// it twice.
        /// </summary>
        public bool CanConvert(IManagedCommand command, object parameter)
        {
            return baseAdapter.CanConvert(command, converter(parameter));
        }

        public object Convert(IManagedCommand cmd, object parameter)
        {
            return baseAdapter.Convert(cmd, converter(parameter));
        }

        /// <summary>
        /// Handlers are attached to the wrapped adapter itself, so RaiseConversionChanged on either
        /// object reaches the same subscribers.
        /// </summary>
        public event EventHandler ConversionChanged
        {
            add
            { baseAdapter.ConversionChanged+=value; }
            remove
            { baseAdapter.ConversionChanged -= value; }
        }

        public void RaiseConversionChanged()
        {
            baseAdapter.RaiseConversionChanged();
        }
        #endregion
    }
}
