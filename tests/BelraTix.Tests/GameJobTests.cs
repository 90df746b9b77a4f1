/*
 * Drives BlackjackGame through whole rounds from scripted card orders and checks the frames,
 * counts, bankroll and stats the drill screens read. Each test builds a fresh state, deals a known
 * shoe, takes or rejects plays, and traces the payout and count back to the cards. Rejected
 * choices, insurance, splits, true-count rounding, forced deal modes, table selection and save and
 * load each get their own round. The last test writes real files to a temporary folder and always
 * deletes it.
 */
using BelraTix.Models;
using BelraTix.Services;
using Xunit;
using static BelraTix.Tests.Scripted;

namespace BelraTix.Tests;

/// <summary>
/// The engine's jobs, driven through BlackjackGame as the drill screens drive it.
/// </summary>
public class GameJobTests
{
    [Fact]
    public void DealtRoundIsPlayedAndSettled()
    {
        var state = State();
        // Cards go player, dealer, player, dealer. The player holds 5 and 6, a hard 11. The
        // dealer's 10 lies face down under an up 7, and the last 10 is left for the double.
        var game = new BlackjackGame(state, new[] { 5, 10, 6, 7, 10 }.Select(C));
        var frames = new List<TableFrame>();
        game.FrameProduced += frames.Add;
        game.StartRound();
        Assert.Equal([TableChange.Reset, TableChange.PlayerCard, TableChange.DealerCard, TableChange.PlayerCard, TableChange.DealerCard], frames.Select(f => f.Change));
        // 5 and 6 count +1 each, the up 7 counts 0, and the face-down 10 is not counted yet.
        Assert.Equal(2, game.RunningCount);
        Assert.Equal(StrategyAction.Double, game.SuggestedAction);

        // Doubling draws the 10 for 21 and ends the round. The dealer reveals 10 for 17 and
        // stands, and the $5 bet, doubled to $10, wins.
        var result = game.TakeAction(StrategyAction.Double);

        Assert.True(result.Correct);
        Assert.True(game.RoundComplete);
        // The drawn 10 and the revealed hole 10 each count -1, so the count goes 2 - 1 - 1 = 0.
        Assert.Equal(0, game.RunningCount);
        Assert.Equal(10010, state.Bankroll);
        var hand = Assert.Single(state.Stats.Hands);
        Assert.Equal(("Win", 10.0, true), (hand.Outcome, hand.Amount, hand.ErrorFree));
        var decision = Assert.Single(state.Stats.Decisions);
        Assert.Equal(("Double Down", "Double Down", "hard 11 vs dealer 7", true), (decision.Expected, decision.Chosen, decision.Situation, decision.Correct));
        Assert.Equal((1, 1), (state.Stats.CurrentErrorFreeStreak, state.Stats.CurrentDecisionStreak));
        // A settled round takes no further action and records nothing.
        game.TakeAction(StrategyAction.Stand);
        Assert.Single(state.Stats.Decisions);
    }

    [Fact]
    public void RejectedChoiceIsRecordedWithoutBeingPlayed()
    {
        var state = State();
        // The player's 10 and 6 make hard 16 against an up 7 over a face-down 10, so Hit is
        // expected.
        var game = Game(state, 10, 10, 6, 7);
        game.RecordRejectedChoice(StrategyAction.Hit);
        game.RecordRejectedChoice(StrategyAction.Split);
        // Neither Hit, the expected play, nor Split, which 10 and 6 cannot take, leaves a
        // decision.
        Assert.Empty(state.Stats.Decisions);

        game.RecordRejectedChoice(StrategyAction.Stand);

        // Recording a rejected choice marks the hand but draws and settles nothing.
        Assert.False(game.RoundComplete);
        Assert.Equal(2, game.PlayerHands[0].Cards.Count);
        Assert.True(game.PlayerHands[0].HadStrategyError);
        var decision = Assert.Single(state.Stats.Decisions);
        Assert.Equal(("Hit", "Stand", false), (decision.Expected, decision.Chosen, decision.Correct));
        // Continue plays the choice without recording it twice; the hand keeps its error.
        var result = game.TakeAction(StrategyAction.Stand, recordDecision: false);
        Assert.False(result.Correct);
        Assert.True(game.RoundComplete);
        Assert.Single(state.Stats.Decisions);
        Assert.False(state.Stats.Hands[0].ErrorFree);
        // One wrong decision resets both the error-free streak and the decision streak to 0.
        Assert.Equal((0, 0), (state.Stats.CurrentErrorFreeStreak, state.Stats.CurrentDecisionStreak));
    }

