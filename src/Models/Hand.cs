/*
 * Models one blackjack hand: its cards, bet and play flags, with all scoring computed from the
 * card list on each read. BestValue adds 10 once when the hand has an ace and the total stays at
 * or under 21, and IsSoft, IsBust, IsBlackjack and Description build on it. Snapshot copies the
 * state for replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelraTix.Models;

public sealed class Hand
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public List<Card> Cards { get; } = new();
    public double Bet { get; set; }
    public bool IsDoubled { get; set; }
    public bool IsSurrendered { get; set; }
    public bool IsFromSplit { get; set; }
    public int SplitDepth { get; set; }
    public int SplitGroup { get; set; }
    public bool IsSplitAce => IsFromSplit && Cards.Count > 0 && Cards[0].Rank == Rank.Ace;
    public bool IsCompleted { get; set; }
    public bool HadStrategyError { get; set; }

    /// <summary>Creates a shallow copy of this hand with the same Id, for replay purposes.</summary>
    public Hand Snapshot()
    {
        var copy = new Hand
        {
            Id = Id,
            Bet = Bet,
            IsDoubled = IsDoubled,
            IsSurrendered = IsSurrendered,
            IsFromSplit = IsFromSplit,
            SplitDepth = SplitDepth,
            SplitGroup = SplitGroup,
            IsCompleted = IsCompleted,
            HadStrategyError = HadStrategyError
        };
        // The copy gets its own list, so cards added to this hand later don't appear in it.
        copy.Cards.AddRange(Cards);
        return copy;
    }

    public int HardValue => Cards.Sum(card => card.HardValue);

    public bool HasAce => Cards.Any(card => card.Rank == Rank.Ace);

    /// <summary>
    /// A hard 15 with an ace stays 15, since 25 would bust.
    /// </summary>
    public int BestValue => HasAce && HardValue + 10 <= 21 ? HardValue + 10 : HardValue;

    public bool IsSoft => HasAce && HardValue + 10 <= 21;

    public bool IsBust => BestValue > 21;

    /// <summary>
    /// A two-card 21 after a split scores as plain 21.
    /// </summary>
    public bool IsBlackjack => Cards.Count == 2 && BestValue == 21 && !IsFromSplit;

    public bool CanDouble => Cards.Count == 2 && !IsDoubled;

    public bool CanSurrender => Cards.Count == 2 && !IsFromSplit;

    /// <summary>
    /// Compares values, not ranks, so two unequal ranks of the same value count as a pair.
    /// </summary>
    public bool CanSplit => Cards.Count == 2 && Cards[0].HardValue == Cards[1].HardValue;

    public string Description
    {
        get
        {
            // Checked first, so a pair is described as a pair before Blackjack, soft or hard.
            if (CanSplit)
            {
                var pairRank = Cards[0].Rank;
                return pairRank == Rank.Ace ? "pair of Aces" : $"pair of {Cards[0].HardValue}'s";
            }
            if (IsBlackjack) return "Blackjack";
            if (IsSoft) return $"soft {BestValue}";
            return $"hard {BestValue}";
        }
    }
}
