using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Gameplay;
using TirelessKelvin.Logic;
using UnityEngine;

namespace TirelessKelvin.Patches;

// Speeds up the notepad's animations, if the config says so: those of the Kelvin, of the player and of
// the pad itself (Animator.speed), with a configured factor for each. The previous speed is set back
// when the animator leaves the notepad states.
[HarmonyPatch(typeof(Robby), nameof(Robby.Update))]
internal static class NotepadSpeed
{
    // The state names the game uses for the notepad.
    private static readonly int[] Kelvin = Hashes("Base Layer.Idling.RobbyPad.", Notepad.KelvinStates);
    /// <summary>
    /// Full path hashes must match the layer and sub-state machine path exactly, otherwise no state
    /// matches and nothing is sped up.
    /// </summary>
    private static readonly int[] Player = Hashes("fullBodyActions.RobbyInteractions.", Notepad.PlayerStates);
    private static readonly int[] Pad = Hashes("Base Layer.", Notepad.PadStates);
    // Per animator: its speed before (set back when the notepad is gone) and the factor it was set with.
    private static readonly Dictionary<IntPtr, (float before, float set)> Sped = new();
    // The layer of the player's animator the notepad states sit in (-1: not yet found).
    private static int _playerLayer = -1;
    private static IntPtr _playerAnimator;
    private static bool _playerShown;
    private static bool _playerWarned;
    private static bool _playerSpedThisOrder;

    // Each frame: Kelvin's, the notepad's and the local player's animators, at the multiplier while in the notepad's
    // states. 0 or less and 1 are the game's speed, and so is the mod off.
    private static void Postfix(Robby __instance)
    {
        var speed = Plugin.NotepadSpeed.Value;
        var on = Plugin.Enabled.Value && speed > 0f && speed != 1f;
        var kelvin = __instance._animator == null ? 0 : Tune(__instance._animator, 0, Kelvin, on, speed, "Kelvin's");
        var pad = __instance._tactiPad == null ? null : __instance._tactiPad._animator;
        if (pad != null) Tune(pad, 0, Pad, on, speed, "the notepad's");
        var player = LocalPlayer.Animator;
        if (player == null) return;
        // The player's notepad layer is found by name once per animator.
        if (player.Pointer != _playerAnimator)
        {
            _playerAnimator = player.Pointer;
            _playerLayer = player.GetLayerIndex("fullBodyActions");
        }
        if (_playerLayer < 0)
        {
            if (!_playerWarned) Plugin.Logger.LogWarning("Notepad: the player's layer fullBodyActions was not found; only Kelvin's and the notepad's animations are sped up.");
            _playerWarned = true;
        }
        else if (Tune(player, _playerLayer, Player, on, speed, "your") == 1)
        {
            _playerSpedThisOrder = true;
            if (!_playerShown) Plugin.Logger.LogInfo($"Notepad: your notepad animation played x{speed} (first time since load).");
            _playerShown = true;
        }
        // When Kelvin's animation ends, yours should have been sped up during the order too.
        if (kelvin != -1) return;
        if (on && _playerLayer >= 0 && !_playerSpedThisOrder) ModLog.Once("player not sped", "Notepad: Kelvin's notepad animation was sped up but yours was not (its states were not found).", LogLevel.Warning);
        _playerSpedThisOrder = false;
    }

    private static int[] Hashes(string path, string[] states) => states.Select(s => Animator.StringToHash(path + s)).ToArray();

    // One animator: speed up when in a notepad state, restored otherwise. 1 / -1 for the log.
    private static int Tune(Animator animator, int layer, int[] states, bool on, float speed, string who)
    {
        // During a transition the destination state decides, so the speed changes as the blend
        // begins rather than after it.
        var state = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
        var up = on && Array.IndexOf(states, state.fullPathHash) >= 0;
        // When there is no entry, was is (0, 0); its before is only used when had is true.
        var had = Sped.TryGetValue(animator.Pointer, out var was);
        var before = was.before;
        if (up && !had)
        {
            // The speed before is stored only once, so later frames in the same state never
            // multiply again; for example, 1 with factor 2 becomes 2 and stays 2.
            var now = animator.speed;
            Sped[animator.Pointer] = (now, speed);
            animator.speed = now * speed;
            ModLog.Trace($"Notepad: {who} animation (state {state.fullPathHash}) played x{speed} (speed {now} -> {animator.speed}).");
            return 1;
        }
        if (!up && had)
        {
            // Restores the stored value rather than dividing by the factor, so a factor of 0 still
            // comes back.
            animator.speed = before;
            Sped.Remove(animator.Pointer);
            ModLog.Trace($"Notepad: {who} animation back to speed {before}.");
            return -1;
        }
        if (up && was.set != speed) // the setting changed while the notepad is up
        {
            // Based on the stored speed, not the current one; for example, before 1, factor 2
            // changed to 3, gives 3 and not 6.
            animator.speed = before * speed;
            Sped[animator.Pointer] = (before, speed);
            ModLog.Trace($"Notepad: {who} animation now x{speed} (setting changed mid-animation).");
        }
        return 0;
    }
}