    [Fact]
    public void InsuranceCoversEveryHandAndPaysTwoToOne()
    {
        var state = State();
        state.Settings.NumberOfHands = 2;
        // With two hands each pass deals hand one, hand two, then the dealer. That gives 19 and 17
        // against a face-down 10 under an up ace.
        var game = Game(state, 10, 9, 10, 9, 8, 1);
        Assert.True(game.InsurancePending);
        Assert.False(game.IsActionAvailable(StrategyAction.Stand));
        // While insurance is pending, any other play is refused. It is marked wrong, and the offer
        // stays open.
        Assert.False(game.TakeAction(StrategyAction.Hit).Correct);
        Assert.True(game.InsurancePending);
        var count = game.RunningCount;

        var result = game.TakeAction(StrategyAction.Insure);

        // Insure is not the recommended answer at this count, so it is marked wrong even though it
        // pays.
        Assert.False(result.Correct);
        Assert.True(game.RoundComplete);
        // Two $5 hands lose to the dealer's natural; the two $2.50 insurance bets win $10.
        Assert.Equal(10000, state.Bankroll);
        // Hand amounts include the insurance, so their sum matches the bankroll's net change of 0.
        Assert.Equal(0, state.Stats.Hands.Sum(h => h.Amount));
        // Settling reveals the hole 10, which takes one more off the count.
        Assert.Equal(count - 1, game.RunningCount);
    }

    [Fact]
    public void SplitHandsDrawInTurnAndSettleSeparately()
    {
        var state = State();
        // The player's 8,8 faces an up 7 over a face-down 10.
        var game = Game(state, 8, 10, 8, 7, 3, 10, 2, 9);
        var frames = new List<TableFrame>();
        game.FrameProduced += frames.Add;

        game.TakeAction(StrategyAction.Split);

        // Only the first split hand draws at once. The second keeps its lone 8 until play reaches
        // it.
        Assert.Equal([TableChange.Split, TableChange.PlayerCard], frames.Select(f => f.Change));
        Assert.Equal([8, 3], game.PlayerHands[0].Cards.Select(c => c.HardValue));
        Assert.Single(game.PlayerHands[1].Cards);
        // 8 and 3 make 11, and doubling draws the 10 for 21. Play then passes to the second hand,
        // which only now draws its 2.
        game.TakeAction(StrategyAction.Double);
        Assert.Equal(1, game.ActiveHandIndex);
        Assert.Equal([8, 2], game.PlayerHands[1].Cards.Select(c => c.HardValue));
        // Doubling 10 draws the 9 for 19. With no hand left, the dealer reveals 10 for 17.
        game.TakeAction(StrategyAction.Double);
        // 21 and 19, each doubled to $10, against the dealer's 17.
        Assert.True(game.RoundComplete);
        Assert.Equal(10020, state.Bankroll);
    }

    [Theory]
    [InlineData(DeckRounding.Full, 2.0, -1)]
    [InlineData(DeckRounding.Half, 1.5, -2)]
    [InlineData(DeckRounding.Quarter, 1.25, -2)]
    public void TrueCountDividesByDecksRoundedUp(DeckRounding rounding, double decks, int trueCount)
    {
        var state = State();
        state.Settings.RoundDeckTo = rounding;
        // 57 cards, about 1.1 decks, remain after the deal; the visible 10, 10 and 10 make -3.
        var game = new BlackjackGame(state, new[] { 10, 7, 10, 10 }.Select(C).Concat(Enumerable.Repeat(C(10), 57)));
        game.StartRound();
        Assert.Equal(-3, game.RunningCount);
        // 57 / 52 is about 1.096 decks. Rounding up to the next whole, half or quarter deck gives
        // 2, 1.5 or 1.25.
        Assert.Equal(decks, game.DecksRemaining);
        // The quotient truncates toward zero: -3 / 2 = -1.5 gives -1, -3 / 1.5 gives -2, and -3 /
        // 1.25 = -2.4 gives -2.
        Assert.Equal(trueCount, game.TrueCount);
    }

