using BelneTro.SotfCommon;
using HarmonyLib;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;

namespace TirelessKelvin.Patches;

// The log lines of the FullLogging text that no other class writes: with full logging, each action Kelvin starts;
// always, one line per Kelvin about his rests and between-task waits, the first wait of each game, and each time his
// orders change.
[HarmonyPatch]
internal static class OrderLog
{
    internal static bool WaitShown;   // the first wait of this game was logged; cleared with its first Kelvin

    [HarmonyPatch(typeof(Robby), nameof(Robby.Start)), HarmonyPostfix]
    private static void Started(Robby __instance)
    {
        var id = __instance._actor.UniqueId;
        var wait = Plugin.WaitForWorkSeconds.Value;
        if (!Plugin.Enabled.Value) Plugin.Logger.LogInfo($"Kelvin (id {id}): rests and waits between tasks as in the game (mod off).");
        else Plugin.Logger.LogInfo($"Kelvin (id {id}): {(Plugin.NoRestDuringOrders.Value ? "no rest" : "rests as in the game")} during orders; between the tasks of a work order {(wait > 0f ? $"waits up to {wait:0.#} s for the next one" : "idles as in the game")}, sits {(Plugin.NoSitDuringWorkOrders.Value ? "held" : "held like idles")}.");
    }

    [HarmonyPatch(typeof(VailActor), nameof(VailActor.TryStartGroup)), HarmonyPostfix]
    private static void Tried(VailActor __instance, Group group, bool __result)
    {
        if (__instance == null || __instance.TypeId != VailActorTypeId.Robby || group == null) return;
        if (__result)
        {
            ModLog.Trace($"Kelvin (id {__instance.UniqueId}) starts {group.name}.");
            return;
        }
        // A wait: an idle or a sit held back during a work order.
        var order = BetweenTasks.WorkOrder(__instance);
        if (WaitShown || order == null || !__instance._cooldowns.TryGetValue(group, out var until) || until <= Time.time) return;
        WaitShown = true;
        Plugin.Logger.LogInfo($"Kelvin (id {__instance.UniqueId}) waits for his next task of {order.name} instead of {group.name}, up to {until - Time.time:0.#} s (first wait of this game).");
    }

    [HarmonyPatch(typeof(Robby), nameof(Robby.ServerGiveOrders)), HarmonyPostfix]
    private static void Ordered(Robby __instance, Robby.OrderType orderType, bool __runOriginal)
    {
        if (__runOriginal) Plugin.Logger.LogInfo($"Kelvin (id {__instance._actor.UniqueId}) has a new order: {orderType}.");
    }
}
