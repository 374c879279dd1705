using BelneTro.SotfCommon;
using BepInEx.Logging;
using HarmonyLib;
using Sons.Gameplay;
using Sons.Gui;
using Sons.Input;
using TirelessKelvin.Logic;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace TirelessKelvin.Patches;

// The switch: a line after the game's own orders in the notepad's order list that turns mass orders on
// and off for this player. While it is selected, the horizontal input flips it; closing the notepad on the
// line gives no order.
[HarmonyPatch(typeof(Robby), nameof(Robby.LocalPlayerOpenTactipad))]
internal static class NotepadSwitch
{
    /// <summary>
    /// Carousel index of the notepad's order list.
    /// </summary>
    private const int Orders = 0;
    private const int OurLineId = 100; // a new id, not one of the game's
    private static RobbyWorldUi _pad; // the open notepad the line was added to; null when there is none
    private static bool _shown;
    private static bool _copyDone;
    private static bool _skipShown;

    /// <summary>
    /// True only when the notepad was not yet open, so repeated calls while it is up never add a
    /// second line.
    /// </summary>
    private static void Prefix(Robby __instance, out bool __state)
        => __state = __instance._localPadState != Robby.PadState.LocalPlayerTactipadOpen;

    private static void Postfix(Robby __instance, bool __state)
    {
        if (!__state) return; // already up
        var pad = __instance._tactiPad;
        var on = MassOrder.Allowed && MassOrder.Count >= 2;
        var say = ModLog.Changed(__instance.GetInstanceID(), "switch", on ? 1 : 0);
        // Cleared first, so a notepad that gets no line leaves no stale pad for Input and Close.
        _pad = null;
        if (!on)
        {
            if (say) ModLog.Trace("Mass order: no line in the notepad (" + (MassOrder.Allowed ? $"{MassOrder.Count} Kelvin(s), 2 needed" : "not allowed by the host's config or mod off") + ").");
            return;
        }
        if (pad == null)
        {
            ModLog.Once("no pad", "Mass order: Kelvin's notepad was not found; no mass order line.", LogLevel.Warning);
            return;
        }
        // The line goes last with id OurLineId; FixWrapCopy and Skip find the list by that last id.
        pad.AddMenuItem(Orders, OurLineId, Label(), -1);
        pad.UpdateVisuals();
        _pad = pad;
        // The wrap copy is fixed once per opening.
        _copyDone = false;
        FixWrapCopy(pad);
        if (!_shown)
        {
            _shown = true;
            Plugin.Logger.LogInfo($"Mass order: line \"{Label()}\" added after the game's orders in the notepad's order list (first time since load).");
        }
        else if (say) ModLog.Trace("Mass order: line shown in the notepad again, now " + (MassOrder.On ? "on" : "off") + ".");
    }

    // The order list of the notepad, when it is the selected carousel; null otherwise.
    private static TextCarousel OrderList(RobbyWorldUi pad)
        => pad != null && pad._selectedCarousel == Orders ? pad.SelectedCarousel() : null;

    // Wrap copy: the carousel shows a copy of its last entry above the first one; with our line last, that
    // copy is set to the game's last order instead.
    private static void FixWrapCopy(RobbyWorldUi pad)
    {
        var order = OrderList(pad);
        if (_copyDone || order == null) return;
        _copyDone = true;
        var count = order._optionsList.Count;
        var extra = order._lastOption;
        // At least two game orders plus our line are needed so that count - 2 is a game order; for
        // example, with 3 lines, entries 0 and 1 are the game's and entry 2 is ours.
        if (count < 3 || extra == null || order._optionIdList[count - 1] != OurLineId)
        {
            ModLog.Once("no wrap copy", "Mass order: the order list is not as read (" + count + " lines, wrap copy " + (extra == null ? "missing" : "found") + ", last id " + (count > 0 ? order._optionIdList[count - 1] : -1) + "): the line above the first order is left as the game made it.", LogLevel.Warning);
            return;
        }
        var above = order._optionsList[count - 2].text;
        extra.text = above;
        if (extra.text == Label()) Plugin.Logger.LogWarning("Mass order: our line shows above the first order of the notepad's list.");
        else ModLog.Trace($"Mass order: the line above the first order shows '{above}' (the game's last order); ours is after it.");
    }

    // The label for the current setting: the config's text if any, otherwise the mod's own text in the current language.
    private static string Label()
    {
        var text = MassOrder.On ? Plugin.MassOrderOnText.Value : Plugin.MassOrderOffText.Value;
        return string.IsNullOrEmpty(text) ? Logic.Texts.Get(LocalizationSettings.SelectedLocale?.Identifier.Code, MassOrder.On ? "SwitchOn" : "SwitchOff") : text;
    }

    /// <summary>
    /// Pointers are compared so that another notepad is never taken for the one the line was added
    /// to.
    /// </summary>
    private static bool OurLineSelected(RobbyWorldUi pad)
        => _pad != null && pad != null && pad.Pointer == _pad.Pointer && pad.GetSelection(Orders) == OurLineId;

