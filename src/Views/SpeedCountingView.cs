/*
 * Runs a phone-styled card-counting drill: a setup screen saves dealing speed, deck count and
 * hands between checks, and starting a session builds a separate, non-persisted blackjack game.
 * Each hand is auto-played to completion in one synchronous pass, and its frames are queued. A 25
 * ms dispatcher timer then hands those frames one at a time to the animated table. When the queue
 * empties, the player either deals the next hand or, after enough hands, types the running count,
 * which is scored and saved to stats. Shared flags (_frameBusy, _awaitingNext, _checkPending,
 * _settingsOpen) and the lifetime token gate the timer ticks, key presses and buttons so these
 * steps cannot overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BelraTix.Models;
using BelraTix.Services;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;

namespace BelraTix.Views;

public sealed class SpeedCountingView : UserControl
{
    private readonly MainWindow _window;
    /// <summary>
    /// Polls for queued frames. Each tick presents at most one frame, and ticks return early while
    /// an animation is still running.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(25) };
    /// <summary>
    /// Its interval is set for each answer in ShowCountFeedback before it starts.
    /// </summary>
    private readonly DispatcherTimer _feedbackTimer = new();
    /// <summary>
    /// Gives a 100 ms gap between closing the entry popup and showing the feedback; its tick
    /// handler stops the timer so it fires once.
    /// </summary>
    private readonly DispatcherTimer _feedbackDelayTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Holds the current hand's frames. NextHand fills it all at once and Step drains it, and
    /// NextHand will not deal again until it is empty.
    /// </summary>
    private readonly Queue<TableFrame> _frames = [];
    /// <summary>
    /// Cancelled on Unloaded and never recreated, so after unload every entry point returns early
    /// and running animations are aborted.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private BlackjackGame? _game;
    private readonly AnimatedTable _table = new() { PhoneLayout = true, Width = 360, Height = 650 };
    private readonly ContentControl _screen = new();
    private readonly PhonePage _page;
    /// <summary>
    /// True while PlayFrameAsync is awaiting, so Step, NextHand and AskCount wait for the animation
    /// to finish.
    /// </summary>
    private bool _frameBusy;
    private bool _started;
    private bool _settingsOpen;
    /// <summary>
    /// Set once a hand's frames are all shown; Space and AskCount act only while it is true.
    /// </summary>
    private bool _awaitingNext;
    /// <summary>
    /// _checkPending lasts from AskCount to CompleteCheck, and _checkAnswered is set once a
    /// parsable answer is scored so it cannot be scored twice.
    /// </summary>
    private bool _checkPending, _checkAnswered;
    /// <summary>
    /// Counts State frames shown since the last check and is compared with SpeedHandsBetweenCount
    /// to decide whether a count is due.
    /// </summary>
    private int _handsSinceCheck;
    /// <summary>
    /// Captured at session start and used to pick the discard tray image.
    /// </summary>
    private int _sessionDecks;
    private bool _lastCountCorrect;
    private readonly Grid _felt = Ui.ImageBackground("game_dashboard_background.png");
    private readonly StackPanel _controls = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.Image _tray;

    public SpeedCountingView(MainWindow window)
    {
        _window = window;
        _page = new(_screen);
        Content = _page;
        _table.HorizontalAlignment = HorizontalAlignment.Left;
        _table.VerticalAlignment = VerticalAlignment.Top;
        _felt.Children.Add(_table);
        _tray = Ui.Image("tray_0.jpg", 90, 126, Stretch.Fill);
        _tray.HorizontalAlignment = HorizontalAlignment.Left;
        _tray.VerticalAlignment = VerticalAlignment.Top;
        // The tray image sits on a coloured border of the same 90 by 126 size.
        _felt.Children.Add(new Border { Width = 90, Height = 126, Background = Ui.Brush("#00876C"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = _tray });
        _felt.Children.Add(_controls);
        Grid chrome = new() { Height = 50, VerticalAlignment = VerticalAlignment.Bottom };
        Button home = PhoneUi.Icon("home.png", "Home", window.ShowHome);
        home.HorizontalAlignment = HorizontalAlignment.Left;
        home.VerticalAlignment = VerticalAlignment.Top;
        home.Margin = new(10, 4, 0, 0);
        Button settings = PhoneUi.Icon("settings.png", "Settings", () => ShowSetup(duringSession: true));
        settings.HorizontalAlignment = HorizontalAlignment.Right;
        settings.VerticalAlignment = VerticalAlignment.Top;
        settings.Margin = new(0, 4, 10, 0);
        chrome.Children.Add(home);
        chrome.Children.Add(settings);
        _felt.Children.Add(chrome);
        _timer.Tick += (_, _) => Step();
        _feedbackTimer.Tick += (_, _) => CompleteCheck();
        _feedbackDelayTimer.Tick += (_, _) => { _feedbackDelayTimer.Stop(); ShowCountFeedback(_lastCountCorrect); };
        // Cancelling the token makes any awaited animation throw OperationCanceledException, which
        // PlayFrameAsync swallows.
        Unloaded += (_, _) => { _timer.Stop(); _feedbackTimer.Stop(); _feedbackDelayTimer.Stop(); _lifetime.Cancel(); _frames.Clear(); _table.Clear(); };
        PreviewKeyDown += (_, e) =>
        {
            // Escape only resumes a session already running; before Start there is nothing to
            // return to.
            if (e.Key == Key.Escape && _settingsOpen && _started) { ResumeFromSettings(); e.Handled = true; return; }
            if (e.Key != Key.Space || !_awaitingNext || _settingsOpen || _checkPending) return;
            // Makes the same choice that ShowNextControl uses for its button label.
            if (_handsSinceCheck >= _window.State.Preferences.SpeedHandsBetweenCount) AskCount();
            else NextHand();
            e.Handled = true;
        };
        // The drill does not deal until the Start Drill button calls Start.
        ShowSetup(duringSession: false);
    }

    private void ShowSetup(bool duringSession = false)
    {
        // Settings cannot replace an open count popup, and nothing is built after unload.
        if (_checkPending || _lifetime.IsCancellationRequested) return;
        _settingsOpen = true;
        // Pausing the timer freezes dealing; ResumeFromSettings restarts it or brings back the
        // next-hand button.
        _timer.Stop();
        _page.Dismiss();
        AppPreferences prefs = _window.State.Preferences;
        StackPanel body = new();
        // Start and the deck count are only offered before a session, because the session game is
        // built once from the deck count.
        if (!duringSession)
        {
            Button start = PhoneUi.PlainButton("Start Drill", Start, "#FFFFFF", "#00B77D");
            start.Style = (Style)Application.Current.FindResource("PrimaryButton");
            start.Height = 80;
            start.FontSize = 24;
            start.Margin = new(45, 30, 45, 35);
            body.Children.Add(start);
        }
        StackPanel speedBlock = new() { Background = Brushes.White };
        TextBlock speedLabel = Ui.Text("Dealing Speed", 19, "#000000", false);
        speedLabel.Margin = new(20, 13, 20, 0);
        speedBlock.Children.Add(speedLabel);
        Slider speed = SpeedSlider(prefs.SpeedDealingSpeed);
        // Saved on every change. PlayFrameAsync reads the speed for each frame, so a change
        // applies from the next animated frame.
        speed.ValueChanged += (_, _) =>
        {
            prefs.SpeedDealingSpeed = (int)speed.Value;
            _window.State.Save();
        };
        speedBlock.Children.Add(speed);
        body.Children.Add(speedBlock);
        body.Children.Add(new Border { Height = .3, Background = Ui.Brush("#BFC0C3"), Margin = new(20, 0, 0, 0) });
        if (!duringSession)
        {
            // After saving, the setup screen is rebuilt so the row shows the new value, in the
            // same session mode.
            Button deckValue = PhoneUi.PlainButton(prefs.SpeedDecks.ToString(), () => Choose("Number of Decks", [2, 4, 6, 8], prefs.SpeedDecks, value => { prefs.SpeedDecks = value; _window.State.Save(); ShowSetup(duringSession); }), "#99999C", "#00000000");
            Grid deckRow = PhoneUi.Row("Number of Decks", deckValue);
            deckRow.Height = 43;
            // A click anywhere on the row acts as a click on its value button.
            deckRow.MouseLeftButtonUp += (_, _) => deckValue.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            PhoneUi.AddRow(body, deckRow);
        }
        Button countValue = PhoneUi.PlainButton(prefs.SpeedHandsBetweenCount.ToString(), () => Choose("Hands Between Count", [ 1, 2, 3, 4], prefs.SpeedHandsBetweenCount, value => { prefs.SpeedHandsBetweenCount = value; _window.State.Save(); ShowSetup(duringSession); }), "#99999C", "#00000000");
        Grid countRow = PhoneUi.Row("Hands Between Count", countValue);
        countRow.Height = 43;
        countRow.MouseLeftButtonUp += (_, _) => countValue.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        PhoneUi.AddRow(body, countRow);
        Grid root = new() { Background = Ui.Brush("#EFEEF3") };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        // The header's back action resumes the session while one is running and goes home
        // otherwise.
        root.Children.Add(Ui.Header("Counting Drill", duringSession ? ResumeFromSettings : _window.ShowHome));
        ScrollViewer scroll = Ui.Scroll(body);
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        _screen.Content = root;
    }

    /// <summary>
    /// Whole steps from 0 to 10 that snap to ticks. The stored value is clamped, so an out-of-range
    /// preference still places the thumb. The template draws a thin track, darker to the left of
    /// the thumb.
    /// </summary>
    internal static Slider SpeedSlider(int value)
    {
        Slider slider = new()
        {
            Minimum = 0, Maximum = 10, Value = Math.Clamp(value, 0, 10), TickFrequency = 1,
            IsSnapToTickEnabled = true, IsMoveToPointEnabled = true, Height = 56, Margin = new(35, 6, 35, 14),
            Template = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Slider">
  <Grid><Track x:Name="PART_Track" VerticalAlignment="Center">
    <Track.DecreaseRepeatButton><RepeatButton Command="Slider.DecreaseLarge"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Height="2" Background="#9B9B9F"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
    <Track.Thumb><Thumb Width="25" Height="25"><Thumb.Template><ControlTemplate TargetType="Thumb"><Ellipse Fill="#E1E4E5" Stroke="#DCDDDF" StrokeThickness=".5"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
    <Track.IncreaseRepeatButton><RepeatButton Command="Slider.IncreaseLarge"><RepeatButton.Template><ControlTemplate TargetType="RepeatButton"><Border Height="2" Background="#F4F4F4"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
  </Track></Grid>
</ControlTemplate>
""")
        };
        AutomationProperties.SetName(slider, "Dealing Speed");
        return slider;
    }
    private void Choose(string title, IReadOnlyList<int> choices, int current, Action<int> select) =>
        _page.Choose(title, choices, current, select, null);

    /// <summary>
    /// Repeat calls after the session has begun, or after unload, do nothing.
    /// </summary>
    public void Start() { if (!_started && !_lifetime.IsCancellationRequested) StartSession(); }

    /// <summary>
    /// Uses its own AppState with persistence off and no betting, deviations, surrender or
    /// resplits. It copies only the dealer, doubling and shoe rules from the main settings.
    /// </summary>
    private void StartSession()
    {
        AppPreferences prefs = _window.State.Preferences;
        GameSettings sessionSettings = _window.State.Settings;
        _sessionDecks = prefs.SpeedDecks;
        AppState state = new()
        {
            PersistenceEnabled = false,
            Settings = new()
            {
                NumberOfDecks = _sessionDecks, Betting = false, UseDeviations = false,
                ResplitLimit = 0, Surrender = false, ResplitAces = false,
                DealerHitsSoft17 = sessionSettings.DealerHitsSoft17,
                DoubleAfterSplit = sessionSettings.DoubleAfterSplit,
                DoublingRule = sessionSettings.DoublingRule,
                RoundDeckTo = sessionSettings.RoundDeckTo,
                DeckPenetration = sessionSettings.DeckPenetration
            }
        };
        _game = new(state);
        // No betting in this drill.
        _handsSinceCheck = 0;
        _started = true;
        _settingsOpen = false;
        // Clears leftovers from any earlier state before the felt is shown and the first hand is
        // dealt.
        _frames.Clear();
        _table.Clear();
        _page.Dismiss();
        _screen.Content = _felt;
        NextHand();
    }

    private void ResumeFromSettings()
    {
        if (!_started || _lifetime.IsCancellationRequested) return;
        _settingsOpen = false;
        _page.Dismiss();
        _screen.Content = _felt;
        if (_awaitingNext) ShowNextControl(); else _timer.Start();
    }

    private void NextHand()
    {
        // Deals only after the previous hand's frames have all played and when no count check is
        // open.
        if (_game is null || _frameBusy || _frames.Count != 0 || _checkPending || _lifetime.IsCancellationRequested) return;
        _awaitingNext = false;
        _controls.Children.Clear();
        // Register counted frames before StartRound.
        _game.FrameProduced += EnqueueCountingFrame;
        try
        {
            _game.StartRound();
            // Caps the round at 100 actions so a round that never completes cannot hang the UI
            // thread. The frames produced so far are still shown.
            int safeguard = 0;
            while (!_game.RoundComplete && safeguard++ < 100)
            {
                StrategyAction action = _game.SuggestedAction;
                // HitOrStand is played as Stand.
                if (action == StrategyAction.HitOrStand) action = StrategyAction.Stand;
                _game.TakeAction(action);
            }
        }
        finally
        {
            // Unsubscribing in finally means a round that throws does not leave the handler
            // attached, which would queue frames twice on the next hand.
            _game.FrameProduced -= EnqueueCountingFrame;
        }
        // The final State snapshot ends each hand's queue, and presenting it is what advances
        // _handsSinceCheck.
        _frames.Enqueue(_game.Snapshot(TableChange.State));
        _timer.Start();
    }

    private void EnqueueCountingFrame(TableFrame frame)
    {
        // Result frames are dropped, so hand outcomes are never shown in this drill.
        if (frame.Change != TableChange.Result) _frames.Enqueue(frame);
    }

    private void Step()
    {
        if (!_started || _settingsOpen || _checkPending || _frameBusy || _awaitingNext || _lifetime.IsCancellationRequested) return;
        if (_frames.TryDequeue(out TableFrame? frame))
        {
            // The animated path is fire-and-forget, and _frameBusy holds off later ticks. Without
            // animation, each tick shows one frame instantly, so frames advance every 25 ms.
            if (_window.CanAnimate) _ = PlayFrameAsync(frame);
            else
            {
                _table.Present(frame);
                UpdateTray(frame);
                if (frame.Change == TableChange.State) _handsSinceCheck++;
            }
            return;
        }
        // An empty queue means the hand is fully shown, so dealing pauses until the player chooses
        // what happens next.
        _timer.Stop();
        _awaitingNext = true;
        ShowNextControl();
    }

    private void ShowNextControl()
    {
        _controls.Children.Clear();
        bool countDue = _handsSinceCheck >= _window.State.Preferences.SpeedHandsBetweenCount;
        Button next = PhoneUi.PlainButton(countDue ? "Enter Count" : "Next Hand", countDue ? AskCount : NextHand, "#FFFFFF", "#00B77D");
        next.Style = (Style)Application.Current.FindResource("PrimaryButton");
        next.FontSize = 15;
        next.FontWeight = FontWeights.Bold;
        next.Padding = new(15);
        next.Height = 50;
        _controls.Children.Add(next);
    }

    private async Task PlayFrameAsync(TableFrame frame)
    {
        _frameBusy = true;
        try
        {
            int speed = _window.State.Preferences.SpeedDealingSpeed;
            int duration = AnimatedTable.CountingDuration(speed);
            // A State frame first sweeps the cards already on the table over duration minus 100
            // ms, then appears with no animation. For example, if CountingDuration gave 500, the
            // sweep would take 400 ms. Other frames animate over the full duration.
            if (frame.Change == TableChange.State && _table.VisibleCardCount > 0)
                await _table.CollectAsync(duration - 100, _lifetime.Token);
            await _table.PresentAsync(frame, frame.Change == TableChange.State ? 0 : duration, _lifetime.Token, countingFlip: true);
            UpdateTray(frame);
            if (frame.Change == TableChange.State) _handsSinceCheck++;
        }
        catch (OperationCanceledException) { }
        finally { _frameBusy = false; }
    }

    /// <summary>
    /// The tray picture depends on the session deck count and how many cards each frame reports as
    /// discarded.
    /// </summary>
    private void UpdateTray(TableFrame frame) => _tray.Source = Ui.ImageSource(Ui.DiscardImageName(_sessionDecks, frame.DiscardedCards));

    private void AskCount()
    {
        // Opens only between hands, with no animation running, no settings open and no check
        // already showing.
        if (!_awaitingNext || _checkPending || _frameBusy || _settingsOpen || _lifetime.IsCancellationRequested) return;
        _timer.Stop();
        _checkPending = true;
        _checkAnswered = false;
        _controls.Children.Clear();
        StackPanel body = new();
        Grid entryRow = new() { Height = 68 };
        TextBlock placeholder = Ui.Text("Enter count", 19, "#AAAAAA", false);
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        TextBox answer = new()
        {
            Background = Brushes.Transparent, BorderThickness = new(0), FontSize = 20,
            Foreground = Brushes.Black, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new(10), MaxLength = 5
        };
        answer.PreviewTextInput += (_, e) =>
        {
            // Builds the text as it would read after the typed input replaces the selection. Only
            // an optional leading minus followed by up to five digits is allowed: typing 3 after
            // "-" gives "-3" and is accepted, while a letter is rejected.
            string proposed = answer.Text.Remove(answer.SelectionStart, answer.SelectionLength).Insert(answer.SelectionStart, e.Text);
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(proposed, @"^-?\d{0,5}$");
        };
        answer.TextChanged += (_, _) => placeholder.Visibility = answer.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(answer, "Enter count");
        entryRow.Children.Add(placeholder);
        entryRow.Children.Add(answer);
        body.Children.Add(entryRow);
        body.Children.Add(Ui.Divider());
        Action checkAnswer = () =>
        {
            if (_checkAnswered || !_checkPending) return;
            // Empty text or a lone "-" does not parse, so the popup simply stays open.
            if (!int.TryParse(answer.Text.Trim(), out int value)) return;
            // Set before scoring so that Enter and a CHECK click together record only one check.
            _checkAnswered = true;
            // Compared with the game's running count at this moment, which includes every card
            // dealt in the hands already played.
            bool correct = value == _game!.RunningCount;
            _window.State.Stats.CountChecks++;
            if (correct) _window.State.Stats.CorrectCountChecks++;
            _window.State.Save();
            _lastCountCorrect = correct;
            _page.Dismiss();
            // Feedback is shown by the delay timer after the popup has closed.
            _feedbackDelayTimer.Start();
        };
        Button check = PhoneUi.PlainButton("CHECK", checkAnswer, "#13B578", "#00000000");
        check.FontSize = 20;
        check.FontWeight = FontWeights.Bold;
        check.Height = 63;
        body.Children.Add(check);
        _page.Show(PhoneUi.Rounded(body, 320, 15));
        answer.KeyDown += (_, e) => { if (e.Key == Key.Enter) { checkAnswer(); e.Handled = true; } };
        // Queued at Input priority so focus is set after the popup shown above has been added and
        // laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => answer.Focus());
    }

    private void ShowCountFeedback(bool correct)
    {
        // Checked again because the view may have unloaded, or the check may have closed, during
        // the delay.
        if (_lifetime.IsCancellationRequested || !_checkPending || !_checkAnswered) return;
        TextBlock text = Ui.Text(correct ? "Correct!" : $"Incorrect\nThe count is: {_game!.RunningCount}", 18, "#000000");
        text.TextAlignment = TextAlignment.Center;
        Border border = new() { Child = text, Padding = new(15), MinHeight = 68 };
        _page.Show(PhoneUi.Rounded(border, 320, 15));
        // A wrong answer stays up longer (2300 ms against 1000) so the correct count can be read.
        _feedbackTimer.Interval = TimeSpan.FromMilliseconds(correct ? 1000 : 2300);
        _feedbackTimer.Start();
    }

    private void CompleteCheck()
    {
        if (!_checkPending || !_checkAnswered || _lifetime.IsCancellationRequested) return;
        _feedbackTimer.Stop();
        _page.Dismiss();
        // The counter and flags are cleared before NextHand, which refuses to deal while
        // _checkPending is set.
        _handsSinceCheck = 0;
        _checkPending = _checkAnswered = false;
        NextHand();
    }
}
