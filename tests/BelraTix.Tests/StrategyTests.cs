/*
 * Calls StrategyService directly to check which play it recommends, first from the basic table and
 * then from the count-based deviation tables. Further tests cover split aces, insurance and the
 * doubling rules. The last test runs whole games under every mix of deck count, deviations and
 * forced mode. It checks that each suggested play is allowed and that the stats stay in step with
 * the bankroll.
 */
using BelraTix.Models;
using BelraTix.Services;
using Xunit;
using static BelraTix.Tests.Scripted;

namespace BelraTix.Tests;

public class StrategyTests
{
    private readonly StrategyService _strategy = new();

    /// <summary>
    /// canSplit lets a test deny splitting, and the single true count is passed for both count
    /// arguments.
    /// </summary>
    private StrategyAction Recommend(GameSettings settings, Hand hand, int dealer, int trueCount = 0, bool canSplit = true) =>
        _strategy.Recommend(hand, C(dealer), trueCount, trueCount, settings, canSplit);

    [Fact]
    public void BasicTableAndItsCompoundFallbacks()
    {
        // With deviations off, only the basic table answers.
        var settings = new GameSettings { UseDeviations = false };
        Assert.Equal(StrategyAction.Split, Recommend(settings, H(8, 8), 10));
        // With splitting denied, 8,8 is played as hard 16 and surrenders against a ten.
        Assert.Equal(StrategyAction.Surrender, Recommend(settings, H(8, 8), 10, canSplit: false));
        Assert.Equal(StrategyAction.Double, Recommend(settings, H(1, 7), 6));
        // Soft 18 of three cards cannot double, so the double falls back to a stand.
        Assert.Equal(StrategyAction.Stand, Recommend(settings, H(1, 2, 5), 6));
        Assert.Equal(StrategyAction.Double, Recommend(settings, H(1, 7), 2));
        Assert.Equal(StrategyAction.Surrender, Recommend(settings, H(10, 6), 10));
        Assert.Equal(StrategyAction.Split, Recommend(settings, H(2, 2), 3));
        settings.Surrender = false;
        Assert.Equal(StrategyAction.Hit, Recommend(settings, H(10, 6), 10));
        // With surrender off, hard 17 against an ace stands.
        Assert.Equal(StrategyAction.Stand, Recommend(settings, H(10, 7), 1));
        settings.DoubleAfterSplit = false;
        // With no doubling after a split, 2,2 against a 3 hits, but against a 4 it still splits.
        Assert.Equal(StrategyAction.Hit, Recommend(settings, H(2, 2), 3));
        Assert.Equal(StrategyAction.Split, Recommend(settings, H(2, 2), 4));
        settings.DoublingRule = 2;
        // Under doubling rule 2 a two-card 9 cannot double, so against a 4 it hits.
        Assert.Equal(StrategyAction.Hit, Recommend(settings, H(4, 5), 4));
        // Rows the table lacks: hard 18 stands, an unsplittable A,A (soft 12) hits.
        Assert.Equal(StrategyAction.Stand, Recommend(settings, H(10, 8), 10));
        Assert.Equal(StrategyAction.Hit, Recommend(settings, H(1, 1), 5, canSplit: false));
    }

    [Fact]
    public void DeviationTablesApplyTheFirstClauseThatHolds()
    {
        // These defaults apply deviations while the dealer hits soft 17, and the s17 settings
        // below change only that rule.
        var h17 = new GameSettings { Surrender = false };
        // 16 against a ten stands at true count 5 and hits at -1.
        Assert.Equal(StrategyAction.Stand, Recommend(h17, H(10, 6), 10, 5));
        Assert.Equal(StrategyAction.Hit, Recommend(h17, H(10, 6), 10, -1));
        // 15 against a ten stands at 4 and hits at 3.
        Assert.Equal(StrategyAction.Stand, Recommend(h17, H(10, 5), 10, 4));
        Assert.Equal(StrategyAction.Hit, Recommend(h17, H(10, 5), 10, 3));
        Assert.Equal(StrategyAction.Hit, Recommend(h17, H(10, 2), 4, -1));
        // 10,10 against a 6 splits at true count 4.
        Assert.Equal(StrategyAction.Split, Recommend(h17, H(10, 10), 6, 4));
        Assert.Equal(StrategyAction.Double, Recommend(h17, H(5, 6), 1));
        h17.Surrender = true;
        // With surrender on, 14 against a ten surrenders at 3.
        Assert.Equal(StrategyAction.Surrender, Recommend(h17, H(10, 4), 10, 3));

        var s17 = new GameSettings { DealerHitsSoft17 = false };
        // With the dealer standing on soft 17, 11 against an ace hits at 0 and doubles from 1.
        Assert.Equal(StrategyAction.Hit, Recommend(s17, H(5, 6), 1));
        Assert.Equal(StrategyAction.Double, Recommend(s17, H(5, 6), 1, 1));
        // Under this rule soft 18 against a 2 stands, where the hit-soft-17 table doubled it.
        Assert.Equal(StrategyAction.Stand, Recommend(s17, H(1, 7), 2));
        Assert.Equal(StrategyAction.Stand, Recommend(s17, H(10, 7), 1));
    }

