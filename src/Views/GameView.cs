/*
 * Runs a blackjack strategy drill as a WPF control, layering a table, discard tray, count widget,
 * action buttons, footer and a modal overlay in one grid. Keys, mouse gestures and on-screen
 * buttons all funnel into Act, which checks the choice against the game's suggested action and
 * then either opens a strategy-error dialog or executes it. RunAnimated captures the frames the
 * game emits during a change and PlayFramesAsync replays them on the table with timed pauses and
 * transient messages, then sweeps the cards and offers the next step. _presentation holds the
 * frame currently on screen, so Refresh shows the animation's state rather than the game's
 * already-advanced one. A visible _overlay acts as a modal lock that Act, Deal, OnKey and the
 * gesture handlers all check.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BelraTix.Models;
using BelraTix.Services;

namespace BelraTix.Views;

public sealed class GameView : UserControl
{
    /// <summary>
    /// Source of state, settings and preferences, of CanAnimate and of the ShowHome navigation used
    /// by the footer and End Drill buttons.
    /// </summary>
    private readonly MainWindow _window;
    private readonly Grid _root = new();
    private readonly AnimatedTable _table = new();
    /// <summary>
    /// Cancelled once, on unload, and never recreated, so after that RunAnimated refuses to start
    /// and every pending delay ends.
    /// </summary>
    private readonly CancellationTokenSource _animationLifetime = new();
    /// <summary>
    /// Frame being shown; null falls back to a fresh Game.Snapshot(). Refresh reads this so counts,
    /// tray and dots follow the animation instead of jumping to the final state.
    /// </summary>
    private TableFrame? _presentation;
    /// <summary>
    /// True once the round's cards have been swept off the table; those cards then count as gone
    /// for the tray and divisor, and Refresh stops re-presenting the frame. RunAnimated clears it.
    /// </summary>
    private bool _collected;
    private bool _showCounts;
    private readonly StackPanel _actions = new();
    private readonly StackPanel _countWidget = new();
    private readonly TextBlock _counts;
    /// <summary>
    /// The child Image created here becomes _tray; the black border shows around it.
    /// </summary>
    private readonly Border _trayHolder = new() { Background = Brushes.Black, Child = new Image() };
    private readonly Image _tray;
    private readonly StackPanel _dots = new();
    private readonly Border _overlay = new();
    /// <summary>
    /// The wrongly chosen action held while the strategy-error dialog is open; OnKey also uses it
    /// to tell that dialog apart from the insurance question.
    /// </summary>
    private StrategyAction? _pendingAction;
    /// <summary>
    /// Table-relative position of the mouse-down that began a drag; null when no gesture is in
    /// progress.
    /// </summary>
    private Point? _gestureStart;

    public BlackjackGame Game { get; }
    public bool IsAnimating { get; private set; }
    /// <summary>
    /// Playback task of the latest animated change; it stays completed when a change ran without
    /// animation.
    /// </summary>
    internal Task AnimationCompletion { get; private set; }
    /// <summary>
    /// Bankroll of the displayed frame, which lags the game's bankroll while frames are still
    /// playing.
    /// </summary>
    internal double PresentedBankroll => (_presentation ?? Game.Snapshot()).Bankroll;
    private bool GesturesAllowed => !_window.State.Preferences.UseButtons && !IsAnimating && _overlay.Visibility != Visibility.Visible;

    public GameView(MainWindow window, IEnumerable<Card>? initialShoe = null)
    {
        _window = window;
        Game = new BlackjackGame(window.State, initialShoe);
        AnimationCompletion = Task.CompletedTask;
        // Children are layered in the order added, so the background goes first and the overlay,
        // added last, covers everything.
        _root.Children.Add(Ui.ImageBackground("game_dashboard_background.png"));
        _table.PhoneLayout = true;
        _table.HorizontalAlignment = HorizontalAlignment.Left;
        _table.VerticalAlignment = VerticalAlignment.Top;
        // The transparent background makes the whole table, not just its cards, take the mouse.
        _table.Background = Brushes.Transparent;
        _root.Children.Add(_table);
        _tray = (Image)_trayHolder.Child;
        _tray.Stretch = Stretch.Fill;
        // These 90 by 126 sizes are the offsets Refresh uses to place the count widget beside or
        // below the tray.
        _trayHolder.Width = 90; _trayHolder.Height = 126;
        _trayHolder.HorizontalAlignment = HorizontalAlignment.Left;
        _trayHolder.VerticalAlignment = VerticalAlignment.Top;
        _trayHolder.MouseLeftButtonUp += OnTrayClick;
        _root.Children.Add(_trayHolder);
        var countButton = PhoneUi.PlainButton("Count", ToggleCounts, "#FFFFFF", "#40C098");
        countButton.Width = 90; countButton.FontSize = 14;
        _counts = Ui.Text("", 14, "#FFFFFF", true);
        _countWidget.HorizontalAlignment = HorizontalAlignment.Left;
        _countWidget.VerticalAlignment = VerticalAlignment.Top;
        _countWidget.Children.Add(countButton);
        _countWidget.Children.Add(_counts);
        _root.Children.Add(_countWidget);
        _dots.Orientation = Orientation.Horizontal;
        _dots.HorizontalAlignment = HorizontalAlignment.Center;
        _dots.VerticalAlignment = VerticalAlignment.Bottom;
        _dots.Margin = new Thickness(0, 0, 0, 50);
        _root.Children.Add(_dots);
        _actions.Width = 100;
        _actions.VerticalAlignment = VerticalAlignment.Bottom;
        _actions.Margin = new Thickness(10, 0, 10, 55);
        _root.Children.Add(_actions);
        // The footer is 50 high; the dots (bottom margin 50) and action buttons (55) are offset to
        // sit just above it.
        var footer = new Grid { Height = 50, VerticalAlignment = VerticalAlignment.Bottom };
        var home = PhoneUi.Icon("home.png", "Home", window.ShowHome);
        home.HorizontalAlignment = HorizontalAlignment.Left;
        home.Margin = new Thickness(10, 4, 0, 0);
        var settings = PhoneUi.Icon("settings.png", "Settings", ShowPreferences);
        settings.HorizontalAlignment = HorizontalAlignment.Right;
        settings.Margin = new Thickness(0, 4, 10, 0);
        footer.Children.Add(home);
        footer.Children.Add(settings);
        _root.Children.Add(footer);
        // Starts collapsed; Visible is treated everywhere as "a modal dialog is open".
        _overlay.Visibility = Visibility.Collapsed;
        _root.Children.Add(_overlay);
        Content = _root;

        // Focusable lets the control take focus from the Focus() calls, which is what routes key
        // presses to OnKey.
        Focusable = true;
        PreviewKeyDown += OnKey;
        _table.MouseLeftButtonDown += OnTableMouseDown;
        _table.MouseLeftButtonUp += OnTableMouseUp;
        _table.MouseRightButtonUp += OnTableRightClick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Applies the preferences to the widgets before the first round or bet dialog appears.
        Refresh();
        // No round has been played yet, so Deal's round-complete guard does not apply here.
        if (window.State.Settings.Betting) ShowBetDialog();
        else BeginRound();
    }

    /// <summary>
    /// Delta is mouse-up minus mouse-down. An upward drag over 40 px that is more vertical than
    /// horizontal surrenders; otherwise a sideways move over 40 px stands (splits with Shift);
    /// movement under 20 px counts as a click and hits. For example (10, -50) surrenders, (-45, 30)
    /// stands, (25, 0) does nothing, and (5, 60) does nothing because downward drags match no case.
    /// </summary>
    private void HandleGesture(Vector delta)
    {
        if (!GesturesAllowed) return;
        if (delta.Y < -40 && Math.Abs(delta.Y) > Math.Abs(delta.X)) Act(StrategyAction.Surrender);
        else if (Math.Abs(delta.X) > 40) Act(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? StrategyAction.Split : StrategyAction.Stand);
        else if (delta.Length < 20) Act(StrategyAction.Hit);
    }

    /// <summary>
    /// Rebuilds every derived widget from the presented frame and recreates the dots and action
    /// buttons each time.
    /// </summary>
    public void Refresh()
    {
        var prefs = _window.State.Preferences;
        var frame = _presentation ?? Game.Snapshot();
        // Cards no longer in the shoe: the discards, plus everything on the table once it has been
        // swept. Example: 40 discards, 2 dealer cards and one 3-card hand after collection give
        // 45.
        var trackedGone = frame.DiscardedCards
            + (_collected ? frame.DealerCards.Length + frame.PlayerHands.Sum(h => h.Cards.Count) : 0);
        // Granularity of the remaining-deck estimate: whole, half or quarter decks.
        double deckScale = _window.State.Settings.RoundDeckTo switch
        {
            DeckRounding.Half => .5,
            DeckRounding.Quarter => .25,
            _ => 1
        };
        // Subtracts the decks used, rounded down to whole steps. Example: 6 decks, half rounding,
        // 80 gone: 80 / 26 = 3.07, floor 3, times 0.5 = 1.5, so 4.5 remain; with whole decks 80 /
        // 52 floors to 1, giving 5.
        var decks = _window.State.Settings.NumberOfDecks - Math.Floor(trackedGone / (52 * deckScale)) * deckScale;
        // The format "0.0#" always shows one decimal and at most two, e.g. 5.0, 4.5, 4.25.
        _counts.Text = $"Running: {frame.RunningCount}\nDivisor:{decks:0.0#}\nTrue: {frame.TrueCount}";
        // Hidden rather than Collapsed keeps the widget's size, so toggling the counts does not
        // shift the layout.
        _counts.Visibility = _showCounts ? Visibility.Visible : Visibility.Hidden;
        // With no dealer cards showing, or after the sweep, the widget sits right of the 90-wide
        // tray; otherwise it drops below the 126-high tray.
        _countWidget.Margin = frame.DealerCards.Length == 0 || _collected ? new Thickness(90, 0, 0, 0) : new Thickness(0, 126, 0, 0);
        _countWidget.Visibility = prefs.ShowRunningCount ? Visibility.Visible : Visibility.Collapsed;
        _trayHolder.Visibility = prefs.DiscardTrayImages ? Visibility.Visible : Visibility.Collapsed;
        _tray.Source = Ui.ImageSource(Ui.DiscardImageName(_window.State.Settings.NumberOfDecks, trackedGone));
        _table.ShowTotals = prefs.ShowHandTotals;
        // Only an idle, unswept table is re-presented here; during playback PlayFramesAsync drives
        // the table, and after the sweep presenting again would bring the cards back.
        if (!IsAnimating && !_collected) _table.Present(frame);
        _actions.HorizontalAlignment = prefs.PlaceButtonsOnLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        _actions.Children.Clear();
        _dots.Children.Clear();
        // Dots appear only for two or more hands; they are added from the last hand down, so the
        // last hand's dot is leftmost, and the active hand is drawn brighter.
        if (frame.PlayerHands.Length > 1)
            for (int i = frame.PlayerHands.Length - 1; i >= 0; i--)
                _dots.Children.Add(new Ellipse { Width = 8, Height = 8, Margin = new Thickness(4), Fill = Ui.Brush(i == frame.ActiveHandIndex ? "#00B681" : "#529C82") });
        // Action buttons appear only in button mode, and only when the player can act: no
        // animation, round in progress, no insurance question.
        if (IsAnimating || Game.RoundComplete || Game.InsurancePending || !prefs.UseButtons) return;
        var buttons = new[] { ("HIT", StrategyAction.Hit), ("STD", StrategyAction.Stand), ("DBL", StrategyAction.Double), ("SPL", StrategyAction.Split), ("SUR", StrategyAction.Surrender) };
        foreach (var (label, action) in buttons)
        {
            var button = PhoneUi.PlainButton(label, () => Act(action), "#FFFFFF", "#40C098");
            button.Width = 100; button.Height = 40; button.FontSize = 18; button.Margin = new Thickness(0, 0, 0, 5);
            // Unavailable actions stay visible but disabled, keeping the five buttons in a fixed
            // order.
            button.IsEnabled = Game.IsActionAvailable(action);
            button.ToolTip = StrategyService.Description(action);
            _actions.Children.Add(button);
        }
    }

    /// <summary>
    /// Same count as Refresh's trackedGone, but read from the live game rather than the presented
    /// frame; used for the enlarged tray dialog.
    /// </summary>
    private string DiscardImage()
        => Ui.DiscardImageName(_window.State.Settings.NumberOfDecks, Game.DiscardedCards + (_collected ? Game.DealerCards.Count + Game.PlayerHands.Sum(h => h.Cards.Count) : 0));

    public void Deal()
    {
        // A new round may start only between rounds, with nothing animating and no dialog open.
        if (IsAnimating || !Game.RoundComplete || _overlay.Visibility == Visibility.Visible) return;
        if (_window.State.Settings.Betting) ShowBetDialog();
        else BeginRound();
    }

    private void BeginRound()
    {
        // Game.StartRound runs inside RunAnimated so the deal is captured as frames.
        RunAnimated(Game.StartRound);
        Focus();
    }

    /// <summary>
    /// Runs a game change synchronously while collecting every frame it raises; by the time
    /// playback starts the game is already in its final state.
    /// </summary>
    private void RunAnimated(Action change)
    {
        // Refuses to overlap a playback in progress or to start after unload.
        if (IsAnimating || _animationLifetime.IsCancellationRequested) return;
        _collected = false;
        List<TableFrame> frames = [];
        TableFrame start = Game.Snapshot();
        Game.FrameProduced += frames.Add;
        // The finally detaches the collector even if the change throws, so later changes do not
        // append to this list.
        try { change(); }
        finally { Game.FrameProduced -= frames.Add; }
        TableFrame final = Game.Snapshot();
        // Without animation, or when the change raised no frames, jumps straight to the final
        // state; passing false to OfferNextStep suppresses auto-dealing.
        if (!_window.CanAnimate || frames.Count == 0)
        {
            _presentation = final;
            Refresh();
            OfferNextStep(false);
            return;
        }
        // The table first shows the state from before the change, then playback walks forward from
        // it.
        IsAnimating = true;
        _presentation = start;
        Refresh();
        // Not awaited here; the task is stored so callers can wait for the playback to finish.
        AnimationCompletion = PlayFramesAsync(frames, final);
    }

    /// <summary>
    /// Replays the frames on the table in order, then settles on the final snapshot and sweeps the
    /// cards if the round is over.
    /// </summary>
    private async Task PlayFramesAsync(List<TableFrame> frames, TableFrame final)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            foreach (var frame in frames)
            {
                _animationLifetime.Token.ThrowIfCancellationRequested();
                if (frame.Change != TableChange.State)
                {
                    // Finds the next multiple of 500 ms on the clock. Example: at 730 ms, 730 /
                    // 500 = 1, so the next slot is 1000 and the wait is 270 ms; at exactly 1000
                    // the next slot is 1500.
                    var nextTransition = ((clock.ElapsedMilliseconds / 500) + 1) * 500;
                    // Align each non-state frame to the next 500 ms slot.
                    await Task.Delay((int)Math.Max(1, nextTransition - clock.ElapsedMilliseconds), _animationLifetime.Token);
                }
                // State-only frames apply instantly; card and other changes animate for a duration
                // set by the dealing speed.
                await _table.PresentAsync(
                    frame,
                    frame.Change == TableChange.State
                        ? 0
                        : AnimatedTable.DrillDuration(_window.State.Preferences.DealingSpeed),
                    _animationLifetime.Token,
                    countingFlip: false);
                // Recorded only after the table has shown the frame, so Refresh's counts match
                // what is visible.
                _presentation = frame;
                Refresh();
                // The busted hand is found by id; if no hand matches, the ?? false shows no
                // message.
                if (frame.Change == TableChange.PlayerCard &&
                    (frame.PlayerHands.FirstOrDefault(h => h.Id == frame.ChangedHand)?.IsBust ?? false))
                {
                    await ShowTransientAsync("Busted", 100);
                }
                else if (frame.Change == TableChange.DealerCard &&
                         frame.DealerCards.Sum(c => c.HardValue) > 21)
                {
                    await ShowTransientAsync("Dealer Busted", 100);
                }
                else if (frame.Change == TableChange.Shuffle)
                {
                    await ShowTransientAsync("Shuffling...", 300);
                }
                else if (frame.Change == TableChange.Result)
                {
                    // Result messages hold the queue for at least 2000 ms in total; see
                    // ShowTransientAsync.
                    await ShowTransientAsync(frame.StatusText, 100, minimumQueuePause: 2000);
                }
            }
            // After results, the final state keeps the hand index the table was showing, so the
            // highlighted dot stays on the hand whose result was shown.
            if (frames.Any(f => f.Change == TableChange.Result))
                final = final with { ActiveHandIndex = _table.PresentedFrame.ActiveHandIndex };
            _presentation = final;
            // Refresh will not present while IsAnimating is set, so the final frame is put on the
            // table explicitly before the sweep.
            if (final.RoundComplete)
            {
                _table.Present(final);
                Refresh();
                await _table.CollectAsync(250, _animationLifetime.Token);
                // Set only after the sweep animation ends, so Refresh adds the swept cards to the
                // gone count from then on.
                _collected = true;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsAnimating = false;
            // After unload the control is gone, so the closing refresh and the next-step prompt
            // are skipped.
            if (!_animationLifetime.IsCancellationRequested)
            {
                Refresh();
                Focus();
                // Passing true lets OfferNextStep auto-deal when betting is off.
                OfferNextStep(true);
            }
        }
    }

    /// <summary>
    /// Waits, shows a message in the overlay, hides it, then pads the wait. Lifetime is (10 -
    /// speed) * 70 + 300 with speed clamped to 0..10: 1000 ms at 0, 650 at 5, 300 at 10. Example: a
    /// result with delay 100 at speed 5 takes 750 ms, so 1250 more are waited to reach 2000.
    /// </summary>
    private async Task ShowTransientAsync(string text, int delay, int minimumQueuePause = 0)
    {
        int lifetime = (10 - Math.Clamp(_window.State.Preferences.DealingSpeed, 0, 10)) * 70 + 300;
        await Task.Delay(delay, _animationLifetime.Token);
        var label = Ui.Text(text, 17, "#000000", true);
        label.TextAlignment = TextAlignment.Center;
        label.Margin = new Thickness(15);
        ShowOverlay(PhoneUi.Rounded(label));
        await Task.Delay(lifetime, _animationLifetime.Token);
        CloseOverlay();
        if (minimumQueuePause > delay + lifetime)
            await Task.Delay(minimumQueuePause - delay - lifetime, _animationLifetime.Token);
    }

    private void OfferNextStep(bool animated)
    {
        // An open dialog takes priority; the next prompt waits until that dialog's own handler
        // calls here again.
        if (_overlay.Visibility == Visibility.Visible) return;
        if (Game.InsurancePending) ShowInsurance();
        else if (Game.RoundComplete)
        {
            if (_window.State.Settings.Betting) ShowBetDialog();
            else if (animated) _ = AutoDealAsync();
        }
    }

    private void ShowInsurance()
    {
        var panel = new StackPanel();
        var title = Ui.Text("Insurance?", 18, "#000000", true);
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 10, 0, 5);
        panel.Children.Add(title);
        var text = Ui.Text("Would you like insurance?", 15, "#0E2214", false);
        text.TextAlignment = TextAlignment.Center;
        text.Margin = new Thickness(16, 5, 16, 15);
        panel.Children.Add(text);
        panel.Children.Add(Ui.Divider());
        var choices = new UniformGrid { Columns = 2, Height = 48 };
        // Each choice closes the overlay first, because Act ignores input while the overlay is
        // visible.
        var no = PhoneUi.PlainButton("NO", () => { CloseOverlay(); Act(StrategyAction.DontInsure); }, "#036656", "#00000000");
        var yes = PhoneUi.PlainButton("YES", () => { CloseOverlay(); Act(StrategyAction.Insure); }, "#036656", "#00000000");
        no.FontSize = yes.FontSize = 15;
        choices.Children.Add(no);
        choices.Children.Add(yes);
        panel.Children.Add(choices);
        ShowOverlay(PhoneUi.Rounded(panel));
    }

    /// <summary>
    /// Started without awaiting; after a short pause it deals unless a dialog opened in the
    /// meantime, and unload cancellation is swallowed.
    /// </summary>
    private async Task AutoDealAsync()
    {
        try
        {
            await Task.Delay(50, _animationLifetime.Token);
            if (_overlay.Visibility != Visibility.Visible) BeginRound();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Wager and hand count are locals captured by the button lambdas; they reach settings only on
    /// Deal, except that Clear Bet zeroes the saved bet at once.
    /// </summary>
    public void ShowBetDialog()
    {
        if (IsAnimating) return;
        var settings = _window.State.Settings;
        double wager = settings.BetAmount;
        int numberOfHands = settings.NumberOfHands;
        var panel = new StackPanel();
        var header = new Border { Height = 45, Background = Ui.Brush("#13B578") };
        var heading = Ui.Text("Place Your Bet", 18, "#FFFFFF");
        heading.Margin = new Thickness(20, 0, 0, 0);
        header.Child = heading;
        panel.Children.Add(header);

        var content = new StackPanel { Background = Ui.Brush("#047265") };
        var bankRow = new StackPanel { Orientation = Orientation.Horizontal, Height = 22, Margin = new Thickness(30, 10, 10, 0) };
        var bankValue = Ui.Text("", 18, "#D7DFE1", true);
        bankRow.Children.Add(Ui.Text("Bankroll: ", 16, "#D7DFE1"));
        bankRow.Children.Add(bankValue);
        content.Children.Add(bankRow);
        void UpdateBank()
        {
            // Shows the bankroll left after the wager on every hand, in red when negative.
            // Example: 1000 with 600 on 2 hands shows -1200.00 in red. Deal stays enabled either
            // way.
            double left = _window.State.Bankroll - wager * numberOfHands;
            bankValue.Text = $"${left:F2}";
            bankValue.Foreground = Ui.Brush(left < 0 ? "#FF0000" : "#D7DFE1");
        }
        var chips = new UniformGrid { Columns = 4, Height = 90, Margin = new Thickness(20, 0, 20, 10) };
        var amount = Ui.Text($"${wager:0.##}", 35, "#444852", true);
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        var deal = PhoneUi.PlainButton("Deal", () =>
        {
            settings.BetAmount = wager;
            settings.NumberOfHands = numberOfHands;
            _window.State.Save();
            CloseOverlay();
            BeginRound();
        }, "#FFFFFF", "#13B578");
        deal.Height = 80;
        deal.FontSize = 20;
        // With a saved bet of 0 Deal starts disabled; any chip enables it and Clear Bet disables
        // it again.
        deal.IsEnabled = wager > 0;
        // Chips fill the 4-column grid left to right in this order, and each click adds its value
        // to the wager.
        foreach (int chip in new[] { 500, 100, 25, 5 })
        {
            var b = PhoneUi.PlainButton("", () =>
            {
                wager += chip;
                amount.Text = $"${wager:0.##}";
                deal.IsEnabled = true;
                UpdateBank();
            }, "#222222", "#00000000");
            b.Content = Ui.Image($"bet_{chip}.png", 58, 58);
            b.Padding = new Thickness(0);
            b.ToolTip = $"Add ${chip}";
            AutomationProperties.SetName(b, $"Add {chip} dollars");
            chips.Children.Add(b);
        }
        content.Children.Add(chips);
        panel.Children.Add(content);

        var lower = new UniformGrid { Columns = 2, Height = 200, Background = Brushes.White };
        var summary = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
        var message = Ui.Text("This Bet:", 18, "#47484C");
        message.HorizontalAlignment = HorizontalAlignment.Right;
        var clear = PhoneUi.PlainButton("Clear Bet", () =>
        {
            wager = 0; settings.BetAmount = 0; _window.State.Save();
            amount.Text = "$0"; deal.IsEnabled = false; UpdateBank();
        }, "#A9A9A9", "#00000000");
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        clear.FontSize = 18;
        clear.Padding = new Thickness(0);
        clear.BorderThickness = new Thickness(0, 0, 0, .5);
        clear.BorderBrush = Ui.Brush("#A9A9A9");
        summary.Children.Add(message);
        summary.Children.Add(amount);
        summary.Children.Add(clear);
        lower.Children.Add(summary);
        var hands = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 5, 0) };
        // The handlers passed here are empty; selecting a hand count happens through the Click
        // handlers added below.
        Button one = PhoneUi.PlainButton("1 HAND", () => { }, "#222222", "#00000000"), two = PhoneUi.PlainButton("2 HANDS", () => { }, "#222222", "#00000000");
        // Stores the choice, updates the bankroll line and restyles both buttons, with the
        // selected one drawn dark.
        void Hands(int number)
        {
            numberOfHands = number;
            UpdateBank();
            foreach (var (b, value) in new[] { (one, 1), (two, 2) })
            {
                b.Style = (Style)Application.Current.FindResource("PrimaryButton");
                b.Height = 48;
                b.Margin = new Thickness(0, 8, 0, 8);
                b.BorderBrush = Ui.Brush("#DDDDDD");
                b.BorderThickness = new Thickness(1);
                b.FontWeight = FontWeights.Bold;
                b.FontSize = 18;
                b.Background = Ui.Brush(number == value ? "#333741" : "#FFFFFF");
                b.Foreground = Ui.Brush(number == value ? "#FFFFFF" : "#000000");
            }
        }
        // The initial call highlights the saved hand count and also fills in the bankroll line for
        // the first time.
        one.Click += (_, _) => Hands(1); two.Click += (_, _) => Hands(2); Hands(settings.NumberOfHands);
        hands.Children.Add(one); hands.Children.Add(two);
        lower.Children.Add(hands);
        panel.Children.Add(lower);

        var bottom = new UniformGrid { Columns = 2 };
        var end = PhoneUi.PlainButton("End Drill", _window.ShowHome, "#43474F", "#E3E3E3");
        end.FontSize = 20;
        bottom.Children.Add(end);
        bottom.Children.Add(deal);
        panel.Children.Add(bottom);
        ShowOverlay(PhoneUi.Rounded(panel));
        // Replaces the dimming brush ShowOverlay just set; the transparent background still takes
        // clicks, so the table stays blocked.
        _overlay.Background = Brushes.Transparent;
    }

    public void Act(StrategyAction action)
    {
        // Picks "an" for spoken forms that begin with a vowel sound ("an 8", "an 11", "an 18",
        // "an Ace"). Every other description gets "a".
        string Article(string? description) => description is "11" or "18" or "Ace" or "8" ? "an" : "a";
        // Ignores input while animating or while a dialog is open, and ignores actions the game
        // does not allow now.
        if (IsAnimating || _overlay.Visibility == Visibility.Visible || !Game.IsActionAvailable(action)) return;
        var correct = Game.SuggestedAction;
        if (!StrategyService.IsChoiceCorrect(correct, action))
        {
            // The wrong choice is recorded right away and the presentation is re-read from the
            // game after recording.
            Game.RecordRejectedChoice(action);
            _presentation = Game.Snapshot();
            _pendingAction = action;
            var panel = new StackPanel();
            var title = Ui.Text("STRATEGY ERROR", 17, "#000000", true);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 15, 0, 10);
            panel.Children.Add(title);
            var hand = Game.ActiveHand;
            // A hand with no ace that cannot split is named by its total (10 and 6 read "16");
            // other hands use the hand's description.
            string handText = !hand.HasAce && !hand.CanSplit ? hand.BestValue.ToString() : hand.Description;
            // A dealer ace reads "Ace"; any other card is its hard value, so a king reads "10".
            string dealer = Game.DealerUpCard.Rank == Rank.Ace ? "Ace" : Game.DealerUpCard.HardValue.ToString();
            var message = PhoneUi.Paragraph($"When you have {Article(handText)} {handText} and the dealer is showing {Article(dealer)} {dealer}, you should {StrategyService.Description(correct)}\nYou chose to {StrategyService.Description(action)}\n\nTRUE COUNT:{Game.TrueCount}");
            message.FontSize = 15;
            message.TextAlignment = TextAlignment.Center;
            message.Margin = new Thickness(20, 0, 20, 25);
            panel.Children.Add(message);
            panel.Children.Add(Ui.Divider());
            var buttons = new UniformGrid { Columns = 2, Height = 50 };
            // Continue plays the wrong choice without recording it a second time; Fix drops it and
            // waits for a new choice.
            buttons.Children.Add(PhoneUi.PlainButton("Continue", () => ResolveMistake(false), "#047265", "#00000000"));
            buttons.Children.Add(PhoneUi.PlainButton("Fix", () => ResolveMistake(true), "#047265", "#00000000"));
            panel.Children.Add(buttons);
            ShowOverlay(PhoneUi.Rounded(panel));
        }
        else Execute(action);
    }

    private void ResolveMistake(bool fix)
    {
        // The pending action is cleared before the dialog closes, so OnKey no longer treats the
        // overlay as the error dialog.
        var selected = _pendingAction;
        _pendingAction = null;
        CloseOverlay();
        if (!fix && selected is { } action) Execute(action, alreadyRecorded: true);
        else { Refresh(); OfferNextStep(false); }
    }

    private void Execute(StrategyAction action, bool alreadyRecorded = false)
    {
        // recordDecision is false when Act has already recorded the choice as rejected.
        RunAnimated(() => Game.TakeAction(action, recordDecision: !alreadyRecorded));
        Focus();
    }

    /// <summary>
    /// Dims the screen, centres the content and sets the Visible flag that blocks other input.
    /// </summary>
    private void ShowOverlay(UIElement content)
    {
        _overlay.Background = Ui.Brush("#99000000");
        _overlay.Child = content;
        if (content is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        _overlay.Visibility = Visibility.Visible;
    }

    private void CloseOverlay()
    {
        _overlay.Visibility = Visibility.Collapsed;
        _overlay.Child = null;
        // Focus returns to the control so keyboard shortcuts work again.
        Focus();
    }

    /// <summary>
    /// Preference changes write straight into the preference object as controls change; they are
    /// saved when the header's back action runs, which then refreshes and may continue the drill,
    /// including auto-dealing.
    /// </summary>
    public void ShowPreferences()
    {
        if (IsAnimating) return;
        var prefs = _window.State.Preferences;
        var panel = new StackPanel();
        var grid = new Grid { Background = Ui.Brush("#EFEEF3") };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        var page = new PhonePage(grid);

        var header = new Grid();
        header.Children.Add(Ui.Header("Preferences", () =>
        {
            _window.State.Save();
            CloseOverlay();
            Refresh();
            OfferNextStep(true);
        }, "Training Drill"));
        var exit = PhoneUi.PlainButton("End Drill", _window.ShowHome, "#FF5555", "#00000000");
        exit.HorizontalAlignment = HorizontalAlignment.Right;
        exit.VerticalAlignment = VerticalAlignment.Top;
        exit.Height = 40;
        exit.Margin = new Thickness(0, 0, 12, 0);
        header.Children.Add(exit);
        grid.Children.Add(header);

        var scroll = Ui.Scroll(panel, "#EFEEF3");
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        var speedPanel = new StackPanel { Height = 110, Background = Brushes.White };
        var label = Ui.Text("Dealing Speed", 18);
        label.Margin = new Thickness(20, 10, 0, 12);
        speedPanel.Children.Add(label);
        var speed = SpeedCountingView.SpeedSlider(prefs.DealingSpeed);
        speed.Margin = new Thickness(35, 0, 35, 0);
        // The slider value is truncated to an int as it moves.
        speed.ValueChanged += (_, _) => prefs.DealingSpeed = (int)speed.Value;
        speedPanel.Children.Add(speed);
        panel.Children.Add(speedPanel);
        panel.Children.Add(PhoneUi.Section("VISIBILITY", 40));
        void Toggle(string title, bool value, Action<bool> change, string? info = null) =>
            PhoneUi.AddRow(panel, PhoneUi.Row(title, PhoneUi.Toggle(title, value, change), info == null ? null : () => page.Info(title, info)));
        Toggle("Discard Tray Images", prefs.DiscardTrayImages, v => prefs.DiscardTrayImages = v,
            "Show a visual discard tray to practice estimating how many decks remain.");
        Toggle("Show Hand Totals", prefs.ShowHandTotals, v => prefs.ShowHandTotals = v);
        Toggle("Running/Divisor/True Button", prefs.ShowRunningCount, v => prefs.ShowRunningCount = v,
            "Show a toggleable widget with the running count, divisor and true count.");
        var caption = Ui.Text("Enabled items appear on the drill screen.", 12, "#646368");
        caption.Margin = new Thickness(20, 10, 20, 10);
        panel.Children.Add(caption);
        panel.Children.Add(PhoneUi.Section("PRACTICE", 25));
        Toggle("Use Buttons instead of Gestures", prefs.UseButtons, v => prefs.UseButtons = v);
        Toggle("Place Buttons On Left", prefs.PlaceButtonsOnLeft, v => prefs.PlaceButtonsOnLeft = v);
        panel.Children.Add(PhoneUi.Section("", 40));
        // The shuffle runs through RunAnimated, so it plays as frames such as "Shuffling..." like
        // any other change.
        var shuffleButton = PhoneUi.PlainButton("Shuffle", () => { _window.State.Save(); CloseOverlay(); RunAnimated(Game.Shuffle); }, "#FF3333", "#FFFFFF");
        shuffleButton.Height = 50;
        PhoneUi.AddRow(panel, shuffleButton);
        var resetButton = PhoneUi.PlainButton("Reset Bankroll", () =>
        {
            // Resets the bankroll to 10000 and re-snapshots so PresentedBankroll shows the new
            // amount.
            _window.State.Bankroll = 10000; _window.State.Save(); _presentation = Game.Snapshot();
            page.Info("Reset Bankroll", "Bankroll has been reset to $10,000.00");
        }, "#FF3333", "#FFFFFF");
        resetButton.Height = 50;
        PhoneUi.AddRow(panel, resetButton);
        var gesturesButton = PhoneUi.PlainButton("Gestures", () =>
        {
            var gestureInfo = new StackPanel();
            gestureInfo.Children.Add(Ui.Image("gestures_image.png", 300, 330));
            var text = PhoneUi.Paragraph("PC mouse: click = Hit; drag sideways = Stand; right-click = Double; Shift + drag sideways = Split; drag up = Surrender.\nKeyboard: H / S / D / P / R.");
            text.FontSize = 13;
            gestureInfo.Children.Add(text);
            page.Show(PhoneUi.Dialog("Gestures", gestureInfo, ("Dismiss", page.Dismiss)));
        }, "#222222", "#FFFFFF");
        gesturesButton.Height = 50;
        PhoneUi.AddRow(panel, gesturesButton);
        // Set directly rather than through ShowOverlay, so the page is neither dimmed nor centred.
        _overlay.Child = page;
        _overlay.Visibility = Visibility.Visible;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys are ignored when they come from a ComboBox so typing there does not trigger moves,
        // and while any overlay is open, except Y and N while the insurance question is the open
        // overlay: they close it and answer as YES and NO do. The strategy-error dialog ignores them.
        if (e.OriginalSource is ComboBox) return;
        if (_overlay.Visibility == Visibility.Visible)
        {
            // With a dialog open, only Y or N get through, and only while the insurance question
            // is the dialog; closing it first lets Act accept the answer.
            if (IsAnimating || !Game.InsurancePending || _pendingAction is not null || e.Key is not (Key.Y or Key.N)) return;
            CloseOverlay();
        }
        // Space asks for a new deal; Deal itself refuses during a round.
        if (e.Key == Key.Space) { Deal(); e.Handled = true; return; }
        StrategyAction? action = e.Key switch
        {
            Key.H => StrategyAction.Hit, Key.S => StrategyAction.Stand, Key.D => StrategyAction.Double,
            Key.P => StrategyAction.Split, Key.R => StrategyAction.Surrender, Key.Y => StrategyAction.Insure,
            Key.N => StrategyAction.DontInsure, _ => null
        };
        if (action is { } selected) { Act(selected); e.Handled = true; }
    }

    private void OnTrayClick(object sender, MouseButtonEventArgs e)
    {
        // While animating the tray click does nothing and the event is left unhandled.
        if (IsAnimating) return;
        // Shows the tray counted from the live game, which can be ahead of the presented frame.
        ShowOverlay(PhoneUi.Dialog("Discard Tray", Ui.Image(DiscardImage(), 300, 300), ("Dismiss", CloseOverlay)));
        e.Handled = true;
    }

    private void ToggleCounts()
    {
        _showCounts = !_showCounts;
        Refresh();
    }

    private void OnTableMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!GesturesAllowed) return;
        _gestureStart = e.GetPosition(_table);
        // Capturing the mouse makes the mouse-up arrive even if the button is released outside the
        // table.
        _table.CaptureMouse();
        e.Handled = true;
    }

    private void OnTableMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a drag that began on the table completes a gesture; HandleGesture checks again
        // whether gestures are allowed.
        if (_gestureStart is not { } start) return;
        var end = e.GetPosition(_table);
        _gestureStart = null;
        _table.ReleaseMouseCapture();
        HandleGesture(end - start);
        e.Handled = true;
    }

    private void OnTableRightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-click doubles, following the same gesture rules as drags.
        if (!GesturesAllowed) return;
        Act(StrategyAction.Double);
        e.Handled = true;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Focus();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Permanently stops playback, pending message delays and auto-dealing for this view.
        _animationLifetime.Cancel();
        _table.Clear();
    }
}
