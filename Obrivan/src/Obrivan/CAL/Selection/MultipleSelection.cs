/*
 * Provides a selection that can hold several values at once by switching AllowMultipleSelection
 * on. Its second class also takes its preview event from the event aggregator, so subscribers can
 * inspect or cancel each change before it is published.
 */
using Microsoft.Practices.Composite.Events;
using System.Linq.Expressions;
using Obrivan.Utils;
using Obrivan.CAL.Services;

namespace Obrivan.CAL.Selection
{
    public class MultipleSelection<T>
        : SelectionBase<T>
    {
        public MultipleSelection()
        {
            AllowMultipleSelection = true;
        }
    }


    [CompileInit]
    public class MultipleSelection<T, TPreviewEvent> :
        MultipleSelection<T>
            where TPreviewEvent : SelectionChangingEvent<T>
    {
        [Service]
        public IEventAggregator EventAggregator { get; private set; }
        public MultipleSelection(IObjectInitializationService initSvc)
        {
            initSvc.AssertParameterNotNull("initSvc").Initialize(this);
            // This line relies on Initialize above having set EventAggregator. The cast is an
            // upcast that the TPreviewEvent constraint already guarantees.
            SelectionChangingEvent = (SelectionChangingEvent<T>)this.EventAggregator.GetEvent<TPreviewEvent>();
        }
    }
}
