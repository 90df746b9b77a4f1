/*
 * Exercises the blackjack trainer in-process and stops at the first broken expectation. It drives
 * the game engine, the strategy service and the WPF views directly, and writes PNG renders and a
 * results log into an output folder. Run calls the suites in a fixed order, and each suite appends
 * one PASS line to the shared Log. A failed Check throws; Run catches it, logs FAIL with the
 * exception and returns 1. Most scenarios hand BlackjackGame or GameView a scripted card list
 * padded with tens, so every deal can be traced card by card. Asynchronous animation checks run
 * inside nested dispatcher frames on the UI thread.
 */
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelraTix.Models;
using BelraTix.Services;
using BelraTix.Views;

namespace BelraTix.Diagnostics;

/// <summary>
/// Neither static field is reset in Run, so a second call in the same process would add to the
/// earlier assertion count and keep the earlier log lines.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Incremented by every Check call, whether it passes or fails, and reported with thousands
    /// separators in the final PASS line.
    /// </summary>
    private static int _assertions;
    /// <summary>
    /// Lines are kept in the order the suites finish. Run writes them to test-results.txt on both
    /// the success path and the failure path.
    /// </summary>
    private static readonly List<string> Log = [];

    /// <summary>
    /// Blocks until the async animation checks finish while still letting the dispatcher run queued
    /// work. Continuations of Task.Delay and of the table's animations resume on this dispatcher;
    /// without a pumped frame they would never run and the await chain would stall.
    /// </summary>
    private static void AnimationTests(string output)
    {
        var done = new DispatcherFrame();
        var task = CheckAnimationsAsync(output);
        // ContinueWith fires on success, fault and cancellation alike, so the nested frame is
        // always released. BeginInvoke makes the release happen on the dispatcher thread that owns
        // the frame.
        task.ContinueWith(_ => Application.Current.Dispatcher.BeginInvoke(() => done.Continue = false));
        Dispatcher.PushFrame(done);
        // GetResult rethrows the task's own exception, such as a failed Check, so it reaches Run's
        // catch unwrapped rather than as an AggregateException.
        task.GetAwaiter().GetResult();
    }

    private static async Task CheckAnimationsAsync(string output)
    {
        // The checked points fit 800 minus 80 per speed step, for example speed 5 gives 800 − 400
        // = 400. Speed 10 would give 0 by that rule, but 100 is expected instead.
        Check(AnimatedTable.DrillDuration(1) == 720 && AnimatedTable.DrillDuration(5) == 400 && AnimatedTable.DrillDuration(10) == 100, "Drill timing must match APK, including the 100ms maximum-speed fallback.");
        // Worked values for (11 − speed) × 100: speed 1 gives 1000, speed 5 gives 600, and speed
        // 10 gives 100.
        Check(AnimatedTable.CountingDuration(1) == 1000 && AnimatedTable.CountingDuration(5) == 600 && AnimatedTable.CountingDuration(10) == 100, "Counting timing must match (11-speed)*100 from APK.");
        Check(AnimatedTable.DrillDuration(0) == 800 && AnimatedTable.CountingDuration(0) == 1100, "Both APK speed sliders must preserve their zero endpoint.");

        var state = State();
        state.Settings.NumberOfHands = 2;
        // Two hands receive cards in the order hand 1, hand 2, dealer hole, hand 1, hand 2, dealer
        // upcard. Here that makes hands 5,6 and 8,8, a hole 10 and an upcard 7, with the padding
        // tens dealt after.
        var game = new BlackjackGame(state, new[] { 5, 8, 10, 6, 8, 7, 10, 3, 2, 10, 9 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        var frames = new List<TableFrame>();
        // Every frame the engine emits lands in this list. It is cleared before each later action,
        // so frames[0] is always the first frame of that action.
        game.FrameProduced += frames.Add;
        game.StartRound();
        Check(frames.Select(f => f.Change).SequenceEqual([TableChange.Reset, TableChange.PlayerCard, TableChange.PlayerCard, TableChange.DealerCard, TableChange.PlayerCard, TableChange.PlayerCard, TableChange.Focus, TableChange.DealerCard]), "Two-hand deal order must match the APK, including focus before the upcard.");
        // Frame 3 is the hole card. Only 5 (+1) and 8 (0) are visible by then, so a running count
        // of 1 shows that the hidden 10 was not counted.
        Check(frames[3].RunningCount == 1 && frames[3].DealerCards.Length == 1 && !frames[3].DealerHoleRevealed, "Face-down dealer card must not leak into the animated running count.");

        // Kept so that the check after the double can prove later engine changes did not rewrite a
        // frame already handed out.
        var firstFrame = frames[1];
        // The same 1000 × 430 size is used in SaveTable, so Canvas positions read here match the
        // saved images.
        var table = new AnimatedTable { ShowTotals = true, Background = Ui.Brush("#066750") };
        table.Measure(new Size(1000, 430));
        table.Arrange(new Rect(0, 0, 1000, 430));
        table.Present(frames[0]);
        // Presented with a 200 ms duration and no cancellation. Single() on the next line then
        // requires that exactly one card image exists while the first deal is still moving.
        var moving = table.PresentAsync(frames[1], 200, default, false);
        var card = table.Children.OfType<Image>().Single();
        Check(!moving.IsCompleted && table.VisibleCardCount == 1, "Cards must appear individually while the movement is pending.");
        // The sample at 85 ms is less than halfway through the 200 ms move. A gap of more than 100
        // px between it and the final Left shows the card was translated across the table rather
        // than placed at its target and faded in.
        await Task.Delay(85);
        var origin = Canvas.GetLeft(card);
        table.UpdateLayout();
        SaveTable(table, output, "animation-moving.png");
        await moving;
        var destination = Canvas.GetLeft(card);
        Check(Math.Abs(origin - destination) > 100, $"Card must travel from the shoe to its hand, not just fade. Origin={origin}, destination={destination}, base={card.GetAnimationBaseValue(Canvas.LeftProperty)}.");

        // The remaining deal frames are applied without animation, followed by a full State
        // snapshot, to bring the table to the decision point.
        foreach (var frame in frames.Skip(2)) table.Present(frame);
        table.Present(game.Snapshot(TableChange.State));
        SaveTable(table, output, "animation-two-hands.png");
        frames.Clear();
        // Hand 1 is 5,6, so the double draws the next card, a padding 10.
        game.TakeAction(StrategyAction.Double, true);
        Check(frames[0].Change == TableChange.PlayerCard && frames[0].PlayerHands[0].IsDoubled, "Double state must precede the rotated deal.");
        table.Present(frames[0]);
        // The casts assume each card's RenderTransform is a TransformGroup whose second child is
        // the RotateTransform. Any other shape throws and fails the run through Run's catch.
        Check(table.Children.OfType<Image>().Any(i => ((RotateTransform)((TransformGroup)i.RenderTransform).Children[1]).Angle == 90), "Double-down card must be rotated 90 degrees.");
        Check(firstFrame.PlayerHands[0].Cards.Count == 1 && firstFrame.PlayerHands[1].Cards.Count == 0 && !firstFrame.PlayerHands[0].IsDoubled, "Later engine changes must not mutate old frames.");

        frames.Clear();
        // Hand 2 holds 8,8, so splitting it yields three hands.
        game.TakeAction(StrategyAction.Split, true);
        Check(frames[0].Change == TableChange.Split && frames[0].PlayerHands.Length == 3, "Split must precede replacement cards.");
        var beforeSplitCount = table.VisibleCardCount;
        // A short 40 ms animation is enough here. Only the card count is compared, and it must not
        // grow while one card moves to the new hand.
        await table.PresentAsync(frames[0], 40, default, false);
        Check(table.VisibleCardCount == beforeSplitCount, "Split must move the existing card without cloning it.");
        foreach (var frame in frames.Skip(1)) table.Present(frame);
        SaveTable(table, output, "animation-split.png");
        // Standing until the round ends lets the dealer reveal. The frames list still holds every
        // frame since the split, so the Reveal frame can be found among them.
        while (!game.RoundComplete)
            game.TakeAction(StrategyAction.Stand, true);
        var reveal = frames.First(f => f.Change == TableChange.Reveal);
        // The with-expression copies the reveal frame as a plain State change with the hole still
        // hidden, so the table shows the card back before the flip starts.
        table.Present(reveal with { Change = TableChange.State, DealerHoleRevealed = false });
        // ImageSource has no equality override, so this comparison is by reference. It only finds
        // the card when Ui.ImageSource returns the same object for the same asset name.
        var dealerHole = table.Children.OfType<Image>().Single(i => i.Source == Ui.ImageSource("hole_card.png"));
        var flipping = table.PresentAsync(reveal, 100, default, false);
        Check(dealerHole.Source == Ui.ImageSource("hole_card.png") && !flipping.IsCompleted, "Flip must begin with the card back.");
        await flipping;
        // The same Image element that showed the back must now show the face of DealerCards[0],
        // the hole card, so the flip changes the source in place.
        Check(dealerHole.Source == Ui.ImageSource(reveal.DealerCards[0].AssetName), "Flip must reveal the original face.");
        table.Present(game.Snapshot(TableChange.State));
        SaveTable(table, output, "animation-result.png");
        await table.CollectAsync(10, default);
        Check(table.VisibleCardCount == 0 && table.Children.Count == 0, "Collection must remove all cards and labels.");

        // The table is repopulated with a hidden hole so the cancellation case has a live flip to
        // interrupt.
        table.Present(reveal with { DealerHoleRevealed = false, Change = TableChange.State });
        using var cancellation = new CancellationTokenSource();
        var cancelled = table.PresentAsync(reveal, 200, cancellation.Token, false);
        cancellation.Cancel();
        table.Clear();
        // If the await completes normally, Check(false) throws InvalidOperationException. The
        // catch below does not handle that type, so it fails the run. TaskCanceledException
        // derives from OperationCanceledException and is caught.
        try { await cancelled; Check(false, "Cancelled animation must throw cancellation."); }
        catch (OperationCanceledException) { Check(table.VisibleCardCount == 0, "Leaving the screen must not resurrect pending cards."); }

        // OnLoad caching decodes all frames from the pack URI immediately, so Frames can be
        // inspected straight away.
        var icon = new IconBitmapDecoder(new Uri("pack://application:,,,/Assets/app.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        Check(icon.Frames.Count == 7 && icon.Frames.Max(f => f.PixelWidth) == 256, "Native icon must contain the original artwork at seven Windows sizes.");
        await CheckAnimatedControlsAsync();
        Log.Add("PASS: APK animation timings, ordered two-hand deals, hidden counts, detached frames, movement, split reuse, 90-degree doubles, flip, collection, cancellation and seven-size Windows icon.");
    }

    /// <summary>
    /// Drives a real GameView and SpeedCountingView against the live clock at the fastest speeds,
    /// 10, with the window in animation test mode. The scripted shoe gives a hand of 5,6 against a
    /// hole 10 and upcard 7.
    /// </summary>
    private static async Task CheckAnimatedControlsAsync()
    {
        var state = State();
        state.Preferences.DealingSpeed = 10;
        state.Preferences.SpeedDealingSpeed = 10;
        var window = new MainWindow(state);
        window.AnimationTestMode = true;
        var game = new GameView(window, new[] { 5, 10, 6, 7, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        // The deal click starts the animation queue. The Hit, Deal and ShowPreferences calls that
        // follow happen while it runs and must all be ignored: no decision is recorded and the
        // hand keeps two cards.
        Click(game, "Deal");
        Check(game.IsAnimating, "Real game controller must wait for the deal sequence.");
        game.Act(StrategyAction.Hit);
        game.Deal();
        game.ShowPreferences();
        Check(state.Stats.Decisions.Count == 0 && game.Game.PlayerHands[0].Cards.Count == 2, "Repeated keys/actions during dealing must not change the hand or open settings.");
        // WaitAsync throws TimeoutException after 20 s. That propagates like a failed Check.
        await game.AnimationCompletion.WaitAsync(TimeSpan.FromSeconds(20));
        Check(!game.IsAnimating, "Actions must unlock after the deal.");

        // Doubling 5,6 draws a 10, which ends the only hand, so the engine finishes the round at
        // once while the view is still animating. The displayed bankroll must stay at 10000 until
        // the visible dealer sequence ends.
        Click(game, "DBL");
        Check(game.IsAnimating && game.Game.RoundComplete && !Descendants<Button>(game).Any(b => Equals(b.Content, "Deal")), "Completed engine result must not expose next-hand controls before animation ends.");
        Check(game.PresentedBankroll == 10000, "Bankroll must not reveal settlement before the visible dealer sequence.");
        var collectingTable = Descendants<AnimatedTable>(game).Single();
        var previousCount = collectingTable.VisibleCardCount;
        // Polling every 10 ms measures how long card collection takes. The clock starts at the
        // first drop in visible cards that still leaves some cards on the table, and it stops when
        // the count first reaches zero.
        Stopwatch? collectionClock = null;
        var remainingAfterFirstRemoval = 0;
        var collectionMilliseconds = 0L;
        var collectionDeadline = DateTime.UtcNow.AddSeconds(20);
        while (!game.AnimationCompletion.IsCompleted && DateTime.UtcNow < collectionDeadline)
        {
            await Task.Delay(10);
            var currentCount = collectingTable.VisibleCardCount;
            if (collectionClock is null && currentCount < previousCount && currentCount > 0)
            {
                collectionClock = Stopwatch.StartNew();
                // The number of cards left after the first removal sets the timing bounds checked
                // after the loop.
                remainingAfterFirstRemoval = currentCount;
            }

            // The zero guard keeps only the first moment the table empties. Later polls do not
            // overwrite it.
            if (collectionClock is not null && currentCount == 0 && collectionMilliseconds == 0)
                collectionMilliseconds = collectionClock.ElapsedMilliseconds;
            previousCount = currentCount;
        }

        await game.AnimationCompletion.WaitAsync(TimeSpan.FromSeconds(20));
        // Worked bounds for 3 remaining cards: at least 3 × 200 = 600 ms and under 3 × 400 + 120 =
        // 1320 ms. If collection was never seen, the remaining count is 0 and the first condition
        // fails.
        Check(remainingAfterFirstRemoval > 0 && collectionMilliseconds >= remainingAfterFirstRemoval * 200 && collectionMilliseconds < remainingAfterFirstRemoval * 400 + 120, $"Collection must keep 250ms movements without 500ms inter-card gaps; {remainingAfterFirstRemoval} remaining cards took {collectionMilliseconds}ms.");
        Check(Descendants<AnimatedTable>(game).Single().VisibleCardCount == 0, "Completed round must collect cards before unlocking the next deal.");
        Click(game, "Deal");
        Check(game.IsAnimating, "Next deal must start its own animation.");
        // Raising UnloadedEvent stands in for navigating away. The queued next-deal animation must
        // finish within 2 s and leave the table empty.
        game.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        await game.AnimationCompletion.WaitAsync(TimeSpan.FromSeconds(2));
        Check(!game.IsAnimating && Descendants<AnimatedTable>(game).Single().VisibleCardCount == 0, "Navigation must cancel the controller queue without repainting its old screen.");

        var counting = new SpeedCountingView(window);
        // The counting drill advances on its own timers. Each loop polls every 25 ms for the next
        // button, up to a 12 s deadline, and the Check after it fails if the button never
        // appeared.
        Click(counting, "Start Drill");
        var deadline = DateTime.UtcNow.AddSeconds(12);
        while (!Descendants<Button>(counting).Any(b => Equals(b.Content, "Next Hand")) && DateTime.UtcNow < deadline)
            await Task.Delay(25);
        Check(Descendants<Button>(counting).Any(b => Equals(b.Content, "Next Hand")), "Animated counting must reach Next Hand without overlapping frames.");
        Click(counting, "Next Hand");
        deadline = DateTime.UtcNow.AddSeconds(12);
        while (!Descendants<Button>(counting).Any(b => Equals(b.Content, "Enter Count")) && DateTime.UtcNow < deadline)
            await Task.Delay(25);
        Check(Descendants<Button>(counting).Any(b => Equals(b.Content, "Enter Count")), "Counting must reach the count prompt after exactly two animated hands.");
        counting.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        Log.Add("PASS: live-clock game/counting controllers, gap-free 250ms card collection, blocked rapid input, deferred payout, next-round cleanup and unload cancellation.");
    }

    /// <summary>
    /// Lays the table out again at 1000 × 430 before rendering, so each saved image reflects the
    /// current children. Rendering uses 96 DPI, so one pixel equals one layout unit. File.Create
    /// overwrites an earlier image with the same name.
    /// </summary>
    private static void SaveTable(AnimatedTable table, string output, string name)
    {
        table.Measure(new Size(1000, 430));
        table.Arrange(new Rect(0, 0, 1000, 430));
        table.UpdateLayout();
        var bitmap = new RenderTargetBitmap(1000, 430, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(table);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(output, name));
        encoder.Save(stream);
    }

    /// <summary>
    /// Replays scripted single-hand and two-hand rounds through BlackjackGame alone, with no views.
    /// Starting from a bankroll of 10000, the checks imply a base bet of 5 per hand, for example
    /// 10007.5 after a 3:2 natural.
    /// </summary>
    private static void LogicParityTests()
    {
        var first = State();
        // Deal order is player, dealer hole, player, dealer upcard. That gives the player 8,8, a
        // hole 10 and an upcard 7, with 3, 10, 2 and 9 waiting in the shoe.
        var invalidReplay = Game(first, 8, 10, 8, 7, 3, 10, 2, 9);
        var invalidFrames = new List<TableFrame>();
        invalidReplay.FrameProduced += invalidFrames.Add;
        var trueCount = invalidReplay.RunningCount;
        var cardsRemaining = invalidReplay.CardsRemaining;
        // The split deals only to the first hand, so it receives the 3 and becomes 8,3. The 3
        // counts +1, and the 10 stays in the shoe for later.
        invalidReplay.TakeAction(StrategyAction.Split, true);
        Check(invalidReplay.PlayerHands[0].Cards.Select(c => c.HardValue).SequenceEqual([8, 3]) && invalidReplay.PlayerHands[1].Cards.Count == 1, "APK split must deal only to the active hand.");
        Check(invalidReplay.CardsRemaining == cardsRemaining - 1 && invalidReplay.RunningCount == trueCount + 1, "An inactive split hand must not consume or expose its future card.");
        Check(invalidFrames.Select(f => f.Change).SequenceEqual([TableChange.Split, TableChange.PlayerCard]), "Split presentation must precede exactly one initial replacement card.");
        var splitFrame = invalidFrames[0];
        invalidFrames.Clear();
        // Doubling 8,3 draws the 10 for 21. Only then does hand 2 receive the 2 and become 8,2,
        // with a Focus frame between the two deals.
        invalidReplay.TakeAction(StrategyAction.Double, true);
        Check(invalidReplay.ActiveHandIndex == 1 && invalidReplay.PlayerHands[0].BestValue == 21 && invalidReplay.PlayerHands[1].Cards.Select(c => c.HardValue).SequenceEqual([8, 2]), "First-hand double must consume its card before the next split hand receives a card.");
        Check(invalidFrames.Select(f => f.Change).SequenceEqual([TableChange.PlayerCard, TableChange.Focus, TableChange.PlayerCard]), "Focus animation must precede dealing into the next split hand.");
        Check(invalidFrames[1].PlayerHands[1].Cards.Count == 1 && splitFrame.PlayerHands.All(h => h.Cards.Count == 1), "Split and focus frames must remain immutable when subsequent cards are dealt.");
        invalidReplay.TakeAction(StrategyAction.Double, true);
        // The second double draws the 9 for 19. Both doubled bets of 10 beat the dealer's 17,
        // giving 10000 + 20 = 10020.
        Check(invalidReplay.RoundComplete && first.Bankroll == 10020, "Delayed split draws must settle both doubles with the correct original-shoe order.");

        first = State();
        first.Settings.ResplitLimit = 0;
        // The player gets 8,8 and the first split hands 8 to the first hand, making it a pair of
        // depth 1.
        var cannotResplit = Game(first, 8, 10, 8, 7, 8);
        Check(cannotResplit.IsActionAvailable(StrategyAction.Split), "APK allows the first split when resplit limit is zero.");
        cannotResplit.TakeAction(StrategyAction.Split, true);
        Check(!cannotResplit.IsActionAvailable(StrategyAction.Split) && cannotResplit.ActiveHand.SplitDepth == 1, "Zero resplits must reject a split descendant, not the original pair.");

        first = State();
        first.Settings.ResplitLimit = 2;
        // Resplit limit 2 with the player on 8,8. The first split makes hand 1 into 8,8 at depth
        // 1, and the resplit makes it 8,8 again at depth 2, giving three hands. The two stands
        // then send 10 to the middle hand and 8 to the last hand, which is 8,8 at depth 1.
        var tree = Game(first, 8, 10, 8, 7, 8, 8, 10, 8, 10, 10);
        tree.TakeAction(StrategyAction.Split, true);
        tree.TakeAction(StrategyAction.Split, true);
        Check(tree.PlayerHands.Count == 3 && !tree.IsActionAvailable(StrategyAction.Split) && tree.ActiveHand.CanSplit && tree.ActiveHand.SplitDepth == 2, "Resplit limit must constrain branch depth even below the global four-hand cap.");
        tree.TakeAction(StrategyAction.Stand, true);
        tree.TakeAction(StrategyAction.Stand, true);
        Check(tree.ActiveHandIndex == 2 && tree.IsActionAvailable(StrategyAction.Split) && tree.ActiveHand.SplitDepth == 1, "A shallower sibling may still split when its own depth allows it.");
        tree.TakeAction(StrategyAction.Split, true);
        Check(tree.PlayerHands.Count == 4, "A two-level split tree may produce four hands.");
        while (!tree.RoundComplete) tree.TakeAction(StrategyAction.Stand, true);

        first = State();
        first.Settings.ResplitAces = false;
        // The player gets A,A against hole 9 and upcard 7. The split hands an ace to the first
        // hand and a 10 to the second, and both split-ace hands finish with two cards.
        var aces = Game(first, 1, 9, 1, 7, 1, 10, 10);
        aces.TakeAction(StrategyAction.Split, true);
        Check(aces.RoundComplete && aces.PlayerHands.All(h => h.Cards.Count == 2) && aces.PlayerHands.All(h => h.IsCompleted), "When ace resplits are disabled, even A,A takes one replacement card and auto-completes.");

        first = State();
        first.Settings.NumberOfHands = 2;
        // In the two-hand order the hands get 10,9 and 9,8, with a hole 10 under an upcard ace.
        // The dealer has blackjack, so each 5 bet loses while 2.5 of insurance wins 5, and the
        // bankroll stays at 10000. Revealing the hole 10 lowers the count by exactly one.
        var insurance = Game(first, 10, 9, 10, 9, 8, 1);
        var insuranceCount = insurance.RunningCount;
        Check(insurance.InsurancePending && insurance.IsActionAvailable(StrategyAction.Insure) && !insurance.IsActionAvailable(StrategyAction.Stand), "Insurance must block ordinary decisions until answered.");
        insurance.TakeAction(StrategyAction.Insure, true);
        Check(insurance.RoundComplete && first.Bankroll == 10000 && insurance.RunningCount == insuranceCount - 1 && first.Stats.Hands.Sum(h => h.Amount) == 0, "Both initial hands must be insured and a dealer blackjack counted exactly once.");

        foreach (var rounding in Enum.GetValues<DeckRounding>())
        {
            first = State();
            first.Settings.RoundDeckTo = rounding;
            // The shoe holds 61 cards, and 57 remain after the deal, about 1.1 decks. The running
            // count is −3 from the player's 10,10 and the upcard 10, with the hole 7 not yet
            // counted.
            var replay = new BlackjackGame(first, new[] { 10, 7, 10, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 57)));
            replay.StartRound();
            // Rounding 57/52 upward gives 2 full decks, 1.5 in halves, or 1.25 for any other
            // rounding value. In C#, the int cast truncates toward zero, so the expected true
            // counts are −1, −2 and −2.
            double expectedUnits = rounding == DeckRounding.Full ? 2 : rounding == DeckRounding.Half ? 1.5 : 1.25;
            Check(replay.DecksRemaining == expectedUnits && replay.RunningCount == -3 && replay.TrueCount == (int)(-3 / expectedUnits), "APK rounds decks upward by the selected increment and truncates negative true counts toward zero.");
        }

        foreach (var h17 in new[] { true, false })
        {
            first = State();
            first.Settings.DealerHitsSoft17 = h17;
            // The player gets 10,8 against hole ace and upcard 6, a soft 17. With H17 the dealer
            // draws a 2 for 19 and the 5 bet loses, giving 9995. With S17 the dealer stands and 18
            // wins, giving 10005.
            var dealer = Game(first, 10, 1, 8, 6, 2);
            dealer.TakeAction(StrategyAction.Stand, true);
            Check(dealer.DealerCards.Count == (h17 ? 3 : 2) && first.Bankroll == (h17 ? 9995 : 10005), "H17/S17 must drive both dealer drawing and settlement.");
        }

        first = State();
        first.Settings.Behavior = ForcedBehavior.DealSoftHands;
        var soft = Game(first, 1, 9, 1, 7);
        Check(soft.PlayerHands[0].Cards.All(c => c.Rank == Rank.Ace), "The APK soft drill allows a second Ace; only the first card is forced.");
        first = State();
        first.Settings.Behavior = ForcedBehavior.DealHardHands;
        var hard = Game(first, 8, 10, 8, 7, 5);
        Check(!hard.PlayerHands[0].HasAce && hard.PlayerHands[0].Cards[0].Rank != hard.PlayerHands[0].Cards[1].Rank, "Hard-hand practice must avoid Aces and identical-rank pairs when alternatives exist.");
        first = State();
        first.Settings.Behavior = ForcedBehavior.DealSplits;
        var pair = Game(first, 11, 10, 13, 7, 11);
        Check(pair.PlayerHands[0].Cards.All(c => c.Rank == Rank.Jack), "APK forced pairs match the face rank, not merely the ten-valued total.");

        foreach (var rule in new[] { 0, 1, 2 })
        {
            // Rule 0 accepts any two-card total. Rule 1 accepts 9 to 11 and rule 2 accepts 10 or
            // 11. Each total is built as a 2 plus the rest, for example total 8 as 2,6.
            var elevenTo = new GameSettings { DoublingRule = rule };
            foreach (var total in new[] { 8, 9, 10, 11, 12 })
            {
                var legalHand = H(2, total - 2);
                var actual = StrategyService.CanDouble(legalHand, elevenTo);
                var expected = rule == 0 || (rule == 1 && total is >= 9 and <= 11) || (rule == 2 && total is >= 10 and <= 11);
                Check(actual == expected, "Doubling eligibility must match the selected APK rule.");
            }

            var afterSplit = H(5, 5);
            afterSplit.IsFromSplit = true;
            // This setting is changed after the total loop, so it only affects the split-hand
            // check below.
            elevenTo.DoubleAfterSplit = false;
            Check(!StrategyService.CanDouble(afterSplit, elevenTo), "No-DAS must reject doubling any split hand.");
        }

        first = State();
        var handReplay = Game(first, 5, 10, 6, 7, 10);
        var active = handReplay.ActiveHand.Id;
        // The expected count covers only visible cards, the player's 5 and 6 plus the upcard 7,
        // for +2. The hole 10 is left out.
        var count = handReplay.PlayerHands.Sum(h => h.Cards.Sum(c => c.CountValue)) + handReplay.DealerUpCard!.CountValue;
        handReplay.Shuffle();
        Check(!handReplay.RoundComplete && handReplay.ActiveHand.Id == active && handReplay.ActiveHand.Cards.Count == 2 && handReplay.CardsRemaining == first.Settings.NumberOfDecks * 52 && handReplay.RunningCount == count && handReplay.DiscardedCards == 0, "Manual preferences shuffle must preserve the current hand and rebuild only the shoe/discard piles, as in the APK.");

        Log.Add("PASS: APK parity: delayed split draws, immutable focus frames, per-branch resplit limits, ace auto-completion, insurance, count rounding, H17/S17, forced drills, doubling restrictions and in-hand shuffle.");
    }

    /// <summary>
    /// Runs the dialog checks first, then exercises the setup sheets, the footer icons, the game
    /// preferences, gestures and the counting speed slider on fresh windows. Several steps render
    /// PNGs of the intermediate sheets.
    /// </summary>
    private static void PhoneControls(string output)
    {
        CorrectiveDialogTests(output);
        var state = State();
        var window = new MainWindow(state);
        var setup = new TrainingSetupView(window);
        // The button labelled 2 opens the deck-count sheet, which is rendered before 4 is picked
        // from it.
        Click(setup, "2");
        RenderView(setup, output, "deck-choices");
        Click(setup, "4");
        Check(state.Settings.NumberOfDecks == 4, "Phone action sheet must apply selected deck count.");
        Click(setup, "None");
        RenderView(setup, output, "behavior-choices");
        Click(setup, "Deal Hard Hands");
        Check(state.Settings.Behavior == ForcedBehavior.DealHardHands, "Phone behavior sheet must apply forced-hard mode.");
        Click(setup, "Info about Betting");
        Check(Descendants<TextBlock>(setup).Any(t => t.Text.Contains("bankroll and bet")), "Info icon must open its actual information dialog.");
        Click(setup, "Dismiss");

        state = State();
        state.Settings.Betting = false;
        window = new MainWindow(state);
        var game = new GameView(window, new[] { 10, 10, 6, 7, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        RenderView(game, output, "footer-icons");
        foreach (var name in new[] { "Home", "Settings" })
        {
            // Each footer button's content must be an Image; the cast throws otherwise. The footer
            // is found by automation name, not by text.
            var icon = (Image)Descendants<Button>(game).Single(b => AutomationProperties.GetName(b) == name).Content;
            var slot = LayoutInformation.GetLayoutSlot(icon);
            Check(slot.Width >= icon.RenderSize.Width && slot.Height >= icon.RenderSize.Height, $"{name}: the complete icon must fit its button's content slot.");
            var clip = VisualTreeHelper.GetClip(icon);
            Check(clip is null || clip.Bounds.Contains(new Rect(0, 0, icon.ActualWidth, icon.ActualHeight)), $"{name}: the glyph must not have a cropped layout clip.");
            var visible = icon.TransformToAncestor(game).TransformBounds(new Rect(0, 0, icon.ActualWidth, icon.ActualHeight));
            // RenderView laid the game out at 360 × 700, so that rectangle is the drill surface in
            // the game's own coordinates.
            Check(new Rect(0, 0, 360, 700).Contains(visible), $"{name}: footer artwork must remain inside the drill surface.");
        }
        game.ShowPreferences();
        Descendants<CheckBox>(game).Single(b => AutomationProperties.GetName(b) == "Show Hand Totals").IsChecked = true;
        Descendants<CheckBox>(game).Single(b => AutomationProperties.GetName(b) == "Place Buttons On Left").IsChecked = false;
        Click(game, "❮ Training Drill");
        Check(state.Preferences.ShowHandTotals && !state.Preferences.PlaceButtonsOnLeft, "Preferences must preserve hand totals and button side.");
        // Only the width and alignment of the action panel are inspected, a 100-wide StackPanel
        // aligned right.
        Check(Descendants<StackPanel>(game).Any(p => p.Width == 100 && p.HorizontalAlignment == HorizontalAlignment.Right), "Actions must actually move to the right side.");
        var activeId = game.Game.ActiveHand.Id;
        game.ShowPreferences();
        Click(game, "Shuffle");
        Check(game.Game.ActiveHand.Id == activeId && !game.Game.RoundComplete && game.Game.DiscardedCards == 0, "Native shuffle button must retain the active hand.");
        game.ShowPreferences();
        Descendants<CheckBox>(game).Single(b => AutomationProperties.GetName(b) == "Use Buttons instead of Gestures").IsChecked = false;
        Click(game, "❮ Training Drill");
        Check(!Descendants<Button>(game).Any(b => Equals(b.Content, "HIT")), "Disabling buttons must expose the gesture surface.");
        // HandleGesture is private, so it is reached by reflection. A zero vector stands for a
        // tap. If the method is renamed or its signature changes, the lookup or the Invoke throws
        // and the run fails.
        typeof(GameView).GetMethod("HandleGesture", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(game, [new Vector(0, 0)]);
        Check(state.Stats.Decisions.Count == 1 && state.Stats.Decisions[0].Chosen == "Hit", "Mouse tap gesture must execute a real Hit decision.");
        game.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));

        var counting = new SpeedCountingView(window);
        var originalDrillSpeed = state.Preferences.DealingSpeed;
        // Setting the counting view's only Slider to 9 must write only the speed-counting
        // preference.
        Descendants<Slider>(counting).Single().Value = 9;
        Check(state.Preferences.SpeedDealingSpeed == 9 && state.Preferences.DealingSpeed == originalDrillSpeed, "Counting and training speed preferences must remain independent.");
        counting.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        Log.Add("PASS: portrait action sheets, unclipped footer icons, real info buttons, totals/side preferences, in-hand shuffle, mouse gestures and independent drill-speed settings.");
    }

    /// <summary>
    /// Covers the mistake dialog's Continue and Fix paths for play and insurance, and the bet
    /// dialog's preview, commit and Clear Bet behaviour.
    /// </summary>
    private static void CorrectiveDialogTests(string output)
    {
        var state = State();
        state.Settings.Betting = false;
        // The player has 10,6 against a hole 10 and upcard 7. The checks require STD to be
        // rejected as wrong while leaving the hand at two cards.
        var game = new GameView(new MainWindow(state), new[] { 10, 10, 6, 7, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        Click(game, "STD");
        Check(state.Stats.Decisions.Count == 1 && !state.Stats.Decisions[0].Correct && game.Game.PlayerHands[0].Cards.Count == 2, "A rejected move must be recorded before its dialog, without executing it.");
        RenderView(game, output, "strategy-error");
        Click(game, "Continue");
        Check(game.Game.RoundComplete && game.Game.PlayerHands[0].Cards.Count == 2 && !game.Game.PlayerHands[0].IsBust && state.Stats.Decisions.Count == 1, "Continue must execute the originally chosen Stand exactly once, not correct it or record it twice.");

        state = State();
        // The player has 10,6 against an upcard ace, so insurance is asked. Answering YES is
        // rejected. Fix must return to the question with the shoe, count and bankroll unchanged
        // and one decision recorded.
        game = new GameView(new MainWindow(state), new[] { 10, 9, 6, 1, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        Click(game, "Deal");
        RenderView(game, output, "insurance");
        var cardsAtInsurance = game.Game.CardsRemaining;
        var countAtInsurance = game.Game.RunningCount;
        Click(game, "YES");
        Click(game, "Fix");
        Check(game.Game.InsurancePending && game.Game.CardsRemaining == cardsAtInsurance && game.Game.RunningCount == countAtInsurance && state.Bankroll == 10000 && state.Stats.Decisions.Count == 1, "Insurance Fix must re-offer the question without accepting/declining insurance or changing the hand.");
        Click(game, "NO");
        Check(!game.Game.InsurancePending && !game.Game.RoundComplete && state.Stats.Decisions.Count == 2 && state.Stats.Decisions[1].Correct && game.Game.PlayerHands[0].HadStrategyError, "An explicit insurance retry must be a separate decision and retain the prior hand error.");

        state = State();
        // The player has 10,K against a hole 10 and upcard ace. Continuing after the rejected YES
        // buys insurance: the 5 bet loses and the 2.5 side bet wins 5, so the bankroll ends at
        // 10000.
        game = new GameView(new MainWindow(state), new[] { 10, 13, 10, 1 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        Click(game, "Deal");
        Click(game, "YES");
        Click(game, "Continue");
        Check(game.Game.RoundComplete && state.Bankroll == 10000 && state.Stats.Decisions.Count == 1, "Insurance Continue must buy the rejected insurance once, including its payout, not silently decline it.");

        state = State();
        var bettingWindow = new MainWindow(state);
        game = new GameView(bettingWindow);
        // The previews are formatted values: 10000 − 5 = 9995 for one hand, and 10000 − 10 = 9990
        // once two hands are chosen.
        Check(Descendants<TextBlock>(game).Any(t => t.Text == $"${9995d:F2}"), "Bet dialog must preview bankroll after one proposed wager.");
        Click(game, "2 HANDS");
        Check(state.Settings.NumberOfHands == 1 && Descendants<TextBlock>(game).Any(t => t.Text == $"${9990d:F2}"), "Hand selection must update the preview without committing the setting yet.");
        Click(game, "End Drill");
        Check(state.Settings.NumberOfHands == 1, "Ending a drill must discard an unconfirmed hand-count selection.");

        game = new GameView(bettingWindow);
        Click(game, "Clear Bet");
        // The same window and state are reused, so this dialog starts from the committed one-hand,
        // bet-5 settings.
        Check(state.Settings.BetAmount == 0 && Descendants<TextBlock>(game).Any(t => t.Text == $"${10000d:F2}"), "Clear Bet must persist zero immediately and release the preview reservation.");
        Click(game, "Add 5 dollars");
        Click(game, "2 HANDS");
        Click(game, "Deal");
        Check(state.Settings.NumberOfHands == 2 && state.Settings.BetAmount == 5 && game.Game.PlayerHands.Count == 2, "Deal must commit and use both local wager settings.");
        Log.Add("PASS: original dialog semantics: rejected attempts, manual Fix/retry, Continue exactly once, insurance re-prompt/payout and wager reservation/commit/Clear Bet.");
    }

    /// <summary>
    /// The integer is cast straight to Rank and every card is a spade, so 1 is an ace and 13 a king
    /// wherever the scripts use them.
    /// </summary>
    private static Card C(int rank) => new((Rank)rank, Suit.Spade);
    private static Hand H(params int[] cards)
    {
        var hand = new Hand();
        hand.Cards.AddRange(cards.Select(C));
        return hand;
    }
    /// <summary>
    /// Counting happens before the test, so failed checks are counted too. The message becomes the
    /// exception text that Run logs.
    /// </summary>
    private static void Check(bool condition, string message) { _assertions++; if (!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Each suite builds a fresh state so settings and bankroll changes do not leak between
    /// scenarios.
    /// </summary>
    private static AppState State() => new() { PersistenceEnabled = false, Settings = new() { DeckPenetration = 0, UseDeviations = false } };
    /// <summary>
    /// The 104 padding tens keep scripted rounds supplied with cards past their listed ones.
    /// StartRound has already dealt when the game is returned.
    /// </summary>
    private static BlackjackGame Game(AppState state, params int[] cards)
    {
        var game = new BlackjackGame(state, cards.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        game.StartRound();
        return game;
    }

    /// <summary>
    /// Must run on the WPF dispatcher thread with Application.Current set. AnimationTests posts to
    /// Application.Current.Dispatcher, and RenderView reads the AppFont resource from it.
    /// </summary>
    public static int Run(string output)
    {
        Directory.CreateDirectory(output);
        try
        {
            // The suites run in this order. An exception in any of them skips the rest and leaves
            // only the lines logged so far plus the FAIL line.
            Rules(); Strategy(); LogicParityTests(); Simulations(); AnimationTests(output); Controls(output); PhoneControls(output); RenderViews(output);
            Log.Add($"PASS: {_assertions:N0} assertions. Native screens rendered, all embedded art checked.");
            File.WriteAllLines(Path.Combine(output, "test-results.txt"), Log);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Add("FAIL: " + ex);
            File.WriteAllLines(Path.Combine(output, "test-results.txt"), Log);
            return 1;
        }
    }

    private static void Rules()
    {
        // A,A,9 is 11 hard. One ace counted as 11 gives a soft 21. Adding a 10 to A,6 forces the
        // ace down, leaving a hard 17.
        Check(H(1, 1, 9).BestValue == 21 && H(1, 1, 9).IsSoft, "Multiple aces should preserve a soft 21.");
        Check(H(1, 6, 10).BestValue == 17 && !H(1, 6, 10).IsSoft, "Ace should demote on a hit.");

        var state = State();
        // The player has A,K against a hole 9 and upcard 7. The natural pays 1.5 × 5 = 7.5, and
        // the dealer stays at two cards.
        var g = Game(state, 1, 9, 13, 7);
        Check(g.RoundComplete && state.Bankroll == 10007.5 && g.DealerCards.Count == 2, "Natural must pay 3:2 without dealer drawing.");

        state = State();
        // The dealer holds a hole ace under an upcard king, so the peek ends the round and loses
        // the 5 bet. Both dealer cards then count −1, giving −2.
        g = Game(state, 9, 1, 8, 13);
        Check(g.RoundComplete && state.Bankroll == 9995 && g.RunningCount == -2, "Dealer peek blackjack and hole-card count.");

        state = State();
        // The player has 5,6 (+2) against a hole 10 and upcard 7. Doubling draws a 10 for 21 and
        // wins 10. The drawn 10 and the revealed hole 10 bring the count back to 0.
        g = Game(state, 5, 10, 6, 7, 10);
        Check(g.RunningCount == 2, "Hidden ten must not count before reveal.");
        g.TakeAction(StrategyAction.Double, true);
        Check(g.RoundComplete && state.Bankroll == 10010 && g.PlayerHands[0].Bet == 10, "Double down payout.");
        Check(g.RunningCount == 0, "Count after double and reveal.");

        state = State();
        // The player has 10,6 against upcard 9. Surrendering loses half of 5.
        g = Game(state, 10, 10, 6, 9);
        g.TakeAction(StrategyAction.Surrender, true);
        Check(g.RoundComplete && state.Bankroll == 9997.5, "Surrender loses half the wager.");

        state = State();
        g = Game(state, 10, 13, 10, 1);
        g.TakeAction(StrategyAction.Insure, true);
        Check(g.RoundComplete && state.Bankroll == 10000, "Insurance pays 2:1 on dealer blackjack.");
        Check(state.Stats.Hands.Sum(h => h.Amount) == 0, "Statistics must include insurance payout.");

        state = State();
        g = Game(state, 8, 10, 8, 7, 3, 10, 2, 9);
        g.TakeAction(StrategyAction.Split, true);
        g.TakeAction(StrategyAction.Double, true);
        g.TakeAction(StrategyAction.Double, true);
        Check(g.RoundComplete && state.Bankroll == 10020 && g.PlayerHands.Count == 2, "Split + two doubles settle both hands.");

        state = State();
        // The player has A,A against hole 9 and upcard 7 with resplitting allowed. After the
        // resplit, the three hands receive 10, 9 and 8. The dealer's 16 draws a padding 10 and
        // busts, so each hand wins 5, giving 10015.
        g = Game(state, 1, 9, 1, 7, 1, 10, 9, 8);
        g.TakeAction(StrategyAction.Split, true);
        Check(!g.RoundComplete && g.IsActionAvailable(StrategyAction.Split) && !g.IsActionAvailable(StrategyAction.Hit), "Aces may resplit but cannot hit.");
        g.TakeAction(StrategyAction.Split, true);
        Check(g.RoundComplete && g.PlayerHands.Count == 3 && state.Bankroll == 10015, "Resplit aces auto-finish at one extra card.");

        state = State();
        state.Settings.NumberOfHands = 2;
        // In the two-hand order the first hand gets A,K and the second 10,9 against 10,7. The
        // natural pays 7.5 and the 19 wins 5, giving 10012.5.
        g = Game(state, 1, 10, 10, 13, 9, 7);
        Check(g.ActiveHandIndex == 1, "Initial blackjack must skip to second hand.");
        g.TakeAction(StrategyAction.Stand, true);
        Check(g.RoundComplete && state.Bankroll == 10012.5, "Two-hand payout including natural.");

        state = State();
        // The player has 10,6 against upcard 7. A rejected Stand is recorded as a decision without
        // drawing. The Hit draws a padding 10 and busts, and the later Stand must add nothing.
        g = Game(state, 10, 10, 6, 7);
        g.RecordRejectedChoice(StrategyAction.Stand);
        Check(!g.RoundComplete && g.PlayerHands[0].Cards.Count == 2 && !state.Stats.Decisions[0].Correct && g.PlayerHands[0].HadStrategyError, "Rejecting a mistake must record the error without playing a card.");
        g.TakeAction(StrategyAction.Hit, true);
        var decisions = state.Stats.Decisions.Count;
        g.TakeAction(StrategyAction.Stand, true);
        Check(state.Stats.Decisions.Count == decisions, "Completed rounds must reject duplicate actions.");

        Log.Add("PASS: deterministic ace, natural, peek, split, resplit, double, insurance, surrender, count and payout scenarios.");
    }

    /// <summary>
    /// The settings object is changed step by step, so each later check runs with all earlier
    /// changes in place. The deviation check runs with surrender and doubling after split both off.
    /// </summary>
    private static void Strategy()
    {
        var strategy = new StrategyService();
        var settings = new GameSettings { UseDeviations = false };
        // The count is passed twice, and splitting is allowed unless a call says otherwise.
        StrategyAction Recommend(Hand h, int dealer, int count = 0, bool split = true) => strategy.Recommend(h, C(dealer), count, count, settings, split);
        Check(Recommend(H(8, 8), 10) == StrategyAction.Split, "Split eights against ten.");
        Check(Recommend(H(1, 7), 6) == StrategyAction.Double, "Double soft 18 vs six.");
        Check(Recommend(H(10, 6), 10) == StrategyAction.Surrender, "Surrender hard 16 vs ten.");
        settings.Surrender = false;
        Check(Recommend(H(10, 6), 10) == StrategyAction.Hit, "No-surrender fallback.");
        settings.DoubleAfterSplit = false;
        Check(Recommend(H(2, 2), 3) == StrategyAction.Hit, "No-DAS pair fallback.");
        settings.UseDeviations = true;
        Check(Recommend(H(10, 6), 10, 5) == StrategyAction.Stand, "Positive-count 16 vs ten deviation.");
        // The boundary sits between 2 and 3: a count of 3 recommends insurance and 2 does not.
        Check(StrategyService.RecommendInsurance(3, true) == StrategyAction.Insure && StrategyService.RecommendInsurance(2, true) == StrategyAction.DontInsure, "Insurance index boundary.");
        Log.Add("PASS: original basic strategy, compound fallbacks and count-index boundaries.");
    }

    /// <summary>
    /// Plays full rounds by the game's own suggestions and checks at every step that each
    /// suggestion is legal and that every round ends. Each combination of deck count, deviation
    /// setting and forced behaviour plays 80 two-hand rounds.
    /// </summary>
    private static void Simulations()
    {
        var count = 0;
        foreach (var decks in new[] { 1, 2, 6, 8 })
            foreach (var deviations in new[] { false, true })
                foreach (ForcedBehavior behavior in Enum.GetValues(typeof(ForcedBehavior)))
                {
                    var state = State();
                    state.Settings.NumberOfDecks = decks;
                    state.Settings.UseDeviations = deviations;
                    // The deviation flag also selects H17, so every combination pairs deviations
                    // with H17 and no deviations with S17.
                    state.Settings.DealerHitsSoft17 = deviations;
                    state.Settings.Behavior = behavior;
                    state.Settings.NumberOfHands = 2;
                    state.Settings.DeckPenetration = 0.5;
                    // Doubling after split is on for 2, 6 and 8 decks and off for a single deck.
                    state.Settings.DoubleAfterSplit = decks % 2 == 0;
                    // No card list is passed here, so the game deals from its own shoe across all
                    // 80 rounds.
                    var g = new BlackjackGame(state);
                    for (var round = 0; round < 80; round++)
                    {
                        g.StartRound();
                        var guard = 0;
                        while (!g.RoundComplete)
                        {
                            // The guard caps a round at 100 actions, so a loop that never ends
                            // fails instead of hanging.
                            Check(guard++ < 100, "Round did not terminate.");
                            // HitOrStand is not taken as an action. Stand is played in its place.
                            var recommended = g.SuggestedAction == StrategyAction.HitOrStand ? StrategyAction.Stand : g.SuggestedAction;
                            var available = g.IsActionAvailable(recommended);
                            Check(available, $"Recommended action {recommended} unavailable for {g.ActiveHand?.Description}.");
                            g.TakeAction(recommended, true);
                        }
                        // After each round, the bankroll's change from 10000 must equal the sum of
                        // the recorded hand amounts. The 0.0001 tolerance allows for
                        // floating-point error in half-unit payouts.
                        Check(Math.Abs(state.Bankroll - 10000 - state.Stats.Hands.Sum(h => h.Amount)) < 0.0001, "Bankroll and statistics diverged.");
                        count++;
                    }
                }
        Log.Add($"PASS: {count:N0} complete rounds across deck counts, rule variations, two hands and all forced-hand modes.");
    }

    /// <summary>
    /// Saves a PNG of each main screen at phone size and checks that every card image and
    /// discard-tray image loads.
    /// </summary>
    private static void RenderViews(string output)
    {
        var state = State();
        var window = new MainWindow(state);
        var bettingState = State();
        bettingState.Settings.Betting = false;
        bettingState.Settings.NumberOfHands = 2;
        var bettingWindow = new MainWindow(bettingState);
        // Betting is off and there are two hands. The scripted cards give hands A,8 and 9,2
        // against a hole 10 and upcard king.
        var game = new GameView(bettingWindow, new[] { 1, 9, 10, 8, 2, 13 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        var preferences = new GameView(bettingWindow, new[] { 1, 9, 10, 8, 2, 13 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        preferences.ShowPreferences();
        var chartDetail = new ChartsView(window);
        chartDetail.OpenChart("Basic Strategy", "lorrefen_basic_strategy_detail_chart.png");
        foreach (var (name, view) in new (string, UserControl)[] {
            ("home", new HomeView(window)), ("setup", new TrainingSetupView(window)), ("game", new GameView(window)), ("charts", new ChartsView(window)), ("game-table", game), ("preferences", preferences), ("chart-detail", chartDetail), ("stats", new StatsView(window)), ("achievements", new AchievementsView(window)), ("speed-counting", new SpeedCountingView(window)), ("help", new InfoView(window))})
            RenderView(view, output, name);
        foreach (var suit in Enum.GetValues<Suit>())
            foreach (var rank in Enum.GetValues<Rank>())
                Check(Ui.ImageSource(new Card(rank, suit).AssetName).PixelWidth > 0, "Missing card artwork.");
        // Every fill level of the discard tray is checked, from 0 up to one card short of the full
        // shoe, for 2, 4, 6 and 8 decks.
        foreach (var decks in new[] { 2, 4, 6, 8 })
            for (var cards = 0; cards < decks * 52; cards++)
                Check(Ui.ImageSource(Ui.DiscardImageName(decks, cards)).PixelWidth > 0, "Missing discard tray image.");
    }

    /// <summary>
    /// Lays the view out at 360 × 700 units and renders it at 192 DPI, so the PNG is 720 × 1400
    /// pixels, twice the layout size. The width check comes after the file is written, so a bad
    /// layout still leaves its image for inspection.
    /// </summary>
    private static void RenderView(UserControl view, string output, string name)
    {
        // FindResource throws if AppFont is missing, which fails the run.
        view.FontFamily = (FontFamily)Application.Current.FindResource("AppFont");
        view.Measure(new Size(360, 700));
        view.Arrange(new Rect(0, 0, 360, 700));
        view.UpdateLayout();
        var bitmap = new RenderTargetBitmap(720, 1400, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(view);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(output, name + ".png"));
        encoder.Save(stream);
        Check(view.ActualWidth == 360, "Invalid rendered phone-proportion view size.");
    }

    /// <summary>
    /// Results are yielded lazily, so the tree is only walked as far as the caller enumerates.
    /// Single() and Any() in the callers decide how far that is.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Each element's template is applied before its children are read, so a screen that was
        // never laid out is searched through its buttons' and content presenters' children too.
        (root as FrameworkElement)?.ApplyTemplate();
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            // The search is depth-first over the visual tree only. Elements that are not
            // connected are not found.
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Matching is by Content or automation name. Single() throws when there are no matches or
    /// several. Raising ClickEvent directly runs only the Click handlers; a Command bound to the
    /// button is not executed by this.
    /// </summary>
    private static void Click(DependencyObject root, string text)
    {
        var button = Descendants<Button>(root).Single(b => Equals(b.Content, text) || AutomationProperties.GetName(b) == text);
        Check(button.IsEnabled, "Button " + text + " should be enabled.");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Navigates through the window's Host from home to setup to game, then plays a scripted hand
    /// on a separate GameView and runs the counting drill and the save/load round trip. Statistics
    /// build up in one shared state across these steps.
    /// </summary>
    private static void Controls(string output)
    {
        var state = BelraTix.Diagnostics.SelfTest.State();
        var window = new MainWindow(state);
        var host = (ContentControl)window.FindName("Host");
        Click((DependencyObject)host.Content, "Training Drill");
        Check(host.Content is TrainingSetupView, "Home-to-setup navigation.");
        Click((DependencyObject)host.Content, "Start Drill");
        Check(host.Content is GameView, "Setup-to-game navigation.");
        var game = new GameView(window, new[] { 10, 10, 6, 7, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        ((Button)Descendants<Button>(game).Single(b => Equals(b.ToolTip, "Add $25"))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The added 25 chip plus the existing 5 makes a 30 bet.
        Click(game, "Deal"); Check(game.Game.PlayerHands.Single().Bet == 30, "Chip adds to the existing wager.");
        // The player has 10,6 against upcard 7, so STD is a strategy error.
        Click(game, "STD"); Check(Descendants<TextBlock>(game).Any(t => t.Text == "STRATEGY ERROR"), "Incorrect play opens feedback.");
        var countBeforeFix = game.Game.RunningCount;
        var cardsBeforeFix = game.Game.CardsRemaining;
        var handBeforeFix = game.Game.ActiveHand.Id;
        // The shoe size, running count and active hand id are captured first so Fix can be shown
        // to change none of them.
        Click(game, "Fix");
        Check(!game.IsAnimating && !game.Game.RoundComplete && game.Game.ActiveHand.Id == handBeforeFix && game.Game.ActiveHand.Cards.Count == 2 && game.Game.CardsRemaining == cardsBeforeFix && game.Game.RunningCount == countBeforeFix, "Fix must leave the hand, shoe and count untouched, waiting for the user to retry.");
        Check(!state.Stats.Decisions.Last().Correct && state.Stats.CurrentDecisionStreak == 0, "Fix must retain the original incorrect attempt.");
        // HIT draws a padding 10 for 26 and busts.
        Click(game, "HIT");
        Check(game.Game.RoundComplete && game.Game.PlayerHands.Single().IsBust && state.Stats.Decisions.Last().Correct && game.Game.PlayerHands.Single().HadStrategyError, "Only the user's subsequent Hit may play the card; the hand still retains its earlier mistake.");
        Check(Descendants<Button>(game).Any(b => Equals(b.Content, "Deal")), "APK flow must automatically reopen betting after settlement.");
        Click(game, "Clear Bet");
        Check(!Descendants<Button>(game).Single(b => Equals(b.Content, "Deal")).IsEnabled, "Zero wager cannot be dealt.");
        var counting = new SpeedCountingView(window);
        Click(counting, "Start Drill");
        var stepMethod = typeof(SpeedCountingView).GetMethod("Step", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // Step is private and is called 35 times by reflection, which advances the drill without
        // waiting on its timers.
        for (var i = 0; i < 35; i++) stepMethod.Invoke(counting, null);
        RenderView(counting, output, "counting-table");
        Click(counting, "Next Hand");
        for (var i = 0; i < 35; i++) stepMethod.Invoke(counting, null);
        Click(counting, "Enter Count");
        RenderView(counting, output, "count-entry");
        var box = Descendants<TextBox>(counting).Single();
        // Non-numeric input must record no count check. The next entry, 999, is recorded as one
        // incorrect check.
        box.Text = "not a number"; Click(counting, "CHECK");
        Check(state.Stats.CountChecks == 0, "Invalid count must not be recorded.");
        box.Text = "999"; Click(counting, "CHECK");
        Check(state.Stats.CountChecks == 1 && state.Stats.CorrectCountChecks == 0, "Incorrect count feedback and statistics.");
        // Right after CHECK the feedback must not be visible yet. PumpUntil then waits up to 1000
        // ms for it to appear.
        Check(!Descendants<TextBlock>(counting).Any(t => t.Text.StartsWith("Incorrect")), "Count feedback must wait its initial 100ms rather than appear immediately.");
        PumpUntil(() => Descendants<TextBlock>(counting).Any(t => t.Text.StartsWith("Incorrect")), 1000);
        RenderView(counting, output, "count-feedback");
        Check(!Descendants<Button>(counting).Any(b => AutomationProperties.GetName(b) == "Continue"), "Timed counting feedback must not expose a skip/Continue action.");
        var feedbackClock = Stopwatch.StartNew();
        PumpUntil(() => !Descendants<TextBlock>(counting).Any(t => t.Text.StartsWith("Incorrect")), 3500);
        // The clock starts once the feedback is visible. Measuring at least 2000 ms before it
        // disappears leaves room for timer and polling delays.
        Check(feedbackClock.ElapsedMilliseconds >= 2000, "Incorrect feedback must remain visible for the original 2300ms interval.");
        counting.RaiseEvent(new RoutedEventArgs(FrameworkElement.UnloadedEvent));
        state.Settings.NumberOfDecks = 6; state.Preferences.ShowHandTotals = true;
        // The save goes under the output folder, so the round trip writes only there.
        var tempSave = Path.Combine(output, "isolated-save");
        PersistenceService.Save(state, tempSave);
        var reloaded = PersistenceService.Load(tempSave);
        Check(reloaded.Settings.NumberOfDecks == 6 && reloaded.Preferences.ShowHandTotals && reloaded.Stats.CountChecks == 1, "Save/load round trip preserves preferences and statistics.");
        Log.Add("PASS: native control navigation, chip wagering, mistake correction, zero-bet validation, two-hand counting/check flow and isolated persistence round trip.");
    }

    /// <summary>
    /// Pumps a nested dispatcher frame and polls the condition every 10 ms until it holds or the
    /// timeout passes. The final Check turns a timeout into a failure.
    /// </summary>
    private static void PumpUntil(Func<bool> ready, int timeoutMs)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
        var clock = Stopwatch.StartNew();
        timer.Tick += (_, _) =>
        {
            if (ready() || clock.ElapsedMilliseconds >= timeoutMs) { timer.Stop(); frame.Continue = false; }
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
        // The timer has usually already stopped itself in its Tick handler; stopping it again has
        // no effect.
        timer.Stop();
        Check(ready(), "Timed UI transition did not complete within its deadline.");
    }
}
