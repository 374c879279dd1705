using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Gameplay;
using UnityEngine;

namespace TirelessKelvin.Patches;

// Kelvin carries more per trip: each kind's amount per Logic.Carry's rule (AmountMultiplier), the extra items hung after
// the game's spots. Set when he starts, and at once for every Kelvin when the option or Enabled changes; the game's
// amount and spots of each kind are kept to compute from, so Enabled false or a multiplier of 1 gives them back.
[HarmonyPatch(typeof(Robby), nameof(Robby.Start))]
internal static class Carry
{
    // Per carry kind of a Kelvin (by pointer): the game's amount and spots.
    private static readonly Dictionary<IntPtr, (int amount, Vector3[] spots)> GameCarry = new();

    private static void Postfix(Robby __instance) => Apply(new List<Robby> { __instance });

    internal static void Apply(List<Robby> robbies)
    {
        var times = Plugin.Enabled.Value ? Plugin.CarryMultiplier.Value : 1f;
        foreach (var robby in robbies)
        {
            if (robby == null || robby._carryTypes == null) continue;
            var amounts = new List<string>();
            foreach (var kind in robby._carryTypes)
            {
                if (!GameCarry.TryGetValue(kind.Pointer, out var game)) GameCarry[kind.Pointer] = game = (kind._maxAmount, kind._holdPositions.ToArray());
                kind._maxAmount = Logic.Carry.Amount(game.amount, times, out var refused);
                if (refused) ModLog.Once($"carry {kind.name} x{times}", $"Carry: {game.amount} {kind.name} x{times} is over {Logic.Carry.Most} items in one trip; refused, the game's amount is kept.", LogLevel.Warning);
                kind._holdPositions.Clear();
                foreach (var spot in Logic.Carry.Spots(game.spots, kind._maxAmount)) kind._holdPositions.Add(spot);
                amounts.Add($"{kind.name} {kind._maxAmount}");
            }
            if (ModLog.Changed(robby._actor.UniqueId, "carry", times.GetHashCode()))
                ModLog.Trace($"Kelvin (id {robby._actor.UniqueId}) carries x{times:0.##} in one trip: {string.Join(", ", amounts)}.");
        }
    }
}
