/*
 * Composite presentation event whose subscribers receive SolutionChangedEventArgs payloads.
 */
using Microsoft.Practices.Composite.Presentation.Events;

namespace Obsidian.Events
{
    public class SolutionChangedEvent : CompositePresentationEvent<SolutionChangedEventArgs>
    {
    }
}
