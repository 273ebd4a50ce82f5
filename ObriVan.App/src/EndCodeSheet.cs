/*
 * Builds and prints a page that carries the end code as a QR code, Code 128 bars and plain text.
 * Build picks a single label for printable widths under 600 device-independent units and otherwise
 * a sheet of six identical tiles; both layouts assemble each tile from QrCode, Barcode and Text.
 * Send lays the element out at the printer's printable area, rasterises it at 300 dpi through
 * Render and prints that bitmap as a one-page FixedDocument. The chosen queue name is kept in a
 * text file: PrintWithDialog writes it after a dialog print, and PrinterName and PrintDirect read
 * it back.
 */
using ObriVan.App.Services;
using ObriVan.Core.Services;
using System.IO;
using ZXing;
using ZXing.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObriVan.App;

public static class EndCodeSheet
{
    /// <summary>
    /// A4 in device-independent units at 96 per inch (210 mm × 297 mm); Label sizes bar modules as
    /// whole multiples of Dot.
    /// </summary>
    public const double A4Width = 793.7, A4Height = 1122.5;
    const double PrintDpi = 300, Dot = 0.32;
    static readonly string PrinterFile = Path.Combine(DiagnosticsService.DataDirectory, "end-code-printer.txt");

    /// <summary>
    /// For example, a printable width of 400 gives Label and 793.7 gives Sheet.
    /// </summary>
    public static FrameworkElement Build(double width = A4Width, double height = A4Height) =>
        width < 600 ? Label(width, height) : Sheet(width, height);

    public static string? PrinterName
    {
        get
        {
            try
            {
                // A missing file yields an empty name, which skips straight to the default queue.
                var saved = File.Exists(PrinterFile) ? File.ReadAllText(PrinterFile).Trim() : "";
                using var server = new System.Printing.LocalPrintServer();
                // The saved name is returned only while a queue with that exact full name still
                // exists; otherwise the default queue's name is used, or null if there is none.
                if (saved.Length > 0 && server.GetPrintQueues().Any(queue => queue.FullName == saved)) return saved;
                return System.Printing.LocalPrintServer.GetDefaultPrintQueue()?.FullName;
            }
            catch (Exception e) when (e is System.Printing.PrintSystemException or IOException or UnauthorizedAccessException)
            {
                // Returning null makes PrintDirect skip printing instead of throwing.
                DiagnosticLog.Warn("print", "Printers could not be listed", e);
                return null;
            }
        }
    }

    /// <summary>Send the end-code label straight to the saved printer; no dialog.</summary>
    public static string? PrintDirect()
    {
        var name = PrinterName;
        if (name is null) return null;
        using var server = new System.Printing.LocalPrintServer();
        // Falls back to the default queue if the saved one is no longer listed on this server.
        var queue = server.GetPrintQueues().FirstOrDefault(q => q.FullName == name) ?? System.Printing.LocalPrintServer.GetDefaultPrintQueue();
        var dialog = new PrintDialog { PrintQueue = queue, PrintTicket = queue.DefaultPrintTicket };
        // One copy is forced, whatever the queue's default ticket says.
        dialog.PrintTicket.CopyCount = 1;
        Send(dialog);
        DiagnosticLog.Info("print", $"End code printed on {queue.FullName}");
        return queue.FullName;
    }

    /// <summary>Show the print dialog, print the end code and remember the chosen printer.</summary>
    public static string? PrintWithDialog()
    {
        var dialog = new PrintDialog();
        try
        {
            using var server = new System.Printing.LocalPrintServer();
            var name = PrinterName;
            // Preselects the remembered printer; if printers cannot be listed, the dialog simply
            // opens on its own default.
            if (name is not null && server.GetPrintQueues().FirstOrDefault(q => q.FullName == name) is { } queue) dialog.PrintQueue = queue;
        }
        catch (System.Printing.PrintSystemException) { }
        // Cancelling returns null without printing and without saving a printer.
        if (dialog.ShowDialog() != true) return null;
        Send(dialog);
        // The choice is saved only after printing; a failed write is ignored, so only the next
        // run's preselection is lost.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PrinterFile)!); File.WriteAllText(PrinterFile, dialog.PrintQueue.FullName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // A ticket without a copy count is logged as one copy.
        DiagnosticLog.Info("print", $"End code printed on {dialog.PrintQueue.FullName} ({dialog.PrintTicket.CopyCount ?? 1} copies)");
        return dialog.PrintQueue.FullName;
    }

