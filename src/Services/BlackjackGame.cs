/*
 * Runs a blackjack training table: it deals rounds from a shuffled shoe, checks each player choice
 * against the strategy recommendation, plays the dealer, settles bets into the shared AppState and
 * records statistics. StartRound begins a round. TakeAction is then called for each choice, first
 * for insurance when the up card is an Ace. AdvanceOrDealer moves focus across the hands and hands
 * off to PlayDealer and FinishRound once no hand is left open. Each table change raises
 * FrameProduced with a TableFrame snapshot, so a view can follow the deal step by step. The
 * running count only grows as cards become visible, so the dealer's face-down card is counted when
 * revealed.
 */
using BelraTix.Models;

namespace BelraTix.Services;

public sealed class BlackjackGame
{
    private readonly StrategyService _strategy = new();
    /// <summary>
    /// Cards are drawn from the end of this list, so the last element is the next card out.
    /// </summary>
    private readonly List<Card> _shoe = [];
    private readonly AppState _state;
    /// <summary>
    /// False until the first StartRound, which lets that first call through the round-complete
    /// guard and keeps an undealt shoe out of the shoe statistics.
    /// </summary>
    private bool _hasStartedShoe;
    /// <summary>
    /// Total insurance stake for the current round: half of each hand's bet, or zero when insurance
    /// was declined. It is reset by StartRound.
    /// </summary>
    private double _insuranceAmount;
    /// <summary>
    /// Set by any incorrect decision and read when the shoe is replaced, to decide whether
    /// ErrorFreeShoes is incremented.
    /// </summary>
    private bool _shoeHadError;

    public event Action<TableFrame>? FrameProduced;

    /// <summary>
    /// The hand and card arguments name the hand and card a change concerns; the defaults, an empty
    /// Guid and -1, mean none.
    /// </summary>
    public TableFrame Snapshot(TableChange change = TableChange.State, Guid hand = default, int card = -1) =>
        new(change, PlayerHands.Select(h => h.Snapshot()).ToArray(), DealerCards.ToArray(), ActiveHandIndex,
            RunningCount, DecksRemaining, TrueCount, DealerHoleRevealed, RoundComplete, Bankroll,
            DiscardedCards, StatusText, hand, card);

    private void Emit(TableChange change, Guid hand = default, int card = -1) =>
        FrameProduced?.Invoke(Snapshot(change, hand, card));
    public List<Hand> PlayerHands { get; } = [];
    public List<Card> DealerCards { get; } = [];
    public int ActiveHandIndex { get; private set; }
    public int RunningCount { get; private set; }
    public bool DealerHoleRevealed { get; private set; }
    public bool InsurancePending { get; private set; }
    public bool RoundComplete { get; private set; }
    public string StatusText { get; private set; } = "";
    public double Bankroll => _state.Bankroll;
    public Hand? ActiveHand => ActiveHandIndex >= 0 && ActiveHandIndex < PlayerHands.Count ? PlayerHands[ActiveHandIndex] : null;
    /// <summary>
    /// Index 1 is the face-up card; index 0 stays face down until RevealDealerHole. This throws if
    /// fewer than two dealer cards have been dealt.
    /// </summary>
    public Card DealerUpCard => DealerCards[1];
    public int CardsRemaining => _shoe.Count;
    public int DiscardedCards { get; private set; }
    /// <summary>
    /// Rounds the remaining decks up to the configured increment, never below one increment. For
    /// example, 130 cards is 2.5 decks: it stays 2.5 with half or quarter rounding and becomes 3
    /// with whole decks.
    /// </summary>
    public double DecksRemaining
    {
        get
        {
            var raw = Math.Max(_shoe.Count / 52.0, 0.01);
            var increment = _state.Settings.RoundDeckTo switch
            {
                DeckRounding.Half => 0.5,
                DeckRounding.Quarter => 0.25,
                _ => 1.0,
            };
            return Math.Max(increment, Math.Ceiling(raw / increment) * increment);
        }
    }
    /// <summary>
    /// The cast truncates toward zero, so a running count of 7 over 3 decks gives 2, and -7 gives
    /// -2.
    /// </summary>
    public int TrueCount => (int)(RunningCount / DecksRemaining);

