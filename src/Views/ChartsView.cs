/*
 * Builds a charts menu over a background image: a logo, three image buttons that each open a full
 * chart, two video-link buttons and a credit line, all inside a scrolling page. Clicking a
 * thumbnail button calls OpenChart, which swaps this control's Content for a zoomable chart page.
 * That page's Done button hands control back to the window's ShowCharts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace BelraTix.Views;

public sealed class ChartsView : UserControl
{
    /// <summary>
    /// Kept so OpenChart's Done button can call back into the window after the constructor has
    /// finished.
    /// </summary>
    private readonly MainWindow _window;
    public ChartsView(MainWindow window)
    {
        _window = window;
        var root = Ui.ImageBackground("pink_dust_background_splash.png");
        var panel = new StackPanel { Margin = new Thickness(20, 0, 20, 20) };
        panel.Children.Add(Ui.Image("logo_green_white.png", 180, 180));
        // Each tuple holds the visible title, the thumbnail image, and the full chart image that
        // OpenChart loads.
        foreach (var (title, file, source) in new[] {
            ("BASIC STRATEGY", "bs_chart.png", "lorrefen_basic_strategy_detail_chart.png"),
            ("H17 DEVIATIONS", "h17_chart.png", "lorrefen_h17_detail_chart.jpg"),
            ("S17 DEVIATIONS", "h17_chart.png", "lorrefen_s17_detail_chart.jpg")})
        {
            var content = new Grid();
            content.Children.Add(Ui.Image(file, 320, double.NaN));
            var titleText = Ui.Text(title, 22, "#FFFFFF", true);
            titleText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            titleText.VerticalAlignment = VerticalAlignment.Top;
            titleText.Margin = new Thickness(0, 20, 0, 0);
            content.Children.Add(titleText);
            // The lambda captures this iteration's own title and source, so each button opens its
            // own chart.
            var button = PhoneUi.PlainButton("", () => OpenChart(title, source), "#222222", "#00000000");
            button.Content = content; button.Padding = new Thickness(0);
            // The first button gets a negative top margin to pull it up toward the logo, and the
            // rest are spaced 25 apart; the check compares the title text exactly, so renaming
            // that title changes the spacing.
            button.Margin = new Thickness(0, title == "BASIC STRATEGY" ? -20 : 25, 0, 0);
            // The button's content is a grid, not text, so its accessible name is set from the
            // title explicitly.
            System.Windows.Automation.AutomationProperties.SetName(button, title);
            panel.Children.Add(button);
        }
        var links = Ui.Text("VIDEO TUTORIALS", 13, "#B3FFFFFF", true);
        links.TextAlignment = System.Windows.TextAlignment.Center; links.Margin = new Thickness(0, 40, 0, 15);
        panel.Children.Add(links);
        panel.Children.Add(VideoLink("Basic Strategy Explained", "https://www.youtube.com/watch?v=HeVclniKpHs"));
        panel.Children.Add(VideoLink("Deviations Explained", "https://www.youtube.com/watch?v=tOEgqrwxVW0"));
        var credit = Ui.Text("© 2026 Northwind Card School", 12, "#FFFFFF");
        credit.TextAlignment = System.Windows.TextAlignment.Center; credit.Margin = new Thickness(0, 20, 0, 0);
        panel.Children.Add(credit);
        // Clears the background of the page's first child so the splash image behind it stays
        // visible.
        var page = Ui.Page("Charts", window.ShowHome, Ui.Scroll(panel, "#00000000"), "#00000000"); page.Children[0].SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.Children.Add(page);
        Content = root;
    }

    /// <summary>
    /// The arrow is appended to the label, and the click opens the URL through HomeView.OpenLink.
    /// </summary>
    private static Button VideoLink(string title, string url)
    {
        var button = PhoneUi.PlainButton(title + " ↗", () => HomeView.OpenLink(url), "#FFFFFF", "#036656");
        button.Height = 50; button.FontSize = 15; button.ToolTip = "Open original LORREFEN video in your browser"; button.Margin = new Thickness(0, 5, 0, 5);
        return button;
    }
    public void OpenChart(string title, string file)
    {
        var chart = Ui.Image(file, 360, double.NaN);
        chart.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; chart.VerticalAlignment = VerticalAlignment.Top;
        var scroll = new ScrollViewer { Content = chart, Background = System.Windows.Media.Brushes.White,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Each OpenChart call has its own zoom flag, so a chart always opens at width 360; a click
        // sets 900, and the next click sets 360 again.
        var enlarged = false;
        chart.MouseLeftButtonUp += (_, _) =>
        {
            enlarged = !enlarged;
            chart.Width = enlarged ? 900 : 360;
        };
        chart.ToolTip = "Click chart to zoom; scroll to move.";
        var root = Ui.ImageBackground("pink_dust_background_splash.png");
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        root.RowDefinitions.Add(new RowDefinition());
        // This button is given no row, so it sits in row 0, the 40-high strip above the scroller.
        var done = PhoneUi.PlainButton("Done", _window.ShowCharts, "#FFFFFF", "#00000000");
        done.FontSize = 15; done.FontWeight = FontWeights.Bold;
        done.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; done.Padding = new Thickness(10);
        root.Children.Add(done);
        // The scroll bars appear only when needed, which lets the 900-wide zoomed chart be panned.
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        System.Windows.Automation.AutomationProperties.SetName(scroll, title);
        Content = root;
    }
}
