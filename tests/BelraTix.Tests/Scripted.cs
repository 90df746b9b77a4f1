using BelraTix.Models;
using BelraTix.Services;

namespace BelraTix.Tests;

/// <summary>
/// Scripted shoes: cards are dealt in list order (player, dealer face-down card, player, dealer up
/// card), then 104 tens keep later draws predictable. Saving is off and the shoe never reshuffles.
/// </summary>
internal static class Scripted
{
    public static Card C(int rank) => new((Rank)rank, Suit.Spade);

    public static Hand H(params int[] ranks)
    {
        var hand = new Hand();
        hand.Cards.AddRange(ranks.Select(C));
        return hand;
    }

    public static AppState State() => new() { PersistenceEnabled = false, Settings = new() { DeckPenetration = 0, UseDeviations = false } };

    public static BlackjackGame Game(AppState state, params int[] cards)
    {
        var game = new BlackjackGame(state, cards.Select(C).Concat(Enumerable.Repeat(C(10), 104)));
        game.StartRound();
        return game;
    }
}
