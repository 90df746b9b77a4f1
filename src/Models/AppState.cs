/*
 * Defines the game settings, display preferences and statistics that make up the saved application
 * state, with AppState as the root that groups them and holds the bankroll. Every property has an
 * initializer, so a new object starts from these defaults, as does one that System.Text.Json fills
 * from data lacking some properties. Save passes the whole object to PersistenceService, but only
 * while PersistenceEnabled is true.
 */
using System.Text.Json.Serialization;
using BelraTix.Services;

namespace BelraTix.Models;

public sealed class GameSettings
{
    public bool Betting { get; set; } = true;
    public int NumberOfDecks { get; set; } = 2;
    public bool DealerHitsSoft17 { get; set; } = true;
    /// <summary>
    /// Read by StrategyService.CanDouble: 1 allows doubling only on totals 9 to 11, 2 only on 10 or
    /// 11, and the default 0 or any other value allows any total.
    /// </summary>
    public int DoublingRule { get; set; }
    public bool DoubleAfterSplit { get; set; } = true;
    public int ResplitLimit { get; set; } = 3;
    public bool ResplitAces { get; set; } = true;
    public bool Surrender { get; set; } = true;
    public bool UseDeviations { get; set; } = true;
    public double DeckPenetration { get; set; } = 0.5;
    public int NumberOfHands { get; set; } = 1;
    public double BetAmount { get; set; } = 5;
    public DeckRounding RoundDeckTo { get; set; }
    public ForcedBehavior Behavior { get; set; }
}

public sealed class AppPreferences
{
    public int DealingSpeed { get; set; } = 5;
    public bool DiscardTrayImages { get; set; } = true;
    public bool ShowHandTotals { get; set; }
    public bool ShowRunningCount { get; set; } = true;
    public bool UseButtons { get; set; } = true;
    public bool PlaceButtonsOnLeft { get; set; } = true;
    public int SpeedDealingSpeed { get; set; } = 5;
    public int SpeedHandsBetweenCount { get; set; } = 2;
    public int SpeedDecks { get; set; } = 2;
}

public sealed class DecisionRecord
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string Expected { get; set; } = "";
    public string Chosen { get; set; } = "";
    public bool Correct { get; set; }
    public string Situation { get; set; } = "";
}

public sealed class HandRecord
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string Outcome { get; set; } = "";
    public double Amount { get; set; }
    public bool ErrorFree { get; set; }
}

public sealed class StatsData
{
    public int Shoes { get; set; }
    public int CurrentDecisionStreak { get; set; }
    public int BestDecisionStreak { get; set; }
    public int ErrorFreeShoes { get; set; }
    public int CurrentErrorFreeStreak { get; set; }
    public int BestErrorFreeStreak { get; set; }
    public int CountChecks { get; set; }
    public int CorrectCountChecks { get; set; }
    public List<DecisionRecord> Decisions { get; set; } = [];
    public List<HandRecord> Hands { get; set; } = [];
}

public sealed class AppState
{
    /// <summary>
    /// Excluded from serialization, so turning persistence off lasts only for the running object
    /// and is never written with the state.
    /// </summary>
    [JsonIgnore]
    public bool PersistenceEnabled { get; set; } = true;

    public void Save()
    {
        // When persistence is off the call does nothing, so callers may call Save freely.
        if (PersistenceEnabled)
        {
            PersistenceService.Save(this, null);
        }
    }

    public GameSettings Settings { get; set; } = new();
    public AppPreferences Preferences { get; set; } = new();
    public StatsData Stats { get; set; } = new();
    public double Bankroll { get; set; } = 10000;
}
