using BelneTro.SotfCommon;
using HarmonyLib;
using Sons.Gameplay;
using UnityEngine;

namespace TirelessKelvin.Patches;

// TalkAgainSeconds: after an order (the game waits 10 s) or putting the notepad away (2 s), the player may talk to
// Kelvin again after this wait, never later than the game's.
[HarmonyPatch(typeof(Robby), nameof(Robby.BlockTalk))]
internal static class TalkAgain
{
    private static void Prefix(Robby __instance, ref float seconds)
    {
        if (!Plugin.Enabled.Value) return;
        var wait = Mathf.Min(seconds, Plugin.TalkAgainSeconds.Value);
        if (wait == seconds) return;
        ModLog.Trace($"Notepad: Kelvin (id {__instance._actor.UniqueId}) can be talked to again in {wait:0.#} s (game {seconds:0.#} s).");
        seconds = wait;
    }
}