    /// <summary>
    /// BuildShoe runs first so the count and flags are reset. A supplied shoe then replaces the
    /// shuffled cards and is reversed, so its first element is the first card drawn.
    /// </summary>
    public BlackjackGame(AppState state, IEnumerable<Card>? initialShoe = null)
    {
        _state = state;
        BuildShoe();
        if (initialShoe is not null)
        {
            _shoe.Clear();
            _shoe.AddRange(initialShoe.Reverse());
        }
    }

    public void StartRound()
    {
        // Ignored while a round is in progress, once the first round has been dealt.
        if (_hasStartedShoe && !RoundComplete) return;
        // Last round's cards join the discards before the table is cleared. If a new shoe is built
        // below, BuildShoe sets the discards back to zero.
        DiscardedCards += DealerCards.Count + PlayerHands.Sum(hand => hand.Cards.Count);
        // The reshuffle point is the smaller of the penetration in cards and the full shoe less
        // 26. For example, 6 decks with penetration 1.5 gives min(78, 286) = 78, so a new shoe is
        // built once 78 or fewer cards remain.
        var reserve = Math.Min(_state.Settings.DeckPenetration * 52.0, _state.Settings.NumberOfDecks * 52 - 26);
        if (_shoe.Count <= reserve)
        {
            if (_hasStartedShoe)
            {
                _state.Stats.Shoes++;
                if (!_shoeHadError) _state.Stats.ErrorFreeShoes++;
            }
            BuildShoe();
        }
        // Only one or two hands are dealt, whatever the setting holds.
        var count = Math.Clamp(_state.Settings.NumberOfHands, 1, 2);
        // Soft-hand mode needs one Ace per hand. If the shoe holds fewer, it is rebuilt without
        // counting it as a finished shoe.
        if (_state.Settings.Behavior == ForcedBehavior.DealSoftHands &&
            _shoe.Count(card => card.Rank == Rank.Ace) < count) BuildShoe();
        _hasStartedShoe = true;
        PlayerHands.Clear(); DealerCards.Clear(); ActiveHandIndex = 0;
        DealerHoleRevealed = false; InsurancePending = false; RoundComplete = false; _insuranceAmount = 0;
        StatusText = "Dealing cards…";
        for (var index = 0; index < count; index++)
            PlayerHands.Add(new Hand { Bet = _state.Settings.Betting ? _state.Settings.BetAmount : 0, SplitGroup = index });
        Emit(TableChange.Reset);

        // Deal order: first card to each hand, dealer card 0 (face down and uncounted), second
        // card to each hand, then dealer card 1.
        foreach (var hand in PlayerHands)
            AddExposed(hand, DrawInitial(hand, 0));
        DealerCards.Add(Draw());
        Emit(TableChange.DealerCard, card: 0);
        foreach (var hand in PlayerHands)
            AddExposed(hand, DrawInitial(hand, 1));
        if (count == 2) Emit(TableChange.Focus, PlayerHands[0].Id);
        // The card added here becomes DealerUpCard, so it is counted at once.
        var hole = Draw();
        DealerCards.Add(hole);
        RunningCount += hole.CountValue;
        Emit(TableChange.DealerCard, card: 1);

        // An Ace up card asks for insurance before any play. A ten-valued up card with a dealer
        // natural settles the round at once. Otherwise player naturals are completed and play
        // begins.
        if (DealerUpCard.Rank == Rank.Ace)
        {
            InsurancePending = true;
            StatusText = "Insurance? The dealer is showing an Ace.";
        }
        else if (DealerUpCard.HardValue == 10 && DealerHasBlackjack())
        {
            RevealDealerHole();
            FinishRound();
        }
        else
        {
            StatusText = "Choose the correct basic-strategy play.";
            CompleteNaturals();
        }
    }

    /// <summary>
    /// Logs a wrong choice as a strategy error without changing the table. Unavailable choices and
    /// correct choices are ignored. During insurance the choice is compared with the insurance
    /// recommendation, because SuggestedAction switches to it.
    /// </summary>
    public void RecordRejectedChoice(StrategyAction action)
    {
        if (!IsActionAvailable(action) || ActiveHand is not { } hand) return;
        var expected = SuggestedAction;
        if (StrategyService.IsChoiceCorrect(expected, action)) return;
        RecordDecision(hand, expected, action, false);
        hand.HadStrategyError = true;
        _state.Save();
    }

