using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;
using BelneTro.SotfCommon;
using TirelessKelvin.Logic;
using HashCode = System.HashCode;

namespace TirelessKelvin.Patches;

// Between the tasks of a work order: after each of Kelvin's actions, his cooldowns on the game's idle groups are pushed to
// now + WaitForWorkSeconds, and on his sit groups to now + SitHoldSeconds (NoSitDuringWorkOrders) or the same wait, so he
// waits where he is for his next task instead of idling or sitting. Outside work orders, any sit still held is given back.

[HarmonyPatch(typeof(VailActor), nameof(VailActor.ClearActiveAction))]
internal static class BetweenTasks
{
    private static readonly List<Group> Idles = new();   // the idle groups found in the game's assets (Notepad.IdleGroups)
    private static readonly List<Group> Sits = new();    // the sit groups found (Notepad.SitGroups); held during an order
    internal static readonly HashSet<IntPtr> WorkOrders = new();   // pointers of the found work orders (Notepad.WorkOrders)
    internal static readonly Dictionary<IntPtr, float> LastEnd = new();   // Kelvin pointer -> moment his last action ended during a work order (game clock); for the "stood still" warning
    private static readonly HashSet<IntPtr> Warned = new();   // Kelvins already warned about for the current pause
    private static bool _shown;
    /// <summary>
    /// Pushed again after each action: an action ending at 500 s holds sits until 620 s, so sits
    /// stay held while actions come less than 2 min apart.
    /// </summary>
    private const float SitHoldSeconds = 120f; // how long his sits are held after each action during an order

