/*
 * A WPF canvas that draws a card table frame by frame, keeping one Image per card keyed by owning
 * hand id and card index so later frames move existing cards instead of recreating them.
 * PresentAsync builds a target placement for every card from the desktop or phone layout, drops
 * cards that are gone, rebuilds the text labels, deals new cards in from a corner, and animates
 * every position at once, flipping the dealer's first card on a reveal. CollectAsync sweeps the
 * cards off the left edge one at a time and then clears. Dealer cards use Guid.Empty as owner, and
 * _previous holds the last frame shown.
 */
using BelraTix.Models;
using BelraTix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BelraTix.Views;

internal sealed class AnimatedTable : Canvas
{
    public AnimatedTable()
    {
        // Desktop size; Layout centres everything on this 1000-wide canvas.
        Width = 1000;
        Height = 430;
        ClipToBounds = false;
    }

    /// <summary>
    /// Reusing an image across frames lets its next movement start from where it currently sits.
    /// </summary>
    private readonly Dictionary<(Guid Owner, int Index), Image> _cards = [];
    /// <summary>
    /// Labels are kept apart from card images so each frame can drop and rebuild them without
    /// touching the cards.
    /// </summary>
    private readonly List<UIElement> _labels = [];
    private TableFrame? _previous;
    /// <summary>
    /// Set by a Reset and cleared by a Focus change or once the dealer holds more than one card;
    /// only the phone layout reads it.
    /// </summary>
    private bool _initialDeal;
    private bool _phoneLayout;
    public bool ShowTotals { get; set; }

    public bool PhoneLayout
    {
        get => _phoneLayout;
        set
        {
            _phoneLayout = value;
            Width = value ? 360 : 1000;
            Height = value ? 650 : 430;
            // Clipping is turned on for phone because hands away from the active one can be placed
            // outside the 360-wide canvas.
            ClipToBounds = value;
        }
    }

    public TableFrame? PresentedFrame => _previous;
    public int VisibleCardCount => _cards.Count;
    public static int DrillDuration(int speed)
    {
        // Speed is clamped to 0..10: speed 0 gives 800 ms and speed 5 gives 400 ms, while speed 10
        // would give 0 and is raised to 100.
        var duration = (10 - Math.Clamp(speed, 0, 10)) * 80;
        return duration != 0 ? duration : 100;
    }
    /// <summary>
    /// Speed 0 gives 1100 ms and speed 10 gives 100 ms.
    /// </summary>
    public static int CountingDuration(int speed) => (11 - Math.Clamp(speed, 0, 10)) * 100;