    public PlayerActionResult TakeAction(StrategyAction action, bool recordDecision = true)
    {
        // Checks run in order: a finished round, then a pending insurance decision, then the
        // active hand and whether the action is allowed. No card moves unless all of them pass.
        if (RoundComplete) return new(true, "The round is complete.");
        if (InsurancePending) return HandleInsurance(action, recordDecision);
        if (ActiveHand is not { } hand) return new(false, "No active hand.");
        if (!IsActionAvailable(action, hand)) return new(false, StrategyService.Description(action) + " is not available for this hand.");
        var expected = SuggestedAction;
        var correct = StrategyService.IsChoiceCorrect(expected, action);
        // With recordDecision false the stats are skipped, but a wrong choice still flags the hand
        // and changes the status text.
        if (recordDecision) RecordDecision(hand, expected, action, correct);
        var explanation = correct ? "Correct: " + StrategyService.Description(action) + "." :
            $"Strategy error: {StrategyService.Description(hand.IsSplitAce ? StrategyAction.Split : expected)} was the correct play (TC {TrueCount}).";
        if (!correct)
        {
            hand.HadStrategyError = true;
            StatusText = $"STRATEGY ERROR — you chose {StrategyService.Description(action)}; " +
                $"the correct play is {StrategyService.Description(expected)}. True count: {TrueCount}.";
        }
        else StatusText = "Correct: " + StrategyService.Description(action) + ".";

        switch (action)
        {
            case StrategyAction.Hit:
                AddExposed(hand, Draw());
                // Reaching 21 or busting ends the hand without waiting for a Stand.
                if (hand.IsBust || hand.BestValue == 21) { hand.IsCompleted = true; AdvanceOrDealer(); }
                break;
            case StrategyAction.Stand:
                hand.IsCompleted = true; AdvanceOrDealer();
                break;
            case StrategyAction.Double:
                // A double doubles the bet, takes exactly one card and closes the hand.
                hand.Bet *= 2; hand.IsDoubled = true; AddExposed(hand, Draw()); hand.IsCompleted = true; AdvanceOrDealer();
                break;
            case StrategyAction.Split:
                // SplitActiveHand moves to the next hand itself, and only when the original hand
                // completes automatically.
                SplitActiveHand(hand);
                break;
            case StrategyAction.Surrender:
                hand.IsSurrendered = true; hand.IsCompleted = true; AdvanceOrDealer();
                break;
        }
        _state.Save();
        return new(correct, explanation);
    }

    public StrategyAction SuggestedAction
    {
        get
        {
            if (InsurancePending) return StrategyService.RecommendInsurance(TrueCount, _state.Settings.UseDeviations);
            if (ActiveHand is not { } hand) return StrategyAction.Stand;
            // With no active hand the suggestion falls back to Stand.
            return _strategy.Recommend(hand, DealerUpCard, RunningCount, TrueCount, _state.Settings, CanSplit(hand));
        }
    }

    public bool IsActionAvailable(StrategyAction action, Hand? hand = null)
    {
        hand ??= ActiveHand;
        if (hand is null || RoundComplete) return false;
        // While insurance is pending only the two insurance choices are allowed, whatever the hand
        // holds.
        if (InsurancePending) return action is StrategyAction.Insure or StrategyAction.DontInsure;
        if (hand.IsCompleted) return false;
        return action switch
        {
            StrategyAction.Hit => !hand.IsSplitAce && !hand.IsBust,
            StrategyAction.Stand => !hand.IsCompleted,
            StrategyAction.Double => StrategyService.CanDouble(hand, _state.Settings),
            StrategyAction.Split => CanSplit(hand),
            StrategyAction.Surrender => _state.Settings.Surrender && hand.CanSurrender,
            _ => false
        };
    }

    private PlayerActionResult HandleInsurance(StrategyAction action, bool recordDecision)
    {
        if (action is not (StrategyAction.Insure or StrategyAction.DontInsure))
            return new(false, "Choose Insurance or No Insurance first.");
        var expected = StrategyService.RecommendInsurance(TrueCount, _state.Settings.UseDeviations);
        var correct = expected == action;
        // The decision is recorded against the active hand, or the first hand if there is none.
        var hand = ActiveHand ?? PlayerHands[0];
        if (recordDecision) RecordDecision(hand, expected, action, correct);
        if (!correct) hand.HadStrategyError = true;
        if (action == StrategyAction.Insure)
            _insuranceAmount = PlayerHands.Sum(item => item.Bet / 2);
        InsurancePending = false;
        if (DealerHasBlackjack())
        {
            RevealDealerHole();
            FinishRound();
        }
        else
        {
            StatusText = correct ? "Correct insurance decision. Continue the hand." :
                "STRATEGY ERROR — the correct choice is " + StrategyService.Description(expected) + ".";
            CompleteNaturals();
        }
        _state.Save();
        return new(correct, correct ? "Correct insurance decision." : "Strategy error: " + StrategyService.Description(expected) + " was correct.");
    }

