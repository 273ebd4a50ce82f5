using System;
using Microsoft.Practices.Composite.Events;

namespace Obrivan.CAL.Services
{
    /// <summary>
    /// Adapts a handler that takes TDestination to an event whose payload is TSource by converting
    /// each payload first.
    /// </summary>
    public class HandlerProxy<TSource, TDestination> : HandlerProxy
    {
        public HandlerProxy(DelegateReference realHandler, Func<TSource, TDestination> converter)
            : base(realHandler)
        {
            Converter = converter;
        }

        public Func<TSource, TDestination> Converter
        {
            get;
            set;
        }

        public void HandlerWithConversion(TSource arg)
        {
            // A null target is skipped, and Converter is then not called.
            var real = (Action<TDestination>)RealHandler.Target;
            if (real != null)
                real(Converter(arg));
        }
    }
}
