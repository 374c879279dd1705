using System;
using BelneTro.SotfCommon;
using HarmonyLib;
using Sons.Ai.Vail;

namespace TirelessKelvin.Patches;

// NoRestDuringOrders: during a work order Kelvin does not sit down to rest when his energy runs low. "Take a break" is
// no work order, so he rests then as in the game, and outside work orders too. Read live: off gives the game's rests.
[HarmonyPatch(typeof(VailActor), nameof(VailActor.TryStartGroup))]
internal static class RestGroups
{
    private static readonly string[] Rests = { "RobbyRest" };   // the game's groups of his rests when his energy runs low

    private static bool On => Plugin.Enabled.Value && Plugin.NoRestDuringOrders.Value;

    private static bool IsRest(Group group) => group != null && Array.IndexOf(Rests, group.name) >= 0;

    private static bool Prefix(VailActor __instance, Group group, ref bool __result)
    {
        if (!On || __instance == null || __instance.TypeId != VailActorTypeId.Robby || !IsRest(group)) return true;
        var order = BetweenTasks.WorkOrder(__instance);
        if (order == null) return true;
        if (ModLog.Changed(__instance.UniqueId, "rest held", order.GetInstanceID()))
            ModLog.Trace($"Kelvin (id {__instance.UniqueId}) does not sit down to rest during {order.name}.");
        __result = false;
        return false;
    }

    // On a change of Enabled or NoRestDuringOrders: with both on, a Kelvin resting in a work order gets up at once.
    internal static void Apply()
    {
        var up = 0;
        foreach (var robby in MassOrder.Robbies)
        {
            var actor = robby == null ? null : robby._actor;
            if (!On || actor == null || !IsRest(actor._activeGroup) || BetweenTasks.WorkOrder(actor) == null) continue;
            actor.ClearActiveAction();
            up++;
        }
        Plugin.Logger.LogInfo($"Kelvin's rests during work orders: {(On ? "held back" : "as in the game")}{(up > 0 ? $", {up} resting Kelvin(s) got up" : "")}.");
    }
}