    /// <summary>
    /// Hands sharing a SplitGroup are capped at four. Because &amp;&amp; binds tighter than ||, the
    /// depth and Ace-resplit limits apply only to hands that already came from a split.
    /// </summary>
    private bool CanSplit(Hand hand) => hand.CanSplit && !hand.IsCompleted &&
        PlayerHands.Count(item => item.SplitGroup == hand.SplitGroup) < 4 &&
        (!hand.IsFromSplit || hand.SplitDepth < _state.Settings.ResplitLimit &&
         (hand.Cards[0].Rank != Rank.Ace || _state.Settings.ResplitAces));

    /// <summary>
    /// The second card moves to a new hand inserted right after the original, and both share the
    /// increased depth. The original gets its new card now; the new hand gets its second card when
    /// AdvanceOrDealer reaches it.
    /// </summary>
    private void SplitActiveHand(Hand original)
    {
        var movedCard = original.Cards[1];
        original.Cards.RemoveAt(1);
        original.IsFromSplit = true;
        original.SplitDepth++;
        var newHand = new Hand
        {
            Bet = original.Bet,
            IsFromSplit = true,
            SplitDepth = original.SplitDepth,
            SplitGroup = original.SplitGroup,
            HadStrategyError = original.HadStrategyError
        };
        newHand.Cards.Add(movedCard);
        PlayerHands.Insert(ActiveHandIndex + 1, newHand);
        Emit(TableChange.Split, original.Id);
        AddExposed(original, Draw());
        CompleteAutomaticHand(original);
        if (original.IsCompleted) AdvanceOrDealer();
    }

    private void AdvanceOrDealer()
    {
        // The search only looks forward from the active hand, so the hands are played left to
        // right.
        var nextIndex = PlayerHands.FindIndex(ActiveHandIndex + 1, hand => !hand.IsCompleted);
        while (nextIndex >= 0)
        {
            ActiveHandIndex = nextIndex;
            StatusText += $" Hand {ActiveHandIndex + 1} is active.";
            var hand = PlayerHands[nextIndex];
            Emit(TableChange.Focus, hand.Id);
            // A split hand still holding one card gets its second card as it takes focus. Hands
            // that then complete automatically are skipped, and the dealer plays once none remain
            // open.
            if (hand.IsFromSplit && hand.Cards.Count == 1) AddExposed(hand, Draw());
            CompleteAutomaticHand(hand);
            if (!hand.IsCompleted) return;
            nextIndex = PlayerHands.FindIndex(ActiveHandIndex + 1, item => !item.IsCompleted);
        }
        PlayDealer();
    }

    private void CompleteAutomaticHand(Hand hand)
    {
        // A hand holding a single card is left open until its second card arrives.
        if (hand.Cards.Count < 2) return;
        // Split Aces are closed after one card unless they can be split again.
        if (hand.IsBust || hand.BestValue == 21 || hand.IsDoubled || hand.IsSurrendered || hand.IsSplitAce && !CanSplit(hand))
            hand.IsCompleted = true;
    }

    private void PlayDealer()
    {
        RevealDealerHole();
        // The dealer draws only if some hand is not bust, surrendered or a blackjack.
        var anyLiveHand = PlayerHands.Any(hand => !hand.IsBust && !hand.IsSurrendered && !hand.IsBlackjack);
        // The dealer stands on 17, except on a soft 17 when DealerHitsSoft17 is set. For example,
        // A+6 is a soft 17 and takes a card when that setting is on.
        while (anyLiveHand && (DealerBestValue < 17 || (DealerBestValue == 17 && DealerIsSoft && _state.Settings.DealerHitsSoft17)))
        {
            var card = Draw();
            DealerCards.Add(card);
            RunningCount += card.CountValue;
            Emit(TableChange.DealerCard, card: DealerCards.Count - 1);
        }
        FinishRound();
    }

