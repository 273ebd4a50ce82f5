using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Composite.Events;

namespace Obrivan.CAL.Services
{
    /// <summary>
    /// Stands between an event and a handler of another shape. The event holds the proxy only
    /// weakly, so each proxy is kept alive for as long as its real handler's target lives (static
    /// handlers for good).
    /// </summary>
    public class HandlerProxy
    {
        private static readonly ConditionalWeakTable<object, List<HandlerProxy>> proxiesByTarget = new ConditionalWeakTable<object, List<HandlerProxy>>();
        private static readonly List<HandlerProxy> staticProxies = new List<HandlerProxy>();

        public HandlerProxy(DelegateReference realHandler)
        {
            RealHandler = realHandler;
            var real = realHandler.Target;
            var list = real == null ? null : real.Target == null ? staticProxies : proxiesByTarget.GetOrCreateValue(real.Target);
            if (list != null)
            {
                lock (list)
                {
                    list.Add(this);
                }
            }
        }

        public DelegateReference RealHandler { get; private set; }

        /// <summary>
        /// Calls the parameterless real handler and drops the payload.
        /// </summary>
        public void Handler<T>(T payload)
        {
            var real = (Action)RealHandler.Target;
            if (real != null)
                real();
        }

        /// <summary>
        /// Calls the real handler with the payload cast to TDestination.
        /// </summary>
        public void HandlerWithConversion<TSource, TDestination>(TSource payload)
        {
            var real = (Action<TDestination>)RealHandler.Target;
            if (real != null)
                real((TDestination)(object)payload);
        }
    }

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