    static void Send(PrintDialog dialog)
    {
        // Printable area comes from the selected queue and ticket, so this size also decides
        // between Label and Sheet.
        var width = dialog.PrintableAreaWidth;
        var height = dialog.PrintableAreaHeight;
        var image = Render(Build(width, height), width, height);
        var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
        // Fill maps the 300 dpi bitmap back onto the page's device-independent size.
        page.Children.Add(new System.Windows.Controls.Image { Source = image, Width = width, Height = height, Stretch = Stretch.Fill });
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(width, height);
        document.Pages.Add(new PageContent { Child = page });
        dialog.PrintDocument(document.DocumentPaginator, L("EndCodePageTitle"));
    }

    public static BitmapSource Render(FrameworkElement page, double width, double height)
    {
        // Measure, Arrange and UpdateLayout must run first, or the VisualBrush would draw an
        // element with no layout.
        page.Measure(new Size(width, height));
        page.Arrange(new Rect(0, 0, width, height));
        page.UpdateLayout();
        // Pixel size is the device-independent size × 300 / 96, rounded up: 793.7 wide gives
        // ceil(2480.3) = 2481 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * PrintDpi / 96), (int)Math.Ceiling(height * PrintDpi / 96), PrintDpi, PrintDpi, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // White backing keeps uncovered areas opaque instead of transparent.
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawRectangle(new VisualBrush(page), null, new Rect(0, 0, width, height));
        }
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable so it can be shared as an image source.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The end-code QR and its Code 128 bars at the given sizes, for the preview.</summary>
    public static FrameworkElement Codes(double qrSize, double barWidth)
    {
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        panel.Children.Add(QrCode(Code128.EndCode, qrSize));
        // Adds the 10-module quiet zone that Barcode draws on each side, so the whole bar canvas
        // comes out exactly barWidth wide.
        var modules = Code128.Encode(Code128.EndCode).Sum() + 20;
        panel.Children.Add(Barcode(Code128.EndCode, barWidth / modules, qrSize * 0.3, new Thickness(0, 10, 0, 0)));
        panel.Children.Add(Text(Code128.EndCode, 13, FontWeights.Normal, Brushes.Black, new Thickness(0, 4, 0, 0), true, true));
        return panel;
    }