    [Fact]
    public void ForcedModesDealTheirKindOfHand()
    {
        var state = State();
        state.Settings.Behavior = ForcedBehavior.DealSoftHands;
        // In scripted order the player's first card would be the 5, yet the soft mode puts an ace
        // first.
        var soft = Game(state, 5, 9, 6, 7, 1).PlayerHands[0];
        Assert.Equal(Rank.Ace, soft.Cards[0].Rank);
        Assert.True(soft.IsSoft);

        state = State();
        state.Settings.Behavior = ForcedBehavior.DealHardHands;
        // Scripted order would deal the pair 8,8, yet the hard mode gives two different ranks and
        // no ace.
        var hard = Game(state, 8, 10, 8, 7, 1).PlayerHands[0];
        Assert.False(hard.HasAce);
        Assert.NotEqual(hard.Cards[0].Rank, hard.Cards[1].Rank);

        state = State();
        state.Settings.Behavior = ForcedBehavior.DealSplits;
        // Scripted order would deal jack and king, yet the split mode gives two jacks.
        var pair = Game(state, 11, 10, 13, 7, 11).PlayerHands[0];
        Assert.All(pair.Cards, card => Assert.Equal(Rank.Jack, card.Rank));
    }

    [Fact]
    public void SuggestedActionFollowsTheChosenTable()
    {
        var state = State();
        // The player's 10 and 6 make 16 against an up 10.
        var game = Game(state, 10, 10, 6, 10);
        Assert.Equal(StrategyAction.Surrender, game.SuggestedAction);
        state.Settings.Surrender = false;
        // The suggestion is read from the current settings on every access, so changing them
        // changes it mid-hand.
        Assert.Equal(StrategyAction.Hit, game.SuggestedAction);
        // With deviations, 16 against a ten stands from true count 0.
        state.Settings.UseDeviations = true;
        // The visible 10, 6 and 10 give a running count of -1, which truncates to 0 over about two
        // decks.
        Assert.Equal(0, game.TrueCount);
        Assert.Equal(StrategyAction.Stand, game.SuggestedAction);
    }

    [Fact]
    public void ProgressIsSavedAndLoaded()
    {
        var folder = Path.Combine(Path.GetTempPath(), "BelraTix-tests-" + Guid.NewGuid());
        try
        {
            // A folder with no saved file loads a fresh state with the starting bankroll of 10000.
            Assert.Equal(10000, PersistenceService.Load(folder).Bankroll);
            var state = State();
            var game = Game(state, 10, 10, 6, 7);
            // Standing on 16 against the dealer's 17 loses the $5 bet, which leaves 9995.
            game.TakeAction(StrategyAction.Stand);
            state.Settings.NumberOfDecks = 6;
            state.Preferences.ShowHandTotals = true;
            PersistenceService.Save(state, folder);

            var loaded = PersistenceService.Load(folder);

            Assert.True(loaded.PersistenceEnabled);
            Assert.Equal((6, true, 9995.0), (loaded.Settings.NumberOfDecks, loaded.Preferences.ShowHandTotals, loaded.Bankroll));
            Assert.Equal("Stand", Assert.Single(loaded.Stats.Decisions).Chosen);
            Assert.Equal("Lose", Assert.Single(loaded.Stats.Hands).Outcome);
            File.WriteAllText(Path.Combine(folder, "state.json"), "{ not json");
            // Unreadable JSON loads the default state, whose deck count is 2.
            Assert.Equal(2, PersistenceService.Load(folder).Settings.NumberOfDecks);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
