/*
 * Builds the drill setup screen: a fixed Start button above a scrolling list of toggle and choice
 * rows bound to the shared game settings. Every row writes through a setter delegate and then
 * saves State immediately, so nothing is held back until the drill starts. AddIndexed turns a
 * label list into an integer choice and passes it to AddChoice, which opens a picker dialog on the
 * page. Resetting replaces the settings object and asks the window to show the setup screen again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelraTix.Models;

namespace BelraTix.Views;

public sealed class TrainingSetupView : UserControl
{
    readonly MainWindow _window;
    /// <summary>
    /// Captured once at construction. The row setters write to this object, so after State.Settings
    /// is replaced they no longer reach the saved settings.
    /// </summary>
    readonly GameSettings _settings;
    readonly PhonePage _page;
    readonly StackPanel _rows = new();

    public TrainingSetupView(MainWindow window)
    {
        _window = window;
        _settings = window.State.Settings;
        var grid = new Grid { Background = Ui.Brush("#EFEEF3") };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(Ui.Header("Drill Setup", window.ShowHome, "Home"));
        var start = PhoneUi.PlainButton("Start Drill", StartDrill, "#FFFFFF", "#00B681");
        start.Style = (Style)Application.Current.FindResource("PrimaryButton");
        start.FontSize = 23;
        start.Height = 80;
        start.Margin = new(45, 30, 45, 35);
        Grid.SetRow(start, 1);
        grid.Children.Add(start);

        _rows.Margin = new(0, 0, 0, 40);
        var scroll = Ui.Scroll(_rows, "#EFEEF3");
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);
        _page = new(grid);
        Content = _page;

        _rows.Children.Add(PhoneUi.Section("BASIC SETTINGS", 30));
        AddToggle("Betting", _settings.Betting, v => _settings.Betting = v, "Manage your own bankroll and bet according to the true count.");
        AddChoice("Number of Decks", new[] { 2, 4, 6, 8 }, _settings.NumberOfDecks, v => _settings.NumberOfDecks = v);
        AddToggle("Dealer Hits Soft 17", _settings.DealerHitsSoft17, v => _settings.DealerHitsSoft17 = v);
        AddToggle("Can Double After Split", _settings.DoubleAfterSplit, v => _settings.DoubleAfterSplit = v);
        AddIndexed("Doubling Available", new[] { "Always", "9,10,11 Only", "10,11 Only" }, _settings.DoublingRule, v => _settings.DoublingRule = v);
        AddToggle("Resplitting Aces", _settings.ResplitAces, v => _settings.ResplitAces = v);
        AddToggle("Surrender", _settings.Surrender, v => _settings.Surrender = v, "Allow surrendering your hand to recover half your bet when the odds are against you.");
        _rows.Children.Add(PhoneUi.Section("CARD COUNTING SETTINGS", 53));
        // The label order must match the numeric values of ForcedBehavior, because the picked
        // index is cast straight to the enum.
        AddIndexed("Behavior", new[] { "None", "Deal Splits", "Deal Soft Hands", "Deal Hard Hands" }, (int)_settings.Behavior, v => _settings.Behavior = (ForcedBehavior)v, "Force the dealer to deal specific hand types (splits, soft hands) so you can practice targeted scenarios.", "Select Behavior");
        AddToggle("Use Deviations", _settings.UseDeviations, v => _settings.UseDeviations = v, "Override basic strategy when the true count justifies a different play.");
        // The row shows just the value, such as "Half", while modalFormatter labels the dialog
        // entries as "Half Deck".
        AddChoice("Round Deck to", new[] { DeckRounding.Full, DeckRounding.Half, DeckRounding.Quarter }, _settings.RoundDeckTo, v => _settings.RoundDeckTo = v, formatter: v => v.ToString(), help: "Choose how precisely remaining decks are estimated when calculating the true count.", modalFormatter: v => v + " Deck");
        var reset = PhoneUi.PlainButton("Reset to Defaults", ResetDefaults, "#FF2828", "#FFFFFF");
        reset.FontSize = 20;
        reset.Height = 50;
        _rows.Children.Add(reset);
        _rows.Children.Add(Ui.Divider());
    }

    void AddToggle(string title, bool value, Action<bool> changed, string? help = null)
    {
        // Each flip runs the setter and then saves at once. The info action is attached only when
        // help text is given.
        PhoneUi.AddRow(_rows, PhoneUi.Row(title, PhoneUi.Toggle(title, value, v => { changed(v); _window.State.Save(); }), help == null ? null : () => _page.Info(title, help)));
    }

    void AddChoice<T>(string title, IReadOnlyList<T> values, T selected, Action<T> changed, Func<T, string>? formatter = null, string? help = null, Func<T, string>? modalFormatter = null, string? dialogTitle = null)
    {
        // Holds the latest pick, so opening the picker again marks the value chosen last rather
        // than the one from construction.
        var current = selected;
        var button = PhoneUi.PlainButton(formatter?.Invoke(current) ?? current?.ToString() ?? "", () => { }, "#99999C", "#00000000");
        button.FontSize = 14;
        button.Padding = new(0);
        button.Click += (_, _) => Pick();
        var row = PhoneUi.Row(title, button, help == null ? null : () => _page.Info(title, help));
        // Clicks on text inside the row, such as the title, also open the picker. Marking the
        // event handled stops it from bubbling further up.
        row.MouseLeftButtonUp += (_, e) => { if (e.OriginalSource is TextBlock) { Pick(); e.Handled = true; } };
        PhoneUi.AddRow(_rows, row);
        // After a pick, the row label is rewritten with the row formatter, not modalFormatter. A
        // value whose formatter and ToString both give null shows an empty label.
        void Pick() => _page.Choose(dialogTitle ?? title, values, current, v => { current = v; changed(v); button.Content = formatter?.Invoke(v) ?? v?.ToString() ?? ""; _window.State.Save(); }, modalFormatter ?? formatter);
    }

    void AddIndexed(string title, string[] labels, int selected, Action<int> changed, string? help = null, string? dialogTitle = null)
    {
        // The values are the indices 0..n-1, and out-of-range stored values are clamped for
        // display only. For example, with three labels a stored 5 shows as index 2 and -1 as index
        // 0. The setting itself changes only when the user picks.
        AddChoice(title, Enumerable.Range(0, labels.Length).ToArray(), Math.Clamp(selected, 0, labels.Length - 1), changed, v => labels[v], help, dialogTitle: dialogTitle);
    }

    void StartDrill()
    {
        // Saving before leaving means the game screen starts from the settings as persisted.
        _window.State.Save();
        _window.ShowGame();
    }

    void ResetDefaults()
    {
        // A fresh GameSettings holds the defaults. The setup screen is shown again so that rows
        // built on the old _settings object are not used further.
        _window.State.Settings = new();
        _window.State.Save();
        _window.ShowTrainingSetup();
    }
}

/// <summary>
/// Linear search using the default equality comparer. It returns the first matching index, or -1
/// when no element matches or the list is empty.
/// </summary>
internal static class ReadOnlyListExtensions
{
    public static int IndexOf<T>(this IReadOnlyList<T> values, T value)
    {
        for (var index = 0; index < values.Count; index++)
            if (EqualityComparer<T>.Default.Equals(values[index], value)) return index;
        return -1;
    }
}
