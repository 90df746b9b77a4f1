using System;

namespace BelraTix.Models
{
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
