/*
 * Shows a modal WPF dialog, built entirely in code, where the clerk ticks which packing stations
 * the order preview should display. The constructor makes one checkbox per station and offers
 * buttons to tick all, tick none, or confirm. After the dialog returns true, the caller reads
 * Chosen to get the ticked station IDs, with null meaning every station. PreviewWindowSettings
 * stores one preview window's placement, full-screen flag, layout and station selection, and its
 * StationIds follows the same null-means-all rule.
 */
using System;
using System.Collections.Generic;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>Station multi-select for the per-station order preview: the clerk
/// picks which packing stations to display.</summary>
public sealed class PreviewStationPicker : System.Windows.Window
{
    /// <summary>
    /// Keeps each station paired with its checkbox, in input order, so that Chosen can turn ticked
    /// boxes back into station IDs. With no stations, TrueForAll is true and Chosen is null. With
    /// stations but none ticked, Chosen is an empty array, which is not the same as null.
    /// </summary>
    private readonly List<(PackingStation Station, System.Windows.Controls.CheckBox Box)> _boxes = new();

    public PreviewStationPicker(IReadOnlyList<PackingStation> stations, string[]? chosen)
    {
        Title = L("PreviewPickStations");
        Width = 460;
        // The width stays fixed while the height grows with the content, so extra stations only
        // add rows.
        SizeToContent = System.Windows.SizeToContent.Height;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("PanelBrush");

        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20, 16, 20, 16) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = L("PreviewPickStations"),
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new System.Windows.Thickness(0, 0, 0, 10)
        });

        // Fills three stations per row, so seven stations take three rows.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        foreach (var station in stations)
        {
            var box = new System.Windows.Controls.CheckBox
            {
                Content = station.Name,
                IsChecked = chosen == null || System.Linq.Enumerable.Contains(chosen, station.Id),
                Margin = new System.Windows.Thickness(0, 4, 8, 4),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13
            };
            _boxes.Add((station, box));
            grid.Children.Add(box);
        }
        stack.Children.Add(grid);

        // With LastChildFill off, the confirm button keeps its natural size, docked right, while
        // the two select buttons line up on the left.
        var buttons = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0), LastChildFill = false };
        var selectAll = new System.Windows.Controls.Button { Content = L("SelectAll"), Padding = new System.Windows.Thickness(12, 5, 12, 5) };
        selectAll.Click += (_, _) => _boxes.ForEach(item => item.Box.IsChecked = true);
        var selectNone = new System.Windows.Controls.Button { Content = L("SelectNone"), Padding = new System.Windows.Thickness(12, 5, 12, 5) };
        selectNone.Click += (_, _) => _boxes.ForEach(item => item.Box.IsChecked = false);
        var ok = new System.Windows.Controls.Button
        {
            Content = L("Confirm"),
            Padding = new System.Windows.Thickness(16, 5, 16, 5),
            Margin = new System.Windows.Thickness(0),
            IsDefault = true,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("AccentBrush"),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x12, 0x06)),
            BorderThickness = new System.Windows.Thickness(0),
            FontWeight = System.Windows.FontWeights.Bold
        };
        // Setting DialogResult closes a dialog opened with ShowDialog. Closing the window any
        // other way leaves the result not true.
        ok.Click += (_, _) => { DialogResult = true; };
        System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Right);
        buttons.Children.Add(selectAll);
        buttons.Children.Add(selectNone);
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);

        Content = stack;
    }

    /// <summary>The checked station IDs, or null when every station is checked
    /// (the "show all" state).</summary>
    public string[]? Chosen => _boxes.TrueForAll(item => item.Box.IsChecked == true)
        ? null
        : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(_boxes,
            item => item.Box.IsChecked == true), item => item.Station.Id));

    /// <summary>
    /// Every label text is looked up by key through LocalizationService.
    /// </summary>
    private static string L(string key) => LocalizationService.Text(key);
}

/// <summary>One preview window's persisted setup. StationIds == null means
/// show every station.</summary>
public sealed record PreviewWindowSettings(
    int Number,
    double Left,
    double Top,
    double Width,
    double Height,
    bool FullScreen,
    int Layout,
    string[]? StationIds);
