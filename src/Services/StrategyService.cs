/*
 * Recommends a blackjack action from CSV strategy tables read as WPF resources: one basic table
 * and two deviation tables, chosen by the dealer soft-17 rule. Recommend turns the hand into a row
 * key and picks the dealer column. It applies the first count deviation whose condition holds,
 * then maps the letter code to an action the hand and rules permit, with a fallback when doubling,
 * splitting or surrendering is not allowed. Static helpers cover insurance, display names, answer
 * checking and doubling rules.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using BelraTix.Models;

namespace BelraTix.Services;

public sealed class StrategyService
{
    private static readonly Regex BaseKeyRegex = new("^[A-Z]+", RegexOptions.Compiled);
    /// <summary>
    /// Matches one deviation such as (tc&gt;=3?S), capturing the count kind, comparison, signed
    /// threshold and replacement code. The two-character operators come first in the alternation,
    /// so &lt;= is not read as &lt;.
    /// </summary>
    private static readonly Regex DeviationRegex = new("\\((tc|rc)(<=|>=|=|<|>)(-?\\d+)\\?([A-Z]+)\\)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// All three tables load when the service is constructed, so construction needs the WPF
    /// application resources and throws when one cannot be found.
    /// </summary>
    private readonly Dictionary<string, string[]> _basic = LoadTable("basic.csv");
    private readonly Dictionary<string, string[]> _h17 = LoadTable("h17_basic_deviations.csv");
    private readonly Dictionary<string, string[]> _s17 = LoadTable("s17_basic_deviations.csv");

    public StrategyAction Recommend(Hand hand, Card dealerUp, int runningCount, int trueCount, GameSettings settings, bool canSplit)
    {
        // A split ace either splits again when it is a pair and the table allows it, or stands, and
        // never takes the table's advice.
        if (hand.IsSplitAce)
        {
            return canSplit && hand.CanSplit ? StrategyAction.Split : StrategyAction.Stand;
        }

        // Deviation tables are used only when deviations are on, and the soft-17 rule then picks
        // which one.
        var table = settings.UseDeviations
            ? (settings.DealerHitsSoft17 ? _h17 : _s17)
            : _basic;
        var row = DescribeForTable(hand, canSplit);
        if (!table.TryGetValue(row, out var values))
        {
            // Rows absent from the table fall back to standing on 17 or more.
            return hand.BestValue >= 17 ? StrategyAction.Stand : StrategyAction.Hit;
        }

        // Column 0 is a dealer 2, a ten-valued card maps to 8, and an ace maps to 9. LoadTable
        // keeps exactly ten cells per row, so the clamp keeps the index inside them.
        var dealerIndex = dealerUp.Rank == Rank.Ace ? 9 : dealerUp.HardValue - 2;
        dealerIndex = Math.Clamp(dealerIndex, 0, 9);
        var key = values[dealerIndex];
        var baseKey = BaseKeyRegex.Match(key).Value;
        if (settings.UseDeviations)
        {
            // Deviations are tried in written order, and the first whose condition holds replaces
            // the base code. For a cell H(tc>=3?S) at true count 4 the code becomes S; at 2 it
            // stays H.
            foreach (Match match in DeviationRegex.Matches(key))
            {
                var count = match.Groups[1].Value.Equals("tc", StringComparison.OrdinalIgnoreCase) ? trueCount : runningCount;
                var threshold = int.Parse(match.Groups[3].Value);
                if (Compare(count, match.Groups[2].Value, threshold))
                {
                    // The pattern ignores case, so the code is upper-cased to match the keys
                    // ResolveCompoundKey expects.
                    baseKey = match.Groups[4].Value.ToUpperInvariant();
                    break;
                }
            }
        }

        return ResolveCompoundKey(baseKey, hand, settings, canSplit);
    }

    public static StrategyAction RecommendInsurance(int trueCount, bool deviationsEnabled)
        => deviationsEnabled && trueCount >= 3 ? StrategyAction.Insure : StrategyAction.DontInsure;

    public static string Description(StrategyAction action) => action switch
    {
        StrategyAction.Hit => "Hit",
        StrategyAction.Stand => "Stand",
        StrategyAction.Double => "Double Down",
        StrategyAction.Split => "Split",
        StrategyAction.Surrender => "Surrender",
        StrategyAction.Insure => "Insure",
        StrategyAction.DontInsure => "Decline Insurance",
        StrategyAction.HitOrStand => "Hit or Stand",
        _ => action.ToString()
    };

    /// <summary>
    /// When HitOrStand is expected, either hit or stand counts as correct.
    /// </summary>
    public static bool IsChoiceCorrect(StrategyAction expected, StrategyAction chosen)
        => expected == chosen || (expected == StrategyAction.HitOrStand && (chosen == StrategyAction.Hit || chosen == StrategyAction.Stand));

    private static string DescribeForTable(Hand hand, bool canSplit)
    {
        // A pair is looked up as a pair only when splitting is allowed here; otherwise it is
        // looked up by its soft or hard total.
        if (hand.CanSplit && canSplit)
        {
            if (hand.Cards[0].Rank == Rank.Ace)
            {
                return "A;A";
            }

            if (hand.Cards[0].HardValue == 10)
            {
                return "T;T";
            }

            return $"{hand.Cards[0].HardValue};{hand.Cards[1].HardValue}";
        }

        if (hand.IsSoft)
        {
            // HardValue counts the ace as 1, so A and 6 (hard 7) gives A;6, and so does A, 2, 4.
            return $"A;{hand.HardValue - 1}";
        }

        return hand.BestValue.ToString();
    }

    private static StrategyAction ResolveCompoundKey(string key, Hand hand, GameSettings settings, bool canSplit)
    {
        var canDouble = CanDouble(hand, settings);
        var canSurrender = settings.Surrender && hand.CanSurrender;
        var canHandSplit = canSplit && hand.CanSplit;
        // The first letter is the preferred action, and any later letter is the fallback when that
        // action is not allowed. PH splits only when doubling after splits is on, and unknown
        // codes use the stand-on-17 rule.
        return key switch
        {
            "H" => StrategyAction.Hit,
            "S" => StrategyAction.Stand,
            "D" => canDouble ? StrategyAction.Double : StrategyAction.Hit,
            "P" => canHandSplit ? StrategyAction.Split : StrategyAction.Hit,
            "R" => canSurrender ? StrategyAction.Surrender : StrategyAction.Hit,
            "DH" => canDouble ? StrategyAction.Double : StrategyAction.Hit,
            "DS" => canDouble ? StrategyAction.Double : StrategyAction.Stand,
            "RH" => canSurrender ? StrategyAction.Surrender : StrategyAction.Hit,
            "RS" => canSurrender ? StrategyAction.Surrender : StrategyAction.Stand,
            "RHS" => canSurrender ? StrategyAction.Surrender : StrategyAction.HitOrStand,
            "PS" => canHandSplit ? StrategyAction.Split : StrategyAction.Stand,
            "PH" => canHandSplit && settings.DoubleAfterSplit ? StrategyAction.Split : StrategyAction.Hit,
            "I" => StrategyAction.Insure,
            "DI" => StrategyAction.DontInsure,
            "HS" => StrategyAction.HitOrStand,
            _ => hand.BestValue >= 17 ? StrategyAction.Stand : StrategyAction.Hit
        };
    }

    public static bool CanDouble(Hand hand, GameSettings settings)
    {
        // && binds tighter than ||, so a hand from a split is refused only when doubling after
        // splits is off.
        if (hand.IsCompleted || hand.IsSplitAce || !hand.CanDouble || hand.IsFromSplit && !settings.DoubleAfterSplit)
        {
            return false;
        }

        return settings.DoublingRule switch
        {
            1 => hand.BestValue is >= 9 and <= 11,
            2 => hand.BestValue is 10 or 11,
            _ => true
        };
    }

    private static bool Compare(int value, string comparison, int threshold) => comparison switch
    {
        "<" => value < threshold,
        "<=" => value <= threshold,
        ">" => value > threshold,
        ">=" => value >= threshold,
        "=" => value == threshold,
        _ => false
    };

    private static Dictionary<string, string[]> LoadTable(string fileName)
    {
        var assemblyName = typeof(StrategyService).Assembly.GetName().Name;
        var resource = Application.GetResourceStream(new Uri("pack://application:,,,/" + assemblyName + ";component/Data/" + fileName, UriKind.Absolute))
            ?? throw new InvalidOperationException("Missing strategy resource: " + fileName);
        using var reader = new StreamReader(resource.Stream);
        var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        reader.ReadLine();
        while (reader.ReadLine() is { } line)
        {
            // Cells are split on plain commas, so no cell may hold one. Rows with fewer than
            // eleven cells are dropped, and a repeated key overwrites the earlier row.
            var cells = line.Trim().Split(',');
            if (cells.Length >= 11)
            {
                result[cells[0]] = cells.Skip(1).Take(10).ToArray();
            }
        }

        return result;
    }
}
