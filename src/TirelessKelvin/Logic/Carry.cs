using System;
using System.Collections.Generic;
using UnityEngine;

namespace TirelessKelvin.Logic;

// The rule of Carry.AmountMultiplier: how many items of one kind Kelvin carries in one trip, and where they hang.
internal static class Carry
{
    internal const int Most = 1000;   // more items of one kind than this could freeze the game

    /// <summary>
    /// The game's amount times the multiplier, rounded, never below the game's: 1 or less gives the game's, and over
    /// Most items is refused (the game's amount, refused true). For example 2 x 2.5 = 5, 2 x 1.25 = 3, 1 x 1.2 = 1.
    /// </summary>
    internal static int Amount(int game, float times, out bool refused)
    {
        refused = false;
        if (times <= 1f) return game;
        var amount = Math.Round(game * (double)times, MidpointRounding.AwayFromZero);
        refused = amount > Most;
        return refused ? game : Math.Max(game, (int)amount);
    }

    /// <summary>
    /// The game's spots, then one for each extra item, continuing the spacing of the game's last two; a kind with one
    /// spot hangs them all on it.
    /// </summary>
    internal static List<Vector3> Spots(IReadOnlyList<Vector3> game, int amount)
    {
        var spots = new List<Vector3>(game);
        if (game.Count == 0) return spots;
        var step = game.Count == 1 ? new Vector3() : game[^1] - game[^2];
        while (spots.Count < amount) spots.Add(spots[^1] + step);
        return spots;
    }

    // Logs each fault of the rule as an error; never throws.
    internal static void SelfCheck()
    {
        try
        {
            foreach (var fault in Faults()) Plugin.Logger.LogError($"Carry self-check: {fault}.");
        }
        catch (Exception e) { Plugin.Logger.LogError($"Carry self-check failed: {e.Message}"); }
    }

    private static IEnumerable<string> Faults()
    {
        if (Amount(2, 2.5f, out _) != 5 || Amount(2, 1.25f, out _) != 3) yield return "amounts are not rounded";
        if (Amount(1, 1.2f, out _) != 1) yield return "an amount falls below the game's";
        if (Amount(5, 0.5f, out _) != 5) yield return "a multiplier of 1 or less changes the game's amount";
        if (Amount(2, 600f, out var refused) != 2 || !refused) yield return $"over {Most} items is not refused";
        var two = Spots(new[] { new Vector3(0f, 1f, 0f), new Vector3(0f, 1.5f, 0f) }, 3);
        if (two.Count != 3 || (two[2] - new Vector3(0f, 2f, 0f)).sqrMagnitude > 1e-6f) yield return "extra items do not continue the spacing";
        var one = Spots(new[] { new Vector3(0f, 1f, 0f) }, 3);
        if (one.Count != 3 || (one[2] - one[0]).sqrMagnitude > 1e-6f) yield return "extra items of one spot are not on that spot";
    }
}
