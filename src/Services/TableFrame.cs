/*
 * Immutable snapshot of the table after one change: hands, dealer cards, counts, bankroll, status
 * and which hand and card changed.
 */
using BelraTix.Models;

namespace BelraTix.Services;

public sealed record TableFrame(
    TableChange Change,
    Hand[] PlayerHands,
    Card[] DealerCards,
    int ActiveHandIndex,
    int RunningCount,
    double DecksRemaining,
    int TrueCount,
    bool DealerHoleRevealed,
    bool RoundComplete,
    double Bankroll,
    int DiscardedCards,
    string StatusText,
    Guid ChangedHand,
    int ChangedCard);
