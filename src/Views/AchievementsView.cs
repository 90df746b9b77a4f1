/*
 * Builds a list of four local achievements from the saved stats, each shown as a card with a check
 * mark, goal text, a progress bar and a count or Unlocked label, over an image background. Values
 * are read once when the view is constructed, so the page shows the stats as they stood at that
 * moment.
 */
using System.Windows.Controls;

namespace BelraTix.Views;

/// <summary>
/// Derived locally from saved results and stats; no Google Play integration.
/// </summary>
public sealed class AchievementsView : UserControl
{
    public AchievementsView(MainWindow window)
    {
        var root = Ui.ImageBackground("pink_dust_background_splash.png");
        var content = new StackPanel { Margin = new System.Windows.Thickness(20) };
        var title = Ui.Text("LOCAL ACHIEVEMENTS", 13, "#D0FFFFFF", true);
        title.TextAlignment = System.Windows.TextAlignment.Center;
        title.Margin = new System.Windows.Thickness(0, 0, 0, 15);
        content.Children.Add(title);

        var stats = window.State.Stats;
        // Each tuple is name, goal, target and current value; the three streak achievements share
        // BestErrorFreeStreak, so a streak of 350 unlocks the 200 one while the others show 350 /
        // 500 and 350 / 1,000.
        var rows = new[]
        {
            ("Noob", "Complete a shoe without a strategy error", 1, stats.ErrorFreeShoes),
            ("Practice Makes Perfect", "200 hands without error in the drill", 200, stats.BestErrorFreeStreak),
            ("Almost There", "500 hands without error in the drill", 500, stats.BestErrorFreeStreak),
            ("Card Counter", "1,000 hands without error in the drill", 1000, stats.BestErrorFreeStreak),
        };
        foreach (var (name, goal, target, current) in rows)
        {
            var item = new StackPanel();
            item.Children.Add(Ui.Text((current >= target ? "✓  " : "○  ") + name, 20, "#FFFFFF", true));
            var goalText = Ui.Text(goal, 14, "#CEFFFFFF", false);
            goalText.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            item.Children.Add(goalText);
            item.Children.Add(new System.Windows.Controls.ProgressBar
            {
                Minimum = 0,
                Maximum = target,
                Value = System.Math.Min(target, current),
                Height = 5,
                Foreground = Ui.Brush("#40C098"),
                Background = Ui.Brush("#445159"),
                BorderThickness = new System.Windows.Thickness(0),
                Margin = new System.Windows.Thickness(0, 14, 0, 8),
            });
            // N0 adds group separators according to the current culture.
            item.Children.Add(Ui.Text(current >= target ? "Unlocked" : $"{current:N0} / {target:N0}", 13, "#FFFFFF"));
            content.Children.Add(new Border
            {
                Background = Ui.Brush("#55212B31"),
                CornerRadius = new System.Windows.CornerRadius(6),
                Child = item,
                Padding = new System.Windows.Thickness(15),
                Margin = new System.Windows.Thickness(0, 0, 0, 12),
            });
        }
        content.Children.Add(Ui.Text("Saved on this PC. Google Play Games achievements are not connected.", 13, "#D0FFFFFF"));
        var page = Ui.Page("Achievements", window.ShowHome, Ui.Scroll(content, "#00000000"), "#00000000");
        ((Border)page.Children[0]).Background = System.Windows.Media.Brushes.Transparent;
        root.Children.Add(page);
        Content = root;
    }
}