    // Finds the game's idle and sit groups and its work orders by name.
    internal static void Find()
    {
        // Cleared first so each call replaces the lists; _shown is reset so the first-time message
        // is logged again.
        Idles.Clear();
        Sits.Clear();
        WorkOrders.Clear();
        _shown = false;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Group>()))
        {
            // A name in both lists goes to the idles only.
            if (Array.IndexOf(Notepad.IdleGroups, o.name) >= 0) Idles.Add(o.Cast<Group>());
            else if (Array.IndexOf(Notepad.SitGroups, o.name) >= 0) Sits.Add(o.Cast<Group>());
        }
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VailControllerOverride>()))
        {
            // Work orders are matched later by pointer, so only these instances count.
            if (Array.IndexOf(Notepad.WorkOrders, o.name) >= 0) WorkOrders.Add(o.Pointer);
        }
        var msg = $"{Idles.Count} of {Notepad.IdleGroups.Length} idle groups, {Sits.Count} of {Notepad.SitGroups.Length} sits, {WorkOrders.Count} of {Notepad.WorkOrders.Length} work orders found";
        if (Idles.Count == Notepad.IdleGroups.Length && Sits.Count == Notepad.SitGroups.Length && WorkOrders.Count == Notepad.WorkOrders.Length)
            Plugin.Logger.LogInfo($"Kelvin between tasks of a work order: waits up to {Plugin.WaitForWorkSeconds.Value:0.#} s for the next one before idling, sits {(Plugin.NoSitDuringWorkOrders.Value ? "held for the whole order" : "as idles")} ({msg}).");
        else
            Plugin.Logger.LogWarning($"Kelvin between tasks of a work order: only {msg}; the missing ones keep the game's behaviour.");
    }

    // Kelvin's start: the first Kelvin of a game finds the game's groups and work orders; each Kelvin is seen.
    [HarmonyPatch(typeof(Robby), nameof(Robby.Start)), HarmonyPostfix]
    private static void Started(Robby __instance)
    {
        if (MassOrder.Count == 0)
        {
            Find();
            OrderLog.WaitShown = false;
        }
        MassOrder.Seen(__instance);
    }

    // His first work order among his overrides, or null.
    internal static VailControllerOverride WorkOrder(VailActor actor)
    {
        var held = actor._overrideControllers;
        for (var i = 0; held != null && i < held.Count; i++)
        {
            if (held[i] != null && WorkOrders.Contains(held[i].Pointer)) return held[i];
        }
        return null;
    }

    private static void Prefix(VailActor __instance, out bool __state)
    {
        // Taken before the original runs: true means an action was active, so the postfix treats
        // the call as the end of an action.
        __state = __instance != null && __instance._activeGroup != null;
    }

    private static void Postfix(VailActor __instance, bool __state)
    {
        if (__instance == null || __instance.TypeId != VailActorTypeId.Robby) return;   // Kelvin only
        var cd = __instance._cooldowns;
        if (cd == null)
        {
            ModLog.Once("no cooldowns", "A Kelvin has no cooldown table: his idles between tasks stay as in the game.", BepInEx.Logging.LogLevel.Warning);
            return;
        }
        var now = Time.time;
        // The order of his with a work order, if any.
        VailControllerOverride order = null;
        var held = __instance._overrideControllers;
        // With the mod off, order stays null, so held sits are given back below.
        if (Plugin.Enabled.Value && held != null)
        {
            // The first work order found among his overrides is used.
            for (var i = 0; i < held.Count && order == null; i++)
            {
                if (held[i] != null && WorkOrders.Contains(held[i].Pointer)) order = held[i];
            }
        }
        var hold = Plugin.WaitForWorkSeconds.Value;
        var holdSits = Plugin.NoSitDuringWorkOrders.Value;
        if (order == null)
        {
            LastEnd.Remove(__instance.Pointer);
            Warned.Remove(__instance.Pointer);
            var gave = 0;
            foreach (var s in Sits)
            {
                // Only a hold ending more than 30 s ahead is reset; a shorter one, such as a 5 s
                // wait, is left to run out.
                if (s != null && cd.TryGetValue(s, out var v) && v > now + 30f) { cd[s] = now; gave++; }   // no work order: give any sit hold back
            }
            if (ModLog.Changed(__instance.UniqueId, "work order", 0))
                ModLog.Trace($"Kelvin (id {__instance.UniqueId}) out of work orders{(Plugin.Enabled.Value ? "" : " (mod off)")}: idles and sits as in the game, {gave} held sit(s) given back.");
            return;
        }
        if (!__state)
        {
            // No action ended: only check that his idles are not held for too long.
            CheckHeld(__instance, order, cd, now, hold);
            return;
        }
        LastEnd[__instance.Pointer] = now;
        Warned.Remove(__instance.Pointer);
        // The state hashes the order, the wait and the sit option, so the trace is written again
        // when any of them changes.
        var orderChanged = ModLog.Changed(__instance.UniqueId, "work order", HashCode.Combine(order.Pointer, hold, holdSits));
        if (hold > 0f)
        {
            foreach (var g in Idles) Hold(cd, g, now + hold);   // his idles: topped up to the wait after each action
        }
        foreach (var g in Sits)
        {
            if (holdSits) Hold(cd, g, now + SitHoldSeconds);
            else if (hold > 0f) Hold(cd, g, now + hold);
        }
        if (!_shown)
        {
            _shown = true;
            Plugin.Logger.LogInfo($"Kelvin (id {__instance.UniqueId}) works on {order.name}: idles held back {hold:0.#} s after each action, sits {(holdSits ? "held during the order" : "too")} (first time since load).");
        }
        else if (orderChanged) ModLog.Trace($"Kelvin (id {__instance.UniqueId}) works on {order.name}: idles held back {hold:0.#} s after each action, sits {(holdSits ? "held during the order" : "too")}.");
    }

    // Warns once per pause when Kelvin has stood still more than 30 s past the wait since his last action while every idle is still held.
    private static void CheckHeld(VailActor kelvin, VailControllerOverride order, Il2CppSystem.Collections.Generic.Dictionary<Group, float> table, float now, float wait)
    {
        if (wait <= 0f || Idles.Count == 0 || Warned.Contains(kelvin.Pointer)) return;
        if (!LastEnd.TryGetValue(kelvin.Pointer, out var last)) return;
        var gap = now - last;
        // Wait 5 s, last action at 100 s: no warning before 135 s.
        if (gap <= wait + 30f) return;
        foreach (var g in Idles)
        {
            // A group gone, or no longer held: nothing to warn about.
            if (g == null || !table.TryGetValue(g, out var h) || h <= now) return;
        }
        Warned.Add(kelvin.Pointer);
        Plugin.Logger.LogWarning($"Kelvin (id {kelvin.UniqueId}) stood still {gap:0} s during {order.name}: his idles are still held past the {wait:0.#} s wait (hold pushed without an action).");
    }

    private static void Hold(Il2CppSystem.Collections.Generic.Dictionary<Group, float> table, Group? g, float until)
    {
        if (g == null) return;
        // Only raises a cooldown: one already later is kept.
        if (!table.TryGetValue(g, out var cur) || cur < until) table[g] = until;
    }
}
