/*
 * Builds the home menu: a background image grid holds a scrolling stack with two logo images, a
 * column of menu buttons, a video-channel button, a premium-drill entry, an info button and two
 * text lines. Each menu button calls a navigation method on the supplied MainWindow. MenuButton
 * wraps PhoneUi.PlainButton in the application's "PrimaryButton" style. OpenLink hands a URL to
 * the shell and shows a message box if that throws. InfoView reuses both helpers.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelraTix.Core;

namespace BelraTix.Views;

public sealed class HomeView : UserControl
{
    public HomeView(MainWindow window)
    {
        var grid = Ui.ImageBackground("pink_dust_background_splash.png");
        var stack = new StackPanel();
        stack.Children.Add(Ui.Image("logo_green_white.png", 130, 110, Stretch.Uniform));
        stack.Children.Add(Ui.Image("card_counting_trainer_pro_logo.png", width: 250, height: 100));

        var buttons = new StackPanel { Margin = new Thickness(40, 50, 40, 0) };
        var drill = MenuButton("Training Drill", window.ShowTrainingSetup, 70, "#00B681");
        // MenuButton gives every button a top margin of 10; setting it to zero here keeps the
        // first button at the panel's own 50-unit top margin.
        drill.FontSize = 23; drill.Margin = new Thickness(0);
        buttons.Children.Add(drill);
        var chartsRow = new Grid();
        // The three star columns split the row in the ratio 1.5 : 0.1 : 3.4. Charts sits in column
        // 0 by default, the narrow middle column is an empty gap, and Achievements goes to column
        // 2. For a 300-unit row the columns are 90, 6 and 204 wide.
        chartsRow.ColumnDefinitions.Add(new() { Width = new GridLength(1.5, GridUnitType.Star) });
        chartsRow.ColumnDefinitions.Add(new() { Width = new GridLength(0.1, GridUnitType.Star) });
        chartsRow.ColumnDefinitions.Add(new() { Width = new GridLength(3.4, GridUnitType.Star) });
        chartsRow.Children.Add(MenuButton("Charts", window.ShowCharts, 50, "#005D51"));
        var achievements = MenuButton("Achievements", window.ShowAchievements, 50, "#005D51");
        Grid.SetColumn(achievements, 2);
        chartsRow.Children.Add(achievements);
        buttons.Children.Add(chartsRow); buttons.Children.Add(MenuButton("Stats", window.ShowStats, 50, "#005D51")); buttons.Children.Add(MenuButton("How this App works...", window.ShowInfo, 50, "#007D73"));
        // The lambda delays the shell launch until the button is clicked.
        var videos = MenuButton("LORREFEN videos · Open official channel ↗", () => OpenLink("https://www.youtube.com/@Allenex"), 48, "#333741");
        videos.FontSize = 13;
        videos.Margin = new Thickness(10, 30, 10, 0);
        buttons.Children.Add(videos);
        var premium = Ui.Text("Premium Drills", 17, "#FFFFFF", true);
        premium.TextAlignment = TextAlignment.Center; premium.Margin = new(0, 40, 0, 0);
        buttons.Children.Add(premium);
        var speed = MenuButton("✓   Speed Counting", window.ShowSpeedCounting, 50, "#00B681");
        // Left-aligned content with 20 units of left padding puts the tick and label at the
        // button's left edge instead of centring them.
        speed.HorizontalContentAlignment = HorizontalAlignment.Left;
        speed.Padding = new Thickness(20, 0, 0, 0);
        speed.FontSize = 18;
        buttons.Children.Add(speed);
        var footer = Ui.Text("© 2026 Redpine Training Co.", 12, "#FFFFFF", false);
        footer.TextAlignment = TextAlignment.Center; footer.Margin = new(0, 20, 0, 0);
        buttons.Children.Add(footer);
        stack.Children.Add(buttons);
        var info = PhoneUi.PlainButton("ⓘ", window.ShowInfo, "#FFFFFF", "#00000000");
        info.HorizontalAlignment = HorizontalAlignment.Left;
        info.Margin = new Thickness(15, 0, 0, 0);
        stack.Children.Add(info);
        var version = Ui.Text("2.3.3 · Private Windows port · 2026-10-01", 12, "#FFFFFF", false);
        version.TextAlignment = TextAlignment.Center; version.Margin = new Thickness(0, 10, 0, 10);
        stack.Children.Add(version);
        // Only the stack is wrapped in Ui.Scroll, so the menu can scroll while the background grid
        // stays the view's content.
        grid.Children.Add(Ui.Scroll(stack));
        Content = grid;
    }
    internal static void OpenLink(string url)
    {
        // UseShellExecute = true lets the shell open the URL with its default handler. Any
        // exception is caught and shown in a message box that includes the URL, so a failed launch
        // never reaches the click handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { MessageBox.Show("This link could not be opened.\n" + url, "Open link"); }
    }
    internal static Button MenuButton(string title, Action click, double height = 50, string color = "#005D51")
    {
        var button = PhoneUi.PlainButton(title, click, "#FFFFFF", color);
        // FindResource throws if "PrimaryButton" is missing from the application resources. The
        // style is assigned after PlainButton has run, and the colours, padding and font size that
        // PlainButton set as local values still take precedence over the style's setters.
        button.Style = (Style)Application.Current.FindResource("PrimaryButton");
        // Height and margin are set last, so callers that want other spacing change them after the
        // call, as the constructor does.
        button.Height = height; button.Margin = new Thickness(0, 10, 0, 0);
        return button;
    }
}