    // Flips the switch and, when asked, renames the line in the shown carousel.
    private static void Flip(RobbyWorldUi pad, string how, bool rename)
    {
        // While the host doesn't allow mass orders, switching on is refused.
        if (!MassOrder.On && HostAdvert.GuestRefused("switch picked " + how)) return;
        // Read before flipping, as Label depends on On.
        var previous = Label();
        MassOrder.On = !MassOrder.On;
        var now = Label();
        var current = rename ? pad.SelectedCarousel() : null;
        if (current != null)
        {
            // The option texts and the displayed texts are separate lists, so both are renamed.
            for (var i = 0; i < current._optionsList.Count; i++)
            {
                var text = current._optionsList[i];
                if (text != null && text.text == previous) text.text = now;
            }
            for (var i = 0; i < current._displayList.Count; i++)
            {
                var text = current._displayList[i];
                if (text != null && text.text == previous) text.text = now;
            }
        }
        Plugin.Logger.LogInfo($"Mass order: switched {(MassOrder.On ? "on" : "off")} {how}.");
    }

    internal static void Patch(Harmony harmony)
    {
        harmony.PatchAll(typeof(NotepadSwitch));
        harmony.PatchAll(typeof(Input));
        harmony.PatchAll(typeof(Skip));
        harmony.PatchAll(typeof(Close));
    }

    // While our line is selected, the horizontal input flips the switch instead of reaching the notepad.
    [HarmonyPatch(typeof(RobbyWorldUi), nameof(RobbyWorldUi.HandlePlayerInput))]
    private static class Input
    {
        private static bool Prefix(RobbyWorldUi __instance)
        {
            // Ignored while closing or when another carousel is selected.
            if (_pad == null || __instance._closing || __instance._selectedCarousel != Orders || !OurLineSelected(__instance)) return true;
            // Only a rightward push past half flips, and only while no press stamp is pending.
            if (__instance._lastNextPressTime >= 0f || InputSystem.GetAxis(InputSystem.Actions.Horizontal) <= 0.5f) return true;
            // The stamp keeps later frames of the same push from flipping again while it stays
            // non-negative.
            __instance._lastNextPressTime = Time.timeSinceLevelLoad;
            Flip(__instance, "from the notepad's order list", true);
            // Skipping the game's handling keeps this push from also moving the carousel.
            return false;
        }
    }

    // Up on the first order goes to the game's last order, past our line.
    [HarmonyPatch(typeof(RobbyWorldUi), nameof(RobbyWorldUi.HandlePlayerInput))]
    private static class Skip
    {
        // The target before the input, or int.MinValue when the order list is not selected.
        private static void Prefix(RobbyWorldUi __instance, out int __state)
        {
            var order = OrderList(__instance);
            __state = order == null ? int.MinValue : order._currentTarget;
        }

        private static void Postfix(RobbyWorldUi __instance, int __state)
        {
            if (__state == int.MinValue) return;
            var order = OrderList(__instance);
            if (order == null) return; // not on the list
            var n = order._optionsList.Count;
            var target = order._currentTarget;
            // Only the order list that ends with our line is corrected.
            if (n < 3 || order._optionIdList[n - 1] != OurLineId) return; // not the carousel with our line
            var corrected = Notepad.SkipOurLine(__state, target, n);
            if (corrected == target) return;
            // Target, scroll and scroll start are moved together so none still points at our line.
            order._currentTarget = corrected;
            order._currentScroll = corrected;
            order._lastScrollStart = corrected;
            if (!_skipShown)
            {
                _skipShown = true;
                Plugin.Logger.LogInfo("Mass order: up on the first order went to the game's last order, past our line (first time since load).");
            }
            else ModLog.Trace("Mass order: up on the first order went to the game's last order, past our line.");
        }
    }

    // The notepad closes while our line is selected: no order is given, the switch is flipped instead.
    [HarmonyPatch(typeof(Robby), nameof(Robby.LocalPlayerCloseTactipad))]
    private static class Close
    {
        private static void Prefix(Robby __instance, ref Robby.PadState newPadState)
        {
            // Only the two closing-with-order states are rewritten; other closes pass unchanged.
            if (newPadState != Robby.PadState.LocalPlayerTactipadClosingToHandle && newPadState != Robby.PadState.LocalPlayerTactipadClosingHandling) return;
            var pad = __instance._tactiPad;
            if (!OurLineSelected(pad)) return;
            // Closing without an order keeps the game from acting on the id of our line.
            newPadState = Robby.PadState.LocalPlayerTactipadClosingWithoutOrder;
            // No rename is needed since the notepad is closing.
            Flip(pad, "while the notepad closed (no order given)", false);
            ModLog.Once("closed on line", "Mass order: the notepad closed on the mass order line by another way than the next key; handled as a cancel.", LogLevel.Warning);
        }
    }
}
