/*
 * Immutable card that derives its blackjack value, count tag, image file name and label from its
 * rank and suit.
 */
namespace BelraTix.Models;

public sealed record Card(Rank Rank, Suit Suit)
{
    public int HardValue => Rank == Rank.Ace ? 1 : Math.Min((int)Rank, 10);
    /// <summary>
    /// Aces (hard value 1) and tens both get -1.
    /// </summary>
    public int CountValue => HardValue is >= 2 and <= 6 ? 1 : HardValue is >= 7 and <= 9 ? 0 : -1;
    public string AssetName => $"{Rank.ToString().ToLowerInvariant()}_{Suit.ToString().ToLowerInvariant()}.png";
    public string ShortName => Rank switch { Rank.Ace => "A", Rank.Jack => "J", Rank.Queen => "Q", Rank.King => "K", _ => HardValue.ToString() };
}
