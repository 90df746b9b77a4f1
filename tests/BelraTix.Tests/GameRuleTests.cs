/*
 * Checks the table rules of cards, hands and rounds by dealing scripted shoes and reading the
 * bankroll, dealer cards and count. Card values and hand totals come first. Then the tests cover
 * naturals and the peek, surrender, the dealer's soft-17 rule, play passing between hands, resplit
 * limits and split aces. The last two tests cover a mid-hand shuffle and the shoe ending at its
 * penetration. Each payout below is traced from the $5 bet.
 */
using BelraTix.Models;
using BelraTix.Services;
using Xunit;
using static BelraTix.Tests.Scripted;

namespace BelraTix.Tests;

public class GameRuleTests
{
    [Fact]
    public void CardsAndHandsValueAcesAndPairs()
    {
        Assert.Equal(("ace_spade.png", "ten_spade.png", "K"), (C(1).AssetName, C(10).AssetName, C(13).ShortName));
        // These are Hi-Lo tags: ace -1, two +1, nine 0, queen -1.
        Assert.Equal([-1, 1, 0, -1], new[] { 1, 2, 9, 12 }.Select(r => C(r).CountValue));
        // A,A,9 counts one ace as 11 for a soft 21. A,6,10 must count its ace as 1, which makes a
        // hard 17.
        Assert.True(H(1, 1, 9).IsSoft);
        Assert.Equal(21, H(1, 1, 9).BestValue);
        Assert.False(H(1, 6, 10).IsSoft);
        Assert.Equal(17, H(1, 6, 10).BestValue);
        Assert.Equal(("pair of Aces", "pair of 10's", "soft 17"), (H(1, 1).Description, H(10, 13).Description, H(1, 6).Description));
        var split = H(1, 13);
        split.IsFromSplit = true;
        // An ace and a king reached by splitting make 21, but not blackjack.
        Assert.False(split.IsBlackjack);
    }

    [Fact]
    public void NaturalsPeekAndSurrenderSettleAtOnce()
    {
        var state = State();
        // The player's ace and king face the dealer's 9 under an up 7. The blackjack pays 3:2 on
        // $5, that is $7.50, and the dealer draws nothing.
        var natural = Game(state, 1, 9, 13, 7);
        Assert.True(natural.RoundComplete);
        Assert.Equal(2, natural.DealerCards.Count);
        Assert.Equal(10007.5, state.Bankroll);

        state = State();
        // A ten up is peeked at: the face-down ace makes blackjack, counted once on reveal.
        var peek = Game(state, 9, 1, 8, 13);
        Assert.True(peek.RoundComplete);
        // The player's 17 loses its $5 at once.
        Assert.Equal(9995, state.Bankroll);
        Assert.Equal(-2, peek.RunningCount);

        state = State();
        // 16 against an up 9 gives up half the $5 bet.
        Game(state, 10, 10, 6, 9).TakeAction(StrategyAction.Surrender);
        Assert.Equal(9997.5, state.Bankroll);
    }

    [Theory]
    [InlineData(true, 3, 9995)]
    [InlineData(false, 2, 10005)]
    public void DealerHitsOrStandsOnSoft17(bool hitsSoft17, int dealerCards, double bankroll)
    {
        var state = State();
        state.Settings.DealerHitsSoft17 = hitsSoft17;
        // The player's 10 and 8 make 18, and the dealer's face-down ace and up 6 make soft 17.
        // Hitting draws the 2 for 19, which beats the player, while standing on 17 loses to 18.
        var game = Game(state, 10, 1, 8, 6, 2);
        game.TakeAction(StrategyAction.Stand);
        Assert.Equal(dealerCards, game.DealerCards.Count);
        Assert.Equal(bankroll, state.Bankroll);
    }

    [Fact]
    public void NaturalOnFirstHandPassesPlayToTheSecond()
    {
        var state = State();
        state.Settings.NumberOfHands = 2;
        // Hand one gets ace and king, a blackjack. Hand two gets 10 and 9, and the dealer has a
        // face-down 10 under an up 7.
        var game = Game(state, 1, 10, 10, 13, 9, 7);
        Assert.Equal(1, game.ActiveHandIndex);
        game.TakeAction(StrategyAction.Stand);
        // The blackjack pays $7.50 and 19 beats 17 for $5, which makes 12.5 in all.
        Assert.Equal(10012.5, state.Bankroll);
    }