    private void FinishRound()
    {
        // Guards against settling the same round twice.
        if (RoundComplete) return;
        var dealerNatural = DealerHasBlackjack();
        // Insurance pays 2:1 when the dealer has a natural and is lost otherwise: a stake of 10
        // nets +20 or -10.
        var insuranceNet = dealerNatural ? _insuranceAmount * 2 : -_insuranceAmount;
        var resultTexts = new List<string>();
        foreach (var hand in PlayerHands)
        {
            double net;
            string outcome;
            // The checks run in order: a surrender loses half the bet and a bust loses even
            // against a dealer bust. A dealer natural is checked before the 3:2 blackjack payout,
            // so a player blackjack against it pushes.
            if (hand.IsSurrendered) { net = -hand.Bet / 2; outcome = "Surrender"; }
            else if (hand.IsBust) { net = -hand.Bet; outcome = "Bust"; }
            else if (dealerNatural) { net = hand.IsBlackjack ? 0 : -hand.Bet; outcome = hand.IsBlackjack ? "Push" : "Dealer Blackjack"; }
            else if (hand.IsBlackjack) { net = hand.Bet * 1.5; outcome = "Blackjack"; }
            else if (DealerBestValue > 21) { net = hand.Bet; outcome = "Dealer Bust"; }
            else if (hand.BestValue > DealerBestValue) { net = hand.Bet; outcome = "Win"; }
            else if (hand.BestValue == DealerBestValue) { net = 0; outcome = "Push"; }
            else { net = -hand.Bet; outcome = "Lose"; }
            _state.Bankroll += net;
            var errorFree = !hand.HadStrategyError;
            if (errorFree) { _state.Stats.CurrentErrorFreeStreak++; _state.Stats.BestErrorFreeStreak = Math.Max(_state.Stats.BestErrorFreeStreak, _state.Stats.CurrentErrorFreeStreak); }
            else _state.Stats.CurrentErrorFreeStreak = 0;
            // Each record carries an equal share of the insurance net, while the bankroll receives
            // the insurance result only once, after the loop.
            _state.Stats.Hands.Add(new HandRecord { Outcome = outcome, Amount = net + insuranceNet / PlayerHands.Count, ErrorFree = errorFree });
            resultTexts.Add($"{outcome} ({net:+$0.00;-$0.00;$0.00})");
            var resultText = net > 0 ? _state.Settings.Betting ? $"Won ${net:F2}" : "Won" :
                             net < 0 ? _state.Settings.Betting ? $"Lost -${-net:F2}" : "Lost" : "Push";
            // The result frame replaces the active index and status text so the view can label
            // this particular hand.
            FrameProduced?.Invoke(Snapshot(TableChange.Result, hand.Id) with { ActiveHandIndex = PlayerHands.IndexOf(hand), StatusText = resultText });
        }
        if (_insuranceAmount > 0)
        {
            _state.Bankroll += insuranceNet;
            resultTexts.Add($"Insurance {insuranceNet:+$0.00;-$0.00;$0.00}");
        }
        RoundComplete = true;
        StatusText = string.Join(" · ", resultTexts);
        _state.Save();
    }

    private void RecordDecision(Hand hand, StrategyAction expected, StrategyAction chosen, bool correct)
    {
        // Any wrong decision marks the whole shoe as not error-free.
        if (!correct) _shoeHadError = true;
        _state.Stats.CurrentDecisionStreak = correct ? _state.Stats.CurrentDecisionStreak + 1 : 0;
        _state.Stats.BestDecisionStreak = Math.Max(_state.Stats.BestDecisionStreak, _state.Stats.CurrentDecisionStreak);
        _state.Stats.Decisions.Add(new DecisionRecord
        {
            Correct = correct,
            Expected = StrategyService.Description(expected),
            Chosen = StrategyService.Description(chosen),
            Situation = hand.Description + " vs dealer " + DealerUpCard.ShortName
        });
    }

    private void RevealDealerHole()
    {
        // Counting card 0 only once relies on this guard.
        if (DealerHoleRevealed || DealerCards.Count == 0) return;
        DealerHoleRevealed = true;
        RunningCount += DealerCards[0].CountValue;
        Emit(TableChange.Reveal, card: 0);
    }