    static FrameworkElement Sheet(double width, double height)
    {
        const double margin = 40;
        var sheet = new Grid { Width = width, Height = height, Background = Brushes.White };
        var content = new StackPanel { Margin = new Thickness(margin, 36, margin, 32) };
        content.Children.Add(Text(L("EndCodePageTitle"), 22, FontWeights.Bold));
        content.Children.Add(Text(L("EndCodePageHint"), 12.5, FontWeights.Normal, Brushes.DimGray, new Thickness(0, 4, 0, 16)));
        var grid = new UniformGrid { Columns = 2, Rows = 3 };
        // Leaves 160 units for title, hint and margins, with a 200-unit floor: a height of 1122.5
        // gives (962.5) / 3 ≈ 320.8 per row.
        var rowHeight = Math.Max(200, (height - 160) / 3);
        for (var i = 0; i < 6; i++) grid.Children.Add(Tile(rowHeight, 110, 1.92, 44, 17));
        // The border supplies the top and left lines; each tile draws its own right and bottom,
        // forming the grid lines.
        content.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1, 1, 0, 0), Child = grid });
        sheet.Children.Add(content);
        return sheet;
    }

    static FrameworkElement Label(double width, double height)
    {
        // Largest quiet-zoned modulus that fits on the printable width.
        var modules = Code128.Encode(Code128.EndCode).Sum() + 20;
        const double quiet = 12;
        // Module width is a whole number of Dot units, at least 2: if the code were 200 modules on
        // a width of 400, (400 − 24) / 200 / 0.32 = 5.875 → 5, giving 1.6.
        var module = Math.Max(2, Math.Floor((width - quiet * 2) / modules / Dot));
        // The QR side is the smaller of 62% of the width and 42% of the height.
        var qrSize = Math.Min(width * 0.62, height * 0.42);
        var label = new Grid { Width = width, Height = height, Background = Brushes.White };
        // Bar height is capped at 70 and title size at 28, so large printable areas do not enlarge
        // them without bound.
        var tile = Tile(height, qrSize, module * Dot, Math.Min(height * 0.13, 70), Math.Min(28, width / 13));
        // A single label has no neighbouring tiles, so its grid lines are removed.
        tile.BorderThickness = new Thickness(0);
        label.Children.Add(tile);
        return label;
    }

    static Border Tile(double height, double qrSize, double barModule, double barHeight, double titleSize)
    {
        var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(Text(L("EndCodeTileTitle"), titleSize, FontWeights.ExtraBold, null, new Thickness(0), true));
        stack.Children.Add(Text(L("EndCodeTileSubtitle"), titleSize * 0.66, FontWeights.Normal, Brushes.Black, new Thickness(0, 2, 0, 8), true));
        stack.Children.Add(QrCode(Code128.EndCode, qrSize));
        stack.Children.Add(Barcode(Code128.EndCode, barModule, barHeight, new Thickness(0, 8, 0, 0)));
        stack.Children.Add(Text(Code128.EndCode, titleSize * 0.66, FontWeights.Normal, Brushes.Black, new Thickness(0, 4, 0, 0), true, true));
        return new Border { Height = height, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 1, 1), Child = stack };
    }

    internal static Canvas QrCode(string text, double size)
    {
        var writer = new BarcodeWriterGeneric { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Margin = 0 } };
        // No size and no margin yield exactly one cell per module, so the matrix is the module grid.
        var qr = writer.Encode(text);
        var width = qr.Width;
        // Four blank modules on each side form the quiet zone, since the encoder adds none.
        const int margin = 4;
        // For example, a 25-module code drawn at 110 gets cells of 110 / 33 ≈ 3.33.
        var cell = size / (width + margin * 2);
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var context = geometry.Open())
            for (var y = 0; y < qr.Height; y++)
                for (var x = 0; x < width; x++)
                    if (qr[x, y])
                    {
                        var px = (x + margin) * cell;
                        var py = (y + margin) * cell;
                        // Each dark module becomes a closed, filled square figure inside one
                        // shared geometry, drawn by a single Path.
                        context.BeginFigure(new Point(px, py), true, true);
                        context.PolyLineTo([new Point(px + cell, py), new Point(px + cell, py + cell), new Point(px, py + cell)], false, false);
                    }
        geometry.Freeze();
        var canvas = new Canvas { Width = size, Height = size, Background = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        canvas.Children.Add(new System.Windows.Shapes.Path { Data = geometry, Fill = Brushes.Black });
        return canvas;
    }

    static Canvas Barcode(string text, double module, double height, Thickness margin = default)
    {
        // Widths alternate bar, space, bar, starting with a bar; even indexes are drawn and odd
        // ones only advance the position.
        var widths = Code128.Encode(text);
        // A 10-module quiet zone on each side is included in the canvas width.
        var start = 10 * module;
        var canvas = new Canvas { Width = start * 2 + widths.Sum() * module, Height = height, Background = Brushes.White, Margin = margin, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        var left = start;
        for (var i = 0; i < widths.Count; i++)
        {
            if (i % 2 == 0)
            {
                var bar = new System.Windows.Shapes.Rectangle { Width = widths[i] * module, Height = height, Fill = Brushes.Black };
                Canvas.SetLeft(bar, left);
                canvas.Children.Add(bar);
            }
            left += widths[i] * module;
        }
        return canvas;
    }

    static TextBlock Text(string text, double size, FontWeight weight, Brush? brush = null, Thickness margin = default, bool center = false, bool mono = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = brush ?? Brushes.Black,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = center ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left,
            FontFamily = new FontFamily(mono ? "Consolas" : "Segoe UI, Microsoft YaHei UI")
        };

    private static string L(string key) => LocalizationService.Text(key);
}
