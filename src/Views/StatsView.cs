/*
 * Shows practice statistics in two layouts on one scroll panel: a summary card with the current
 * error-free streak, and a detail list filtered by a chosen period. Refresh discards and rebuilds
 * every row in _body from _window.State.Stats, so each toggle, period change or reset calls it
 * again. The fields _details and _period are the only state kept between rebuilds. Reset asks for
 * confirmation in a dialog over the page, then replaces the stored stats object, saves and
 * redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelraTix.Models;

namespace BelraTix.Views;

public sealed class StatsView : UserControl
{
    readonly MainWindow _window;
    readonly PhonePage _page;
    readonly StackPanel _body = new();
    /// <summary>
    /// Index of the selected period button: 0 is all time, 1 the last seven days, 2 today. It is
    /// kept while switching between the two layouts.
    /// </summary>
    int _period;
    /// <summary>
    /// Chooses which layout Refresh builds: false gives the summary card, true the detailed list.
    /// </summary>
    bool _details;

    public StatsView(MainWindow window)
    {
        _window = window;
        var grid = new Grid { Background = Ui.Brush("#333741") };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        var header = new Grid();
        header.Children.Add(Ui.Header("", window.ShowHome, "Home"));
        var reset = PhoneUi.PlainButton("Reset", Reset, "#FF2828", "#00000000");
        reset.HorizontalAlignment = HorizontalAlignment.Right;
        reset.Margin = new(0, 0, 10, 0);
        reset.Height = 36;
        header.Children.Add(reset);
        grid.Children.Add(header);
        var scroll = Ui.Scroll(_body, "#00000000");
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // The grid is wrapped in a PhonePage so Reset can show and dismiss its confirmation dialog
        // through _page.
        _page = new(grid);
        Content = _page;
        Refresh();
    }

    void Refresh()
    {
        // Every call rebuilds the whole list, so clearing first keeps rows from piling up on each
        // refresh.
        _body.Children.Clear();
        if (!_details)
        {
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var label = Ui.Text("Hands Without Error", 21, "#000000", true);
            label.TextAlignment = TextAlignment.Center;
            panel.Children.Add(label);
            // N0 adds the current culture's group separators with no decimals, so a streak of 1234
            // reads "1,234" under en-US.
            var value = Ui.Text(_window.State.Stats.CurrentErrorFreeStreak.ToString("N0"), 26, "#FFFFFF");
            value.TextAlignment = TextAlignment.Center;
            value.Margin = new(0, 8, 0, 0);
            panel.Children.Add(value);
            _body.Children.Add(new Border
            {
                Height = 180,
                Background = Ui.Brush("#00B681"),
                Child = panel
            });
            var details = PhoneUi.PlainButton("Detailed statistics ›", () => { _details = true; Refresh(); }, "#D0FFFFFF", "#00000000");
            details.FontSize = 13;
            details.Margin = new(0,415,0,20);
            _body.Children.Add(details);
            return;
        }

        var back = PhoneUi.PlainButton("‹ Hands Without Error", () => { _details = false; Refresh(); }, "#FFFFFF", "#00000000");
        back.Margin = new(10);
        _body.Children.Add(back);

        var grid = new UniformGrid { Columns = 3, Margin = new(12, 0, 12, 15) };
        var periods = new[] { "All Time", "Last 7 Days", "Today" };
        for (var index = 0; index < periods.Length; index++)
        {
            var item = periods[index];
            // The for-loop variable is shared by every iteration, so each lambda needs its own
            // copy; without it every button would set _period to 3 once the loop ends.
            var period = index;
            var button = PhoneUi.PlainButton(item, () => { _period = period; Refresh(); }, "#FFFFFF", index == _period ? "#00B681" : "#46505B");
            button.FontSize = 13;
            button.Height = 36;
            button.Margin = new(2);
            grid.Children.Add(button);
        }
        _body.Children.Add(grid);
        // "Last 7 Days" is a rolling window from this moment, while "Today" starts at local
        // midnight; MinValue lets every timestamp through for all time.
        var start = _period switch { 1 => DateTimeOffset.Now.AddDays(-7), 2 => new DateTimeOffset(DateTime.Today), _ => DateTimeOffset.MinValue };
        var stats = _window.State.Stats;
        var decisions = stats.Decisions.Where(d => d.Timestamp >= start).ToArray();
        var hands = stats.Hands.Where(h => h.Timestamp >= start).ToArray();
        var correct = decisions.Count(d => d.Correct);
        void Item(string label, string value)
        {
            var row = new Grid { Margin = new(20, 9, 20, 9) };
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Ui.Text(label, 15, "#D0FFFFFF"));
            var v = Ui.Text(value, 18, "#FFFFFF", true);
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            _body.Children.Add(row);
        }
        // With no decisions the division would be 0.0 / 0 and give NaN, so a dash is shown
        // instead. For example, 45 correct of 60 gives 75.0%.
        Item("Decision accuracy", decisions.Length == 0 ? "—" : $"{correct * 100.0 / decisions.Length:0.0}%");
        Item("Correct decisions", $"{correct:N0} / {decisions.Length:N0}");
        Item("Hands played", $"{hands.Length:N0}");
        // The three format sections cover positive, negative and zero sums: 12.5 shows "+$12.50",
        // -3 shows "-$3.00" and 0 shows "$0.00".
        Item("Practice profit / loss", hands.Sum(h => h.Amount).ToString("+$0.00;-$0.00;$0.00"));
        // These last figures, like the speed-counting line below, come straight from stats and
        // ignore the selected period.
        Item("Best error-free streak", $"{stats.BestErrorFreeStreak:N0}");
        Item("Shoes completed", $"{stats.Shoes:N0}");
        var title = Ui.Text("TOP MISTAKES", 13, "#D0FFFFFF", true);
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new(0, 28, 0, 15);
        _body.Children.Add(title);
        // Wrong decisions with the same situation and expected play form one group, and the ten
        // largest are kept. OrderByDescending is stable, so groups with equal counts keep the
        // order in which their first mistake appears.
        var mistakes = decisions.Where(d => !d.Correct).GroupBy(d => (d.Situation, d.Expected)).OrderByDescending(g => g.Count()).Take(10).ToArray();
        if (mistakes.Length == 0)
        {
            var empty = Ui.Text("No mistakes recorded yet.\nKeep practicing!", 14, "#A0FFFFFF");
            empty.TextAlignment = TextAlignment.Center;
            _body.Children.Add(empty);
        }
        foreach (var mistake in mistakes)
        {
            var row = Ui.Text($"{mistake.Count()}×   {mistake.Key.Situation}   →   {mistake.Key.Expected}", 15, "#FFFFFF");
            row.Margin = new(20, 8, 20, 8);
            _body.Children.Add(row);
        }
        var speedText = Ui.Text($"Speed counting · all time\n{stats.CorrectCountChecks} correct out of {stats.CountChecks} checks", 14, "#D0FFFFFF");
        speedText.TextAlignment = TextAlignment.Center; speedText.Margin = new(20,25,20,25);
        _body.Children.Add(speedText);
    }

    void Reset()
    {
        // Only State.Stats is replaced, which leaves Settings and the bankroll alone. The page is
        // dismissed and redrawn after saving, so the detail view reads the empty stats.
        _page.Show(PhoneUi.Dialog("Reset Statistics", PhoneUi.Paragraph("Delete all locally saved training statistics? Your settings and bankroll will remain."), ("Cancel", _page.Dismiss), ("Reset", () => { _window.State.Stats = new StatsData(); _window.State.Save(); _page.Dismiss(); Refresh(); })));
    }
}
