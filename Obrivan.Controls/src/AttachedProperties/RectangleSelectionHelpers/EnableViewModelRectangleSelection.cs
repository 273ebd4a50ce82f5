/*
 * Turns a finished rectangle selection into view-model selection changes. OnChanged subscribes
 * OnRectangleSelectionCompleted when the attached value becomes true. That handler groups the
 * selected elements' ViewModelItem data contexts by ViewModelOwner and rewrites each owner's
 * SelectedItems.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;
using System.Linq;
using Obrivan.Controls.AttachedProperties.Helpers;
using System.Collections.Generic;

namespace Obrivan.Controls.AttachedProperties.RectangleSelectionHelpers {
  class EnableViewModelRectangleSelection: PropertyHelpersBase<UIElement>
  {
    public static void OnChanged(DependencyObject o,DependencyPropertyChangedEventArgs args)
    {
      // Removing first keeps at most one subscription when true is set repeatedly, and leaves none
      // when the value becomes anything else.
      RectangleSelection.RemoveSelectionCompletedHandler(o, OnRectangleSelectionCompleted);
      if (true.Equals(args.NewValue))
      {
        RectangleSelection.AddSelectionCompletedHandler(o,OnRectangleSelectionCompleted);
      }
    }

    public static void OnRectangleSelectionCompleted(object sender,RectangleSelectionEventArgs args) 
    {
      var groups = args.SelectedItems.Select(ui => new { ui, vmi = ui.DataContext as ViewModelItem })
        .GroupBy(a=>a.vmi.ViewModelOwner, a=>a.vmi);
      groups.ForEach(g => {
        using (g.Key.UpdatingSelection.BeginValueScope(true)) {
          // Without either Ctrl key the owner's selection is replaced; with Ctrl held the
          // selectable items are added to what is already selected.
          if (!Keyboard.PrimaryDevice.IsKeyDown(Key.LeftCtrl) && !Keyboard.PrimaryDevice.IsKeyDown(Key.RightCtrl))
            g.Key.SelectedItems.Clear();
          ((System.Collections.Generic.IEnumerable<ViewModelItem>)g)
            .Where(a => a.IsSelectable).ForEach(g.Key.SelectedItems.Add);
        }
      
      });
    }


  }
}