    [Fact]
    public void ResplitsStopAtTheLimitAndAtSplitAces()
    {
        var state = State();
        state.Settings.ResplitLimit = 0;
        var game = Game(state, 8, 10, 8, 7, 8);
        Assert.True(game.IsActionAvailable(StrategyAction.Split));
        game.TakeAction(StrategyAction.Split);
        Assert.True(game.ActiveHand!.CanSplit);
        // The hand is a pair again, but a limit of 0 allows no resplit.
        Assert.False(game.IsActionAvailable(StrategyAction.Split));

        state = State();
        state.Settings.ResplitLimit = 2;
        game = Game(state, 8, 10, 8, 7, 8, 8, 10, 8, 10, 10);
        game.TakeAction(StrategyAction.Split);
        game.TakeAction(StrategyAction.Split);
        // Each split deepens the hand by one, so depth 2 meets the limit.
        Assert.Equal(2, game.ActiveHand!.SplitDepth);
        Assert.False(game.IsActionAvailable(StrategyAction.Split));
        game.TakeAction(StrategyAction.Stand);
        game.TakeAction(StrategyAction.Stand);
        // A shallower sibling may still split.
        Assert.True(game.IsActionAvailable(StrategyAction.Split));
        game.TakeAction(StrategyAction.Split);
        Assert.Equal(4, game.PlayerHands.Count);

        state = State();
        state.Settings.ResplitAces = false;
        // The first hand draws another ace, but with resplitting aces off each ace takes just one
        // card and the round ends.
        game = Game(state, 1, 9, 1, 7, 1, 10, 10);
        game.TakeAction(StrategyAction.Split);
        Assert.True(game.RoundComplete);
        Assert.All(game.PlayerHands, hand => Assert.Equal(2, hand.Cards.Count));

        state = State();
        game = Game(state, 1, 9, 1, 7, 1, 10, 9, 8);
        game.TakeAction(StrategyAction.Split);
        // A split ace cannot be hit; it may only split again or stand.
        Assert.False(game.IsActionAvailable(StrategyAction.Hit));
        game.TakeAction(StrategyAction.Split);
        Assert.True(game.RoundComplete);
        // Resplitting makes three hands, and each wins $5.
        Assert.Equal(10015, state.Bankroll);
    }

    [Fact]
    public void ShuffleMidHandKeepsTheHandAndRecountsVisibleCards()
    {
        var state = State();
        var game = Game(state, 5, 10, 6, 7, 10);
        var active = game.ActiveHand!.Id;
        var frames = new List<TableFrame>();
        game.FrameProduced += frames.Add;

        game.Shuffle();

        Assert.Equal(TableChange.Shuffle, Assert.Single(frames).Change);
        Assert.Equal(active, game.ActiveHand!.Id);
        // The shoe refills to its full two decks, 104 cards, while the cards on the table stay in
        // play.
        Assert.Equal(104, game.CardsRemaining);
        // The count of 2 is the recount of the visible 5, 6 and 7; the hole card stays uncounted.
        Assert.Equal((2, 0), (game.RunningCount, game.DiscardedCards));
    }

    [Fact]
    public void ReachingThePenetrationEndsTheShoe()
    {
        var state = State();
        state.Settings.NumberOfDecks = 1;
        state.Settings.DeckPenetration = .5;
        // 28 cards: after one round 24 remain, below the 26-card reserve.
        var game = new BlackjackGame(state, Enumerable.Repeat(C(10), 28));
        game.StartRound();
        game.TakeAction(StrategyAction.Stand);

        // Starting the next round closes the shoe, scores it as error-free and reshuffles. 52
        // cards less the 4 dealt leaves 48.
        game.StartRound();

        Assert.Equal((1, 1), (state.Stats.Shoes, state.Stats.ErrorFreeShoes));
        Assert.Equal(48, game.CardsRemaining);
        Assert.Equal(0, game.DiscardedCards);
    }
}
