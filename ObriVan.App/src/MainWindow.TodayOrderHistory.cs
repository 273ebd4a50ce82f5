/*
 * One row of today's order history: time, tracking number, and workflow and cloud labels with
 * brushes.
 */
using System.Windows;
using System.Windows.Media;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public sealed record TodayOrderRow(
    string Time,
    string TrackingNumber,
    string WorkflowText,
    Brush WorkflowForeground,
    Brush WorkflowBackground,
    string CloudText,
    Brush CloudForeground);