    [Fact]
    public void SplitAcesOnlySplitAgainOrStand()
    {
        var pair = H(1, 1);
        pair.IsFromSplit = true;
        Assert.Equal(StrategyAction.Split, Recommend(new GameSettings(), pair, 6));
        Assert.Equal(StrategyAction.Stand, Recommend(new GameSettings(), pair, 6, canSplit: false));
        var drawn = H(1, 5);
        drawn.IsFromSplit = true;
        // A split ace that has drawn its card only stands.
        Assert.Equal(StrategyAction.Stand, Recommend(new GameSettings(), drawn, 6));
    }

    [Fact]
    public void InsuranceNeedsDeviationsAndTrueCountThree()
    {
        Assert.Equal(StrategyAction.Insure, StrategyService.RecommendInsurance(3, true));
        Assert.Equal(StrategyAction.DontInsure, StrategyService.RecommendInsurance(2, true));
        Assert.Equal(StrategyAction.DontInsure, StrategyService.RecommendInsurance(5, false));
        // HitOrStand accepts either hit or stand, but not double.
        Assert.True(StrategyService.IsChoiceCorrect(StrategyAction.HitOrStand, StrategyAction.Stand));
        Assert.False(StrategyService.IsChoiceCorrect(StrategyAction.HitOrStand, StrategyAction.Double));
    }

    [Fact]
    public void DoublingFollowsTheChosenRule()
    {
        Assert.True(StrategyService.CanDouble(H(2, 6), new GameSettings()));
        // Rule 1 turns away a hard 8 but takes a 9; rule 2 turns away the 9 as well.
        Assert.False(StrategyService.CanDouble(H(2, 6), new GameSettings { DoublingRule = 1 }));
        Assert.True(StrategyService.CanDouble(H(2, 7), new GameSettings { DoublingRule = 1 }));
        Assert.False(StrategyService.CanDouble(H(2, 7), new GameSettings { DoublingRule = 2 }));
        // A three-card hand never doubles.
        Assert.False(StrategyService.CanDouble(H(2, 3, 4), new GameSettings()));
        var split = H(5, 5);
        split.IsFromSplit = true;
        Assert.False(StrategyService.CanDouble(split, new GameSettings { DoubleAfterSplit = false }));
    }

    [Fact]
    public void EveryRecommendedPlayIsAvailable()
    {
        // Every mix of deck count, deviations and forced mode plays 60 two-hand rounds using only
        // suggested plays.
        foreach (var decks in new[] { 1, 6 })
            foreach (var deviations in new[] { false, true })
                foreach (var behavior in Enum.GetValues<ForcedBehavior>())
                {
                    var state = new AppState { PersistenceEnabled = false };
                    state.Settings.NumberOfDecks = decks;
                    state.Settings.UseDeviations = deviations;
                    // Tying the soft-17 rule to deviations covers both dealer rules, and doubling
                    // after a split is on only with 6 decks.
                    state.Settings.DealerHitsSoft17 = deviations;
                    state.Settings.DoubleAfterSplit = decks > 1;
                    state.Settings.Behavior = behavior;
                    state.Settings.NumberOfHands = 2;
                    var game = new BlackjackGame(state);
                    for (var round = 0; round < 60; round++)
                    {
                        game.StartRound();
                        for (var guard = 0; !game.RoundComplete; guard++)
                        {
                            // The guard fails the test if a round takes 100 actions without
                            // ending.
                            Assert.True(guard < 100, "Round did not end.");
                            // HitOrStand is answered with Stand, which IsChoiceCorrect accepts for
                            // it.
                            var action = game.SuggestedAction == StrategyAction.HitOrStand ? StrategyAction.Stand : game.SuggestedAction;
                            Assert.True(game.IsActionAvailable(action), $"{action} unavailable for {game.ActiveHand?.Description}");
                            game.TakeAction(action);
                        }
                        // After every round, the bankroll's change from 10000 must equal the
                        // summed hand amounts to six decimal places.
                        Assert.Equal(state.Bankroll - 10000, state.Stats.Hands.Sum(h => h.Amount), 6);
                    }
                }
    }
}
