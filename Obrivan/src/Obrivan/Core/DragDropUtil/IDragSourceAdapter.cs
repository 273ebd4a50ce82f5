using System;
using System.Windows;
using System.Windows.Input;

namespace Obrivan.Core.DragDropUtil
{
    /// <summary>
    /// Drag and drop as the DragDrop attached properties drive it on one control.
    /// </summary>
    public interface IDragSourceAdapter
    {
        event GiveFeedbackEventHandler GiveFeedback;
        event DragEventHandler DragEnter;
        event DragEventHandler DragOver;
        event DragEventHandler Drop;
        event MouseButtonEventHandler MouseLeftButtonDown;

        ICommand AcceptCommand { get; }
        ICommand TakeCommand { get; }
        DependencyObject Owner { get; }
        bool AllowDrop { get; set; }

        void EnableAdorner(bool isVisible, object originalSource);
        void SetDragTarget(DragDropInfo dragDropInfo, MouseEventArgs e);
        void SetDropTarget(DragDropInfo dragDropInfo, DragEventArgs e);
        void ScrollIntoView(DragEventArgs e);
        void EndDrag();
        void DragAccepted(DragDropInfo dragDropInfo, DragEventArgs e);
    }

    /// <summary>
    /// A drop command that applies to targets of TargetType and its derived types.
    /// </summary>
    public interface IDragDropCommand : ICommand
    {
        Type TargetType { get; }
    }

    [Flags]
    public enum DragDropOperation
    {
        Default = 1,
        Move = 2
    }

    /// <summary>
    /// Where the dragged data lands relative to the target item.
    /// </summary>
    public enum DropTargetLocation
    {
        Before,
        After
    }
}
