using BelneTro.SotfCommon;
using Sons.Gui;
using Sons.Multiplayer;
using UnityEngine.Localization.Settings;

namespace TirelessKelvin.Patches;

// Multiplayer: the host tells every guest whether it allows mass orders (Enabled and AllowMassOrder); on a guest whose
// host does not, the mass order is refused with an on-screen message. Alone, nothing is refused.
internal static class HostAdvert
{
    private const string Key = "galteno.sotf.tirelesskelvin.massorder";

    internal static void Write()
    {
        if (!Network.IsHost) return;
        Network.WriteForGuests(Key, MassOrder.Allowed ? "allowed" : "refused");
        if (ModLog.Changed(0, "advert", MassOrder.Allowed ? 1 : 0))
            ModLog.Trace($"Mass order: guests are told the host {(MassOrder.Allowed ? "allows" : "does not allow")} mass orders.");
    }

    // True on a guest whose host does not allow mass orders (or has not said it does): the message shows, how is logged.
    internal static bool GuestRefused(string how)
    {
        if (!Network.IsGuest || Network.ReadFromHost(Key) == "allowed") return false;
        var text = Plugin.MassOrderRefusedText.Value;
        if (string.IsNullOrEmpty(text)) text = Logic.Texts.Get(LocalizationSettings.SelectedLocale?.Identifier.Code, "Refused");
        if (Plugin.MessageSeconds.Value > 0f) HudMessage.Show(text, Plugin.MessageSeconds.Value);
        Plugin.Logger.LogInfo($"Mass order: {how}; refused, the host does not allow mass orders.");
        return true;
    }
}
