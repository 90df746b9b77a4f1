using System;

namespace BelraTix.Models
{
    /// <summary>
    /// Card ranks numbered 1 to 13, so the ace is 1 and the king 13.
    /// </summary>
    public enum Rank
    {
        Ace = 1,
        Two,
        Three,
        Four,
        Five,
        Six,
        Seven,
        Eight,
        Nine,
        Ten,
        Jack,
        Queen,
        King
    }

    public enum Suit
    {
        Club,
        Diamond,
        Heart,
        Spade
    }

    /// <summary>
    /// How far the remaining deck count is rounded: whole decks, halves or quarters.
    /// </summary>
    public enum DeckRounding
    {
        Full,
        Half,
        Quarter
    }

    /// <summary>
    /// Practice modes that force which kinds of hands get dealt.
    /// </summary>
    public enum ForcedBehavior
    {
        None,
        DealSplits,
        DealSoftHands,
        DealHardHands
    }
}
