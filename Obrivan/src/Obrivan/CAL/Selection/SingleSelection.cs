/*
 * Provides selections that hold at most one value, since AllowMultipleSelection keeps its default
 * of false. Its second class takes its preview event from the event aggregator once the
 * initialization service has filled EventAggregator.
 */
using Obrivan.CAL.Services;
using Obrivan.Utils;
using Microsoft.Practices.Composite.Events;

namespace Obrivan.CAL.Selection
{
    public class SingleSelection<T> : SelectionBase<T>
    {
    }
    [CompileInit]
    public class SingleSelection<T, TPreviewEvent> : SingleSelection<T>
            where TPreviewEvent : SelectionChangingEvent<T>
    {
        [Service]
        public IEventAggregator EventAggregator { get; protected set; }
        public SingleSelection(IObjectInitializationService initSvc)
        {
            initSvc.AssertParameterNotNull("initSvc").Initialize(this);
            SelectionChangingEvent = (SelectionChangingEvent<T>)this.EventAggregator.GetEvent<TPreviewEvent>();
        }
    }
}
