using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelneTro.SotfCommon;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;

namespace TirelessKelvin.Patches;

// A player can give one Kelvin an order and have it copied to the player's other Kelvins.
// Orders go through Robby.ServerGiveOrders on the host and Robby.ClientSendOrders on clients; orders
// from the notepad come through Robby.LocalPlayerGiveOrdersFromTactipad.
//
// A Kelvin that got the same order as another one leaves a target the other one already holds
// (IsValidStimuli), as long as the other one is within the configured range.
internal static partial class MassOrder
{
    internal static readonly List<Robby> Robbies = new();
    internal static bool On;
    internal static int Count
    {
        get
        {
            // Destroyed Kelvins compare equal to null under Unity's overloaded ==, so they are
            // dropped here before any count is read.
            Robbies.RemoveAll(r => r == null);
            return Robbies.Count;
        }
    }
    internal static void Seen(Robby robby)
    {
        // Count prunes destroyed Kelvins first, so after a reload the old game's Kelvins no longer
        // count and this branch runs again.
        if (Count == 0)
        {
            // The first Kelvin of a new game: the notepad switch starts off and the remembered orders are cleared.
            On = false;
            LastGiven.Clear();
            _groupShown = _refusedShown = false;
            ModLog.Trace("Mass order: first Kelvin of this game, notepad switch reset to off.");
        }
        Robbies.Add(robby);
        // Logged when the list reaches two, which can happen again after Kelvins drop out and new
        // ones are seen.
        if (Robbies.Count == 2)
            Plugin.Logger.LogInfo($"Mass order: 2 Kelvins seen, notepad switch {(Plugin.AllowMassOrder.Value ? "shown when the notepad is up" : "not allowed by the host's config")}.");
        HostAdvert.Write();
    }
    internal static bool Allowed => Plugin.Enabled.Value && Plugin.AllowMassOrder.Value;
    internal static Harmony Harmony;
    internal static void Patch(Harmony harmony)
    {
        Harmony = harmony;
        harmony.PatchAll(typeof(FromNotepad));
        harmony.PatchAll(typeof(ServerGive));
        harmony.PatchAll(typeof(ClientSend));
    }
    /// <summary>
    /// Two records are the same order only when given by the same player within half a second of
    /// each other; for example, times 10.2 and 10.6 match, but 10.2 and 10.8 do not.
    /// </summary>
    private static bool Same(Given a, Given b)
        => a.Type == b.Type && a.Sub == b.Sub && a.Sub2 == b.Sub2 && a.Player == b.Player && Mathf.Abs(a.Time - b.Time) <= 0.5f;

    /// <summary>
    /// Set only while the notepad gives its own order, so the host never refuses that original
    /// order as a copy.
    /// </summary>
    private static Robby _giver;
    private static bool _spreading;
    private static bool _sharePatched;
    private static bool _groupShown;
    private static bool _refusedShown;

    [HarmonyPatch(typeof(Robby), nameof(Robby.LocalPlayerGiveOrdersFromTactipad))]
    private static class FromNotepad
    {
        private static void Prefix(Robby __instance) => _giver = __instance;
        private static void Postfix() => _giver = null;
    }


    /// <summary>
    /// Actor is kept so other Kelvins' positions and held targets can be read; Player is compared
    /// by pointer in Same.
    /// </summary>
    private struct Given { public VailActor Actor; public int Type, Sub, Sub2; public IntPtr Player; public float Time; }
    // Per Kelvin (by pointer): the last order a player gave it.
    private static readonly Dictionary<IntPtr, Given> LastGiven = new();

    [HarmonyPatch(typeof(Robby), nameof(Robby.ServerGiveOrders))]
    private static class ServerGive
    {
        private static bool Prefix(Robby __instance, Robby.OrderType orderType, int subOrderType, int subOrderType2, Transform fromPlayer)
        {
            // Only when the host refuses: the orders from the notepad go through.
            if (Allowed || _spreading || _giver == __instance || !IsCopy(__instance._actor, (int)orderType, subOrderType, subOrderType2, fromPlayer)) return true;
            if (!_refusedShown)
            {
                _refusedShown = true;
                Plugin.Logger.LogInfo("Mass order: a player sent one order to several Kelvins; refused, not allowed in the host's config (first time since load).");
            }
            else ModLog.Trace($"Mass order: copy of {orderType} for Kelvin (id {__instance._actor?.UniqueId}) refused, not allowed in the host's config.");
            return false;
        }
        /// <summary>
        /// Remember runs before Spread, so this Kelvin's record already exists when the copies are
        /// given.
        /// </summary>
        private static void Postfix(Robby __instance, Robby.OrderType orderType, int subOrderType, int subOrderType2, Transform fromPlayer)
        {
            Remember(__instance._actor, (int)orderType, subOrderType, subOrderType2, fromPlayer);
            Spread(__instance, orderType.ToString(), r => r.ServerGiveOrders(orderType, subOrderType, subOrderType2, fromPlayer));
        }
    }

    [HarmonyPatch(typeof(Robby), nameof(Robby.ClientSendOrders))]
    private static class ClientSend
    {
        private static void Postfix(Robby __instance, Robby.OrderType orderType, int subOrderType, int subOrderType2)
            => Spread(__instance, orderType.ToString(), r => r.ClientSendOrders(orderType, subOrderType, subOrderType2));
    }

    // A Kelvin leaves a target (IsValidStimuli) to the player's other Kelvin that already has that same
    // order and holds that target.
    [HarmonyPatch(typeof(VailActor), nameof(VailActor.IsValidStimuli))]
    private static partial class ShareTargets
    {
        private static bool _shown;
        private static readonly Dictionary<IntPtr, int> Kinds = new();

        private static void Postfix(VailActor __instance, IStimuli stimuli, ref bool __result)
        {
            // The result is only ever narrowed from true to false, and only for a Kelvin that has
            // a remembered order.
            if (!__result || stimuli is null || __instance == null || __instance.TypeId != VailActorTypeId.Robby || !Allowed || !LastGiven.TryGetValue(__instance.Pointer, out var given)) return;
            var target = stimuli.Pointer;
            var shared = Kind(target);
            // The holder never gives up its own target, so at least one Kelvin keeps it. Kind 0
            // never changes the result, and kind 2 doesn't while HelpOnSameBuild is set.
            if (shared == 0 || (shared == 2 && Plugin.HelpOnSameBuild.Value) || Holds(__instance, target)) return;
            var range = Plugin.MassOrderRangeMeters.Value;
            var here = __instance.transform.position;
            foreach (var record in LastGiven)
            {
                var other = record.Value.Actor;
                if (record.Key == __instance.Pointer || other == null || !Same(given, record.Value) || !Holds(other, target)) continue; // another Kelvin with the same order and the same target
                // A range of 0 or less means no distance limit. Squared lengths avoid a square
                // root; for example, a range of 30 compares against 900.
                if (range > 0 && (other.transform.position - here).sqrMagnitude > range * range) continue; // further away than the copy counts
                // The first matching Kelvin decides; the rest are not checked.
                __result = false;
                if (!_shown)
                {
                    _shown = true;
                    Plugin.Logger.LogInfo($"Mass order: Kelvin (id {__instance.UniqueId}) leaves a {ClassName(target)} to Kelvin (id {other.UniqueId}) and takes another target (first time since load).");
                }
                else if (ModLog.Changed(HashCode.Combine(__instance.UniqueId, target), "left to", other.UniqueId))
                    ModLog.Trace($"Mass order: Kelvin (id {__instance.UniqueId}) leaves a {ClassName(target)} to Kelvin (id {other.UniqueId}).");
                return;
            }
        }
        // The target sits in the actor's state data: ActiveStimuliInfo, filled when a valid stimuli is found.
        private static bool Holds(VailActor a, IntPtr target)
        {
            var active = a._activeStimuli;
            // Compared by native pointer, as the passed stimuli and the stored one can be
            // different managed wrappers of the same object.
            return active != null && active._active && active._stimuli != null && active._stimuli.Pointer == target;
        }
        /// <summary>
        /// Reads the native class name of the target, used only in the log.
        /// </summary>
        private static string ClassName(IntPtr obj) => Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(IL2CPP.il2cpp_object_get_class(obj)));
    }

}