    private int DealerHardValue => DealerCards.Sum(card => card.HardValue);
    /// <summary>
    /// Soft means an Ace can count as 11 without busting. For example, A,6 is hard 7 and best value
    /// 17.
    /// </summary>
    private bool DealerIsSoft => DealerCards.Any(card => card.Rank == Rank.Ace) && DealerHardValue + 10 <= 21;
    private int DealerBestValue => DealerIsSoft ? DealerHardValue + 10 : DealerHardValue;
    private bool DealerHasBlackjack() => DealerCards.Count == 2 && DealerBestValue == 21;
    private void AddExposed(Hand hand, Card card)
    {
        hand.Cards.Add(card);
        RunningCount += card.CountValue;
        Emit(TableChange.PlayerCard, hand.Id, hand.Cards.Count - 1);
    }

    private Card DrawInitial(Hand hand, int cardIndex)
    {
        // Forced modes shape the deal: soft mode makes each first card an Ace. Hard mode keeps
        // Aces out and gives a second card of a rank different from the first, so no pair forms.
        // Split mode matches the second card's rank to the first.
        return _state.Settings.Behavior switch
        {
            ForcedBehavior.DealSoftHands when cardIndex == 0 => DrawMatching(card => card.Rank == Rank.Ace),
            ForcedBehavior.DealHardHands when cardIndex == 1 && hand.Cards.Count == 1 => DrawMatching(card => card.Rank != Rank.Ace && card.Rank != hand.Cards[0].Rank),
            ForcedBehavior.DealHardHands => DrawMatching(card => card.Rank != Rank.Ace),
            ForcedBehavior.DealSplits when cardIndex == 1 && hand.Cards.Count == 1 => DrawMatching(card => card.Rank == hand.Cards[0].Rank),
            _ => Draw()
        };
    }

    private Card DrawMatching(Func<Card, bool> predicate)
    {
        // Takes the matching card nearest the draw end and swaps it to the end, so the card it
        // displaces goes deeper into the shoe. With no match it draws normally.
        var index = _shoe.FindLastIndex(card => predicate(card));
        if (index < 0) return Draw();
        (_shoe[index], _shoe[^1]) = (_shoe[^1], _shoe[index]);
        return Draw();
    }

    private Card Draw()
    {
        // An empty shoe is reshuffled mid-round as Shuffle does, so the count restarts from the
        // cards visible on the table.
        if (_shoe.Count == 0) Shuffle();
        var last = _shoe.Count - 1;
        var card = _shoe[last];
        _shoe.RemoveAt(last);
        return card;
    }

    private void BuildShoe()
    {
        _shoe.Clear();
        // One card per Suit and Rank value is added for each of 1 to 8 decks. The loop below is a
        // Fisher–Yates shuffle.
        var decks = Math.Clamp(_state.Settings.NumberOfDecks, 1, 8);
        for (var deck = 0; deck < decks; deck++)
            foreach (var suit in Enum.GetValues<Suit>())
                foreach (var rank in Enum.GetValues<Rank>())
                    _shoe.Add(new Card(rank, suit));
        for (var index = _shoe.Count - 1; index > 0; index--)
        {
            var swap = Random.Shared.Next(index + 1);
            (_shoe[index], _shoe[swap]) = (_shoe[swap], _shoe[index]);
        }
        // A fresh shoe restarts the count, the discards and the shoe error flag.
        RunningCount = 0;
        DiscardedCards = 0;
        _shoeHadError = false;
    }
    private void CompleteNaturals()
    {
        // Blackjack hands are closed and focus moves to the first open hand. If no hand is open,
        // the dealer plays at once; focus is only emitted when it moved.
        var originalActive = ActiveHandIndex;
        foreach (var hand in PlayerHands.Where(hand => hand.IsBlackjack)) hand.IsCompleted = true;
        ActiveHandIndex = PlayerHands.FindIndex(hand => !hand.IsCompleted);
        if (ActiveHandIndex < 0) PlayDealer();
        else if (ActiveHandIndex != originalActive) Emit(TableChange.Focus, ActiveHand!.Id);
    }

    public void Shuffle()
    {
        BuildShoe();
        // After rebuilding, the count is restarted from the cards still on the table: every player
        // card and the dealer up card, plus card 0 only if revealed.
        RunningCount = PlayerHands.Sum(hand => hand.Cards.Sum(card => card.CountValue)) +
                       DealerCards.Where((card, index) => index > 0 || DealerHoleRevealed).Sum(card => card.CountValue);
        // The new shoe inherits an error from any hand still in play.
        _shoeHadError = PlayerHands.Any(hand => hand.HadStrategyError);
        Emit(TableChange.Shuffle);
    }
}
