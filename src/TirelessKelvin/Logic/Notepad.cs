using System;
using System.Collections.Generic;
using System.Linq;

namespace TirelessKelvin.Logic;

// The game's names the mod looks for: Kelvin's idle and sit groups and his work orders (assets), the notepad's
// animation states (under the paths of Patches.NotepadSpeed); and the way through the order list past our line.
internal static class Notepad
{
    internal static readonly string[] IdleGroups = { "RobbyIdleWander", "RobbyIdleGoToPlayer", "RobbyIdleStand" };
    internal static readonly string[] SitGroups = { "RobbySitByFire", "RobbySitOnBench" };
    internal static readonly string[] WorkOrders = { "RobbyGatherLogs", "RobbyGatherSticks", "RobbyGatherStones", "RobbyBuild", "RobbyClearArea", "RobbyRepair" };
    internal static readonly string[] KelvinStates = { "HoldOut", "Read", "ReadLong" };
    internal static readonly string[] PlayerStates = { "Raise", "Write", "WriteLong", "HandBack" };
    internal static readonly string[] PadStates = { "Raise", "Write", "WriteLong", "Close" };

    /// <summary>
    /// The target after an input in an order list of n lines whose last is our line: up from the first order (before
    /// 0) wraps to our line, so it goes to the game's last order instead; any other move stays as it is.
    /// </summary>
    internal static int SkipOurLine(int before, int target, int n) => before == 0 && target == n - 1 ? n - 2 : target;

    // Logs each fault of the tables and of SkipOurLine as an error; never throws.
    internal static void SelfCheck()
    {
        try
        {
            foreach (var fault in Faults()) Plugin.Logger.LogError($"Notepad self-check: {fault}.");
        }
        catch (Exception e) { Plugin.Logger.LogError($"Notepad self-check failed: {e.Message}"); }
    }

    private static IEnumerable<string> Faults()
    {
        var tables = new Dictionary<string, string[]>
        {
            [nameof(IdleGroups)] = IdleGroups, [nameof(SitGroups)] = SitGroups, [nameof(WorkOrders)] = WorkOrders,
            [nameof(KelvinStates)] = KelvinStates, [nameof(PlayerStates)] = PlayerStates, [nameof(PadStates)] = PadStates,
        };
        foreach (var (name, table) in tables)
        {
            if (table.Length == 0) yield return $"{name} is empty";
            if (table.Any(string.IsNullOrWhiteSpace)) yield return $"{name} has an empty name";
            foreach (var twice in table.GroupBy(s => s).Where(g => g.Count() > 1)) yield return $"{name} lists {twice.Key} twice";
        }
        foreach (var both in IdleGroups.Intersect(SitGroups)) yield return $"{both} is in both IdleGroups and SitGroups (taken as an idle)";
        if (SkipOurLine(0, 4, 5) != 3) yield return "up from the first order does not go to the game's last order";
        if (SkipOurLine(3, 4, 5) != 4) yield return "down from the game's last order does not reach our line";
    }
}
