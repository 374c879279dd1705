using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Sons.Ai.Vail;
using Sons.Gameplay;
using UnityEngine;

namespace TirelessKelvin.Patches;

// The copies of an order: which Kelvin got which order from whom and when (Remember, IsCopy), the notepad's order
// passed on to the other Kelvins (Spread), and which targets they share out (ShareTargets.Kind).
internal static partial class MassOrder
{
    private static Given Record(VailActor actor, int type, int sub, int sub2, Transform fromPlayer)
        => new() { Actor = actor, Type = type, Sub = sub, Sub2 = sub2, Player = fromPlayer == null ? IntPtr.Zero : fromPlayer.Pointer, Time = Time.time };

    // True when another Kelvin got the same order from the same player within half a second (Same).
    private static bool IsCopy(VailActor actor, int type, int sub, int sub2, Transform fromPlayer)
    {
        if (actor == null) return false;
        var order = Record(actor, type, sub, sub2, fromPlayer);
        return LastGiven.Any(r => r.Key != actor.Pointer && r.Value.Actor != null && Same(order, r.Value));
    }

    private static void Remember(VailActor actor, int type, int sub, int sub2, Transform fromPlayer)
    {
        if (actor != null) LastGiven[actor.Pointer] = Record(actor, type, sub, sub2, fromPlayer);
    }

    // With the switch on, the order this player's notepad gave one Kelvin goes to each other Kelvin, once; the copies
    // are not spread again. A guest whose host refuses gets the message, and the order stays with the one Kelvin.
    private static void Spread(Robby from, string order, Action<Robby> give)
    {
        if (_spreading || _giver != from || !On || !Allowed || HostAdvert.GuestRefused($"order {order} given with the switch on")) return;
        if (!_sharePatched)
        {
            _sharePatched = true;
            Harmony.PatchAll(typeof(ShareTargets));
        }
        var others = Robbies.Where(r => r != null && r != from).ToList();
        _spreading = true;
        try
        {
            foreach (var robby in others) give(robby);
        }
        finally { _spreading = false; }
        if (!_groupShown)
        {
            _groupShown = true;
            Plugin.Logger.LogInfo($"Mass order: {order} given to {others.Count + 1} Kelvins at once (first time this game).");
        }
        else ModLog.Trace($"Mass order: {order} given to {others.Count + 1} Kelvins at once.");
    }

    private static partial class ShareTargets
    {
        // The target classes shared out: 1 a tree, log, stick, stone, bush, repair, trap or wall to sharpen; 2 a build site.
        private static readonly Dictionary<string, int> Shared = new()
        {
            ["TreeStimuli"] = 1, ["LogStimuli"] = 1, ["StickStimuli"] = 1, ["StoneStimuli"] = 1, ["BushStimuli"] = 1,
            ["RepairStimuli"] = 1, ["TrapStimuli"] = 1, ["SharpenWallStimuli"] = 1, ["BuildSiteStimuli"] = 2,
        };

        // 0 not shared, 1 shared, 2 a build site; read once per class.
        private static int Kind(IntPtr target)
        {
            var klass = IL2CPP.il2cpp_object_get_class(target);
            if (!Kinds.TryGetValue(klass, out var kind)) Kinds[klass] = kind = Shared.TryGetValue(ClassName(target), out var shared) ? shared : 0;
            return kind;
        }
    }
}
