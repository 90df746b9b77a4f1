using System;
using BelraTix.Models;

namespace BelraTix.Services
{
    /// <summary>
    /// Kinds of table updates passed to the display.
    /// </summary>
    public enum TableChange
    {
        Reset,
        PlayerCard,
        DealerCard,
        Reveal,
        Split,
        Focus,
        Result,
        Shuffle,
        State
    }

    public enum StrategyAction
    {
        Hit,
        Stand,
        Double,
        Split,
        Surrender,
        Insure,
        DontInsure,
        /// <summary>
        /// Hit or stand, as one combined action.
        /// </summary>
        HitOrStand
    }

    /// <summary>
    /// Whether a player's choice matched the strategy, with the message explaining it.
    /// </summary>
    public sealed record PlayerActionResult(bool Correct, string Message);
}