    public async Task PresentAsync(TableFrame frame, int durationMs,
        CancellationToken cancellation = default, bool countingFlip = false)
    {
        cancellation.ThrowIfCancellationRequested();
        var animated = durationMs > 0;
        // A Reset removes every image, so the next cards are dealt in fresh.
        if (frame.Change == TableChange.Reset) { Clear(); _initialDeal = true; }
        if (frame.Change == TableChange.Focus || frame.DealerCards.Length > 1) _initialDeal = false;
        // On a split, the split hand's second card becomes the first card of the hand right after
        // it, so that image slides over instead of vanishing and being recreated.
        if (frame.Change == TableChange.Split && _previous is not null)
        {
            var source = Array.FindIndex(frame.PlayerHands, h => h.Id == frame.ChangedHand);
            if (source >= 0 && source + 1 < frame.PlayerHands.Length &&
                _cards.Remove((frame.ChangedHand, 1), out var moved))
                _cards[(frame.PlayerHands[source + 1].Id, 0)] = moved;
        }
        var layout = PhoneLayout ? PhonePlacements(frame, _initialDeal) : Layout(frame);
        // The keys are copied first because _cards is changed inside the loop.
        foreach (var removed in _cards.Keys.Except(layout.Keys).ToArray())
        {
            Children.Remove(_cards[removed]);
            _cards.Remove(removed);
        }
        foreach (var label in _labels) Children.Remove(label);
        _labels.Clear();
        Labels(frame, layout);

        Image? hole = null;
        var movements = new List<Task>();
        foreach (var ((owner, index), placement) in layout)
        {
            // A new card starts at the top-right deal corner when animated, or directly at its
            // target when not. Its transform group holds the scale first and the rotation second,
            // and later code reaches them by those indexes.
            if (!_cards.TryGetValue((owner, index), out var image))
            {
                image = Ui.CardImage(placement.Card, placement.Hidden, placement.Width);
                image.Margin = new Thickness(0);
                image.RenderTransformOrigin = new Point(.5, .5);
                image.RenderTransform = new TransformGroup
                {
                    Children = { new ScaleTransform(), new RotateTransform() }
                };
                Canvas.SetLeft(image, animated ? Width - placement.Width - (PhoneLayout ? 0 : 5) : placement.X);
                Canvas.SetTop(image, animated ? (PhoneLayout ? 0 : 20) : placement.Y);
                Children.Add(image);
                _cards.Add((owner, index), image);
            }
            image.Width = placement.Width; image.Height = placement.Width * 1.39;
            // On an animated reveal, the hole card keeps its face-down picture until the flip
            // swaps it at mid-turn.
            if (frame.Change == TableChange.Reveal && owner == Guid.Empty && index == 0 && animated)
                hole = image;
            else image.Source = Ui.ImageSource(placement.Hidden ? "hole_card.png" : placement.Card.AssetName);
            ((RotateTransform)((TransformGroup)image.RenderTransform).Children[1]).Angle = placement.Rotation;
            // Later cards in a hand get a higher Z index so they lie over earlier ones.
            Panel.SetZIndex(image, 10 + index);
            movements.Add(Move(image, Canvas.LeftProperty, placement.X, durationMs, cancellation));
            movements.Add(Move(image, Canvas.TopProperty, placement.Y, durationMs, cancellation));
        }
        // Recorded before any await, so a cancelled presentation still counts as the frame shown.
        _previous = frame;
        if (hole is not null)
        {
            var scale = (ScaleTransform)((TransformGroup)hole.RenderTransform).Children[0];
            // Each half of the flip takes half the duration, with a minimum of 1 ms, so 400 ms
            // gives 200 + 200. A counting flip uses the full duration for each half. The card
            // movements started above run at the same time.
            var half = countingFlip ? durationMs : Math.Max(1, durationMs / 2);
            await Animate(scale, ScaleTransform.ScaleXProperty, 1, 0, half, cancellation);
            hole.Source = Ui.ImageSource(frame.DealerCards[0].AssetName);
            await Animate(scale, ScaleTransform.ScaleXProperty, 0, 1, half, cancellation);
            // Leaves ScaleX as a plain value of 1 with no animation attached.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.ScaleX = 1;
        }
        await Task.WhenAll(movements);
        // State frames hold for one more duration after the cards settle.
        if (animated && frame.Change is TableChange.State) await Task.Delay(durationMs, cancellation);
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// With zero duration no flip is set up, Animate finishes at once and no delay runs, so waiting
    /// for the result here does not block.
    /// </summary>
    public void Present(TableFrame frame) => PresentAsync(frame, 0).GetAwaiter().GetResult();
    public async Task CollectAsync(int durationMs, CancellationToken cancellation = default)
    {
        // Player cards are taken from the last hand to the first, each hand from its last card
        // back. Dealer cards follow, highest index first.
        var playerKeys = (_previous is null ? null : Enumerable.Reverse(_previous.PlayerHands)
                 .SelectMany(h => Enumerable.Range(0, h.Cards.Count).Reverse()
                     .Select(i => (Owner: h.Id, Index: i))))
                 ?? Array.Empty<(Guid Owner, int Index)>();
        // Snapshot taken because _cards shrinks inside the loop.
        foreach (var key in playerKeys
                 .Concat(_cards.Keys.Where(k => k.Owner == Guid.Empty)
                     .OrderByDescending(k => k.Index)).ToArray())
        {
            cancellation.ThrowIfCancellationRequested();
            if (!_cards.TryGetValue(key, out var image)) continue;
            // Dealer cards slide left to -300 at their own height, and player cards go up and left
            // to (-350, -350). Each card is awaited before the next one moves.
            await Task.WhenAll(Move(image, Canvas.LeftProperty,
                    key.Owner == Guid.Empty ? -300 : -350, durationMs, cancellation),
                key.Owner == Guid.Empty ? Task.CompletedTask :
                Move(image, Canvas.TopProperty, -350, durationMs, cancellation));
            cancellation.ThrowIfCancellationRequested();
            Children.Remove(image);
            _cards.Remove(key);
        }
        // Removes whatever is left, such as labels, and forgets the previous frame.
        Clear();
    }

    public void Clear()
    {
        // Position animations are stopped before the images are dropped.
        foreach (var visual in _cards.Values)
        {
            visual.BeginAnimation(Canvas.LeftProperty, null);
            visual.BeginAnimation(Canvas.TopProperty, null);
        }
        Children.Clear();
        _cards.Clear();
        _labels.Clear();
        _previous = null;
    }

    /// <summary>
    /// Height is always Width × 1.39, and Rotation is in degrees.
    /// </summary>
    private sealed record Placement(Card Card, bool Hidden,
        double X, double Y, double Width, double Rotation);

    private static Dictionary<(Guid Owner, int Index), Placement> PhonePlacements(
        TableFrame frame, bool initialDeal)
    {
        var layout = new Dictionary<(Guid, int), Placement>();
        // Dealer cards are 90 wide at the top, starting at x 90. They step a full 90 while the
        // hole card is hidden and 22.5 once it is revealed, so two revealed cards sit at 90 and
        // 112.5.
        for (var i = 0; i < frame.DealerCards.Length; i++)
            layout[(Guid.Empty, i)] = new Placement(frame.DealerCards[i],
                i == 0 && !frame.DealerHoleRevealed,
                90 + i * (frame.DealerHoleRevealed ? 22.5 : 90), 0, 90, 0);

        if (frame.PlayerHands.Length == 0) return layout;
        // A hand's width is 90, plus 22.5 per extra card, plus 22.5 more if its last card is
        // rotated, so three upright cards span 135.
        var widths = frame.PlayerHands.Select(h => 90 + Math.Max(0, h.Cards.Count - 1) * 22.5
            + (RotatedLast(h) ? 22.5 : 0)).ToArray();
        var active = Math.Clamp(frame.ActiveHandIndex, 0, frame.PlayerHands.Length - 1);
        var lefts = new double[widths.Length];
        // The active hand is centred, so a width of 112.5 gives a left of 123.75. Earlier hands go
        // to its right and later hands to its left, with 45-wide gaps.
        lefts[active] = (360 - widths[active]) / 2;
        for (var i = active - 1; i >= 0; i--)
            lefts[i] = lefts[i + 1] + widths[i + 1] + 45;
        for (var i = active + 1; i < lefts.Length; i++)
            lefts[i] = lefts[i - 1] - widths[i] - 45;
        if (initialDeal && lefts.Length == 2) { lefts[0] = 202.5; lefts[1] = 67.5; }
        for (var h = 0; h < frame.PlayerHands.Length; h++)
        for (var i = 0; i < frame.PlayerHands[h].Cards.Count; i++)
        {
            var hand = frame.PlayerHands[h];
            var rotated = i == hand.Cards.Count - 1 && RotatedLast(hand);
            // Each card steps 22.5 right and 22.5 up, and a rotated last card steps one extra
            // time.
            var overlap = (i + (rotated ? 1 : 0)) * 22.5;
            layout[(hand.Id, i)] = new Placement(hand.Cards[i], false,
                lefts[h] + overlap, 524 - overlap, 90, rotated ? 90 : 0);
        }
        return layout;
    }

    private static Dictionary<(Guid Owner, int Index), Placement> Layout(TableFrame frame)
    {
        var layout = new Dictionary<(Guid, int), Placement>();
        const double dealerWidth = 96, overlap = dealerWidth / 4;
        // Dealer cards are 96 wide and overlap by 24. While the hole card is hidden, 72 more is
        // added after it. With two hidden cards the span is 192, the start is 404, and the cards
        // sit at 404 and 500.
        var dealerSpan = dealerWidth + Math.Max(0, frame.DealerCards.Length - 1) * overlap
            + (!frame.DealerHoleRevealed && frame.DealerCards.Length >= 2 ? dealerWidth - overlap : 0);
        var dealerStart = (1000 - dealerSpan) / 2;
        for (var i = 0; i < frame.DealerCards.Length; i++)
            layout[(Guid.Empty, i)] = new Placement(frame.DealerCards[i],
                i == 0 && !frame.DealerHoleRevealed,
                dealerStart + i * overlap + (!frame.DealerHoleRevealed && i > 0 ? dealerWidth - overlap : 0),
                22, dealerWidth, 0);

        // Widths are counted in card widths: 1.1 per hand, .25 per extra card and .5 for a rotated
        // last card, with gaps of .45. One two-card hand gives 1.35 slots, a card width of
        // min(116, 920/1.35) = 116, a total of 156.6 and a start of 421.7.
        var slots = frame.PlayerHands.Select(h =>
            1.1 + Math.Max(0, h.Cards.Count - 1) * .25 + (RotatedLast(h) ? .5 : 0)).ToArray();
        var width = Math.Min(116, 920 / Math.Max(1, slots.Sum() + Math.Max(0, slots.Length - 1) * .45));
        var total = slots.Sum() * width + Math.Max(0, slots.Length - 1) * width * .45;
        var x = (1000 - total) / 2;
        for (var h = 0; h < frame.PlayerHands.Length; h++)
        {
            var hand = frame.PlayerHands[h];
            for (var i = 0; i < hand.Cards.Count; i++)
            {
                var rotated = i == hand.Cards.Count - 1 && RotatedLast(hand);
                var offset = (i + (rotated ? 1 : 0)) * width / 4;
                layout[(hand.Id, i)] = new Placement(hand.Cards[i], false,
                    x + offset, 398 - width * 1.39 - offset, width, rotated ? 90 : 0);
            }
            x += slots[h] * width + width * .45;
        }
        return layout;
    }

    /// <summary>
    /// The last card is drawn sideways on a doubled hand, or on a split-ace hand with more than one
    /// card whose last card is not an ace or which is completed.
    /// </summary>
    private static bool RotatedLast(Hand hand) =>
        hand.IsDoubled || (hand.IsSplitAce && hand.Cards.Count > 1 &&
            (hand.Cards[^1].Rank != Rank.Ace || hand.IsCompleted));

    private void Labels(TableFrame frame, Dictionary<(Guid, int), Placement> layout)
    {
        if (PhoneLayout)
        {
            // On phone, only totals are shown. The dealer's best total appears once the hole card
            // is revealed; before that, the second card's hard value is shown. Each player total
            // sits 25 above that hand's last card.
            if (!ShowTotals) return;
            if (frame.DealerHoleRevealed)
            {
                var dealer = new Hand(); dealer.Cards.AddRange(frame.DealerCards);
                AddLabel(dealer.BestValue.ToString(), 100, 130, 80, "#FFFFFF");
            }
            else if (frame.DealerCards.Length > 1)
                AddLabel(frame.DealerCards[1].HardValue.ToString(), 185, 130, 80, "#FFFFFF");
            foreach (var hand in frame.PlayerHands)
                if (hand.Cards.Count > 0 && layout.TryGetValue((hand.Id, hand.Cards.Count - 1), out var p))
                    AddLabel(hand.BestValue.ToString(), p.X, p.Y - 25, 90, "#FFFFFF");
            return;
        }
        AddLabel("DEALER", 350, 0, 300, "#D3F0E4");
        if (ShowTotals && frame.DealerHoleRevealed)
        {
            var dealer = new Hand(); dealer.Cards.AddRange(frame.DealerCards);
            AddLabel(dealer.IsBust ? "BUST" : dealer.BestValue.ToString(), 400, 159, 200, "#FFFFFF");
        }
        AddLabel("TABLE SKILLS ACADEMY", 250, 185, 500, "#8ED6B9");
        for (var h = 0; h < frame.PlayerHands.Length; h++)
        {
            var hand = frame.PlayerHands[h];
            if (!layout.TryGetValue((hand.Id, 0), out var p)) continue;
            var active = !frame.RoundComplete && h == frame.ActiveHandIndex;
            // Surrender wins over bust, which wins over blackjack. A total appears only with
            // ShowTotals and more than one card, and "Soft" is added when the hand is soft.
            var result = hand.IsSurrendered ? "SURRENDER" : hand.IsBust ? "BUST"
                : hand.IsBlackjack ? "BLACKJACK!"
                : ShowTotals && hand.Cards.Count > 1 ? (hand.IsSoft ? "Soft " : "") + hand.BestValue : "";
            // The label is centred under the hand's first card, with a ▸ and highlight colour
            // while the hand is active.
            AddLabel($"{(active ? "▸ " : "")}HAND {h + 1}{(hand.Bet > 0 ? $"  ${hand.Bet:0.##}" : "")}"
                + (result.Length > 0 ? " · " + result : ""),
                p.X - 25, 401, p.Width + 80, active ? "#FFE484" : "#D3F0E4");
        }
    }

    private void AddLabel(string text, double x, double y, double width, string color)
    {
        var label = Ui.Text(text, 13, color, true);
        label.Width = width; label.TextAlignment = TextAlignment.Center;
        Canvas.SetLeft(label, x); Canvas.SetTop(label, y);
        // Tracked in _labels so the next frame can remove it.
        _labels.Add(label); Children.Add(label);
    }

    private static Task Move(Image image, DependencyProperty property, double target, int milliseconds,
        CancellationToken cancellation)
    {
        // Read before Animate clears any running animation, so a card that is moving is retargeted
        // from its current on-screen position.
        var from = (double)image.GetValue(property);
        return Animate(image, property, from, target, milliseconds, cancellation);
    }

    private static async Task Animate(DependencyObject target, DependencyProperty property, double from,
        double to, int milliseconds, CancellationToken cancellation)
    {
        void Begin(AnimationTimeline? animation)
        {
            if (target is UIElement element) element.BeginAnimation(property, animation);
            else ((Animatable)target).BeginAnimation(property, animation);
        }

        // The old animation is dropped and the base value set to the end value first, so when the
        // Stop-fill animation ends or is skipped the property stays at the target. Zero duration
        // or a change of .01 or less returns at once.
        Begin(null);
        target.SetValue(property, to);
        if (milliseconds <= 0 || Math.Abs(from - to) <= .01) return;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling makes the await throw, so the final clearing step is not reached.
        using var registration = cancellation.Register(() => completion.TrySetCanceled(cancellation));
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.Stop
        };
        animation.Completed += (_, _) => completion.TrySetResult();
        Begin(animation);
        await completion.Task;
        Begin(null);
    }
}
