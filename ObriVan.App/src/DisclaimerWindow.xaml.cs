/*
 * Shows the disclaimer either as a blocking accept-or-decline gate or as read-only text with a
 * Close button, depending on the constructor flag. The text comes from Disclaimer.Load(). ShowText
 * fills in the title and button labels, turns each block into a heading, a bullet point or a
 * paragraph, and then has SetAgreeText build the agreement sentence with two clickable links. In
 * gate mode, ticking the checkbox enables Accept, and Accept records acceptance through
 * Disclaimer.Accept before setting the dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObriVan.App.Services;

namespace ObriVan.App;

public partial class DisclaimerWindow : Window
{
    private readonly bool _mustAccept;

    public DisclaimerWindow(bool mustAccept)
    {
        InitializeComponent();
        _mustAccept = mustAccept;
        // In read-only mode the agreement controls are hidden and only Close is shown, so no
        // acceptance can be recorded.
        if (!mustAccept)
        {
            AgreeBox.Visibility = Visibility.Collapsed;
            AcceptButton.Visibility = Visibility.Collapsed;
            DeclineButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
        }
        // In gate mode, closing is cancelled until Accept or Decline sets DialogResult, so the
        // title-bar close cannot dismiss the gate.
        if (mustAccept) Closing += (_, e) => e.Cancel = DialogResult is null;
        ShowText(Disclaimer.Load());
    }

    private void ShowText(DisclaimerText text)
    {
        TitleText.Text = text.Word("title");
        // The version template is filled with two fixed arguments, so it must use at most
        // placeholders {0} and {1}.
        VersionText.Text = string.Format(text.Word("version"), 1, "01/11/2026");
        AcceptButton.Content = text.Word("accept");
        DeclineButton.Content = text.Word("decline");
        CloseButton.Content = text.Word("close");
        TextPanel.Children.Clear();
        // Block kinds other than "heading" and "point" fall through to the plain paragraph style.
        foreach (var (kind, line) in text.Blocks)
            TextPanel.Children.Add(kind switch
            {
                "heading" => new TextBlock { Text = line, FontWeight = FontWeights.Bold, FontSize = 13.5, Foreground = Brushes.White, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap },
                "point" => Point(line),
                _ => new TextBlock { Text = line, FontSize = 13, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap, LineHeight = 20 },
            });
        SetAgreeText(text);
    }

    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(214, 220, 227));

    /// <summary>
    /// A two-column grid keeps wrapped lines aligned under the text and not under the bullet.
    /// </summary>
    private static UIElement Point(string line)
    {
        var grid = new Grid { Margin = new Thickness(4, 2, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = "•", Foreground = Muted, FontSize = 13 });
        var body = new TextBlock { Text = line, FontSize = 13, Foreground = Muted, TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    private void SetAgreeText(DisclaimerText text)
    {
        AgreeText.Inlines.Clear();
        var agree = text.Word("agree");
        // Both placeholders are found by ordinal search, so their exact casing matters.
        var termsAt = agree.IndexOf("{terms}", StringComparison.Ordinal);
        var privacyAt = agree.IndexOf("{privacy}", StringComparison.Ordinal);
        // If {terms} is missing, {privacy} is missing (index -1) or {privacy} comes first, the
        // sentence is shown as plain text with the words swapped in and no links.
        if (termsAt < 0 || privacyAt < termsAt)
        {
            AgreeText.Inlines.Add(new Run(agree.Replace("{terms}", text.Word("terms")).Replace("{privacy}", text.Word("privacy"))));
            return;
        }
        AgreeText.Inlines.Add(new Run(agree[..termsAt]));
        AgreeText.Inlines.Add(Link(text.Word("terms"), "terms.html"));
        AgreeText.Inlines.Add(new Run(agree[(termsAt + "{terms}".Length)..privacyAt]));
        AgreeText.Inlines.Add(Link(text.Word("privacy"), "privacy.html"));
        AgreeText.Inlines.Add(new Run(agree[(privacyAt + "{privacy}".Length)..]));
    }

    private static Hyperlink Link(string text, string page)
    {
        var link = new Hyperlink(new Run(text)) { Foreground = new SolidColorBrush(Color.FromRgb(108, 184, 255)) };
        // The base URL is read when the link is clicked, not when it is built, and it may be null
        // if there is no membership state.
        link.Click += (_, _) => HelpPages.Open(MembershipSession.State?.BaseUrl, page);
        return link;
    }

    private void AgreeBox_Changed(object sender, RoutedEventArgs e) =>
        AcceptButton.IsEnabled = AgreeBox.IsChecked == true;

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Acceptance is checked again here, so it is never saved unless the box is ticked.
        if (AgreeBox.IsChecked != true) return;
        Disclaimer.Accept();
        DialogResult = true;
    }

    private void Decline_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
