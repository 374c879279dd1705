/*
 * Registers the mod with the loader. Load first sets the shared logger and runs the self-checks,
 * then binds every config entry into the static fields that the patches read. It then does a
 * one-time migration of the notepad speed default, tracked with a marker file, hooks
 * setting-changed handlers so some options apply live, and applies the Harmony patches last.
 * Binding comes before patching so that no patched method can run while an entry is still null.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using BelneTro.SotfCommon;
using TirelessKelvin.Patches;

namespace TirelessKelvin;

/// <summary>
/// The same id string is reused as the Harmony id and as the prefix of the migration marker file.
/// </summary>
[BepInPlugin("galteno.sotf.tirelesskelvin", "TirelessKelvin", Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Used both in the plugin attribute and in the final load message.
    /// </summary>
    internal const string Version = "0.4.3";
    /// <summary>
    /// Holds null until Load assigns the loader's log, so any use before Load would dereference
    /// null; BetweenTasks.Find writes its summary through it.
    /// </summary>
    internal static ManualLogSource Logger = null!;

    /// <summary>
    /// These two sentences are appended to the descriptions of host-decided entries.
    /// </summary>
    private const string NetHost = "Only the host's setting counts: Kelvin's mind runs on the host.";
    private const string NetTalk = "In multiplayer the host's value counts for everyone (live, guests need ModConfigMenu).";
    /// <summary>
    /// Passed as tags on every entry bound with a ConfigDescription; entries bound with a plain
    /// description string carry no tags.
    /// </summary>
    private static readonly object[] NetHostTags = { "HostDecides" };

    /// <summary>
    /// In BetweenTasks, false is handled as having no work order, so on his next cleared action any
    /// sit still held more than 30 s ahead is given back.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> NoRestDuringOrders = null!;
    /// <summary>
    /// BetweenTasks holds each idle group until now plus this value after each of his actions, so 5
    /// at time 100 holds them to 105; a value of 0 or less skips the idle hold and the stood-still
    /// warning.
    /// </summary>
    internal static ConfigEntry<float> WaitForWorkSeconds = null!;
    /// <summary>
    /// True holds his sit groups for 120 s after each action during an order; false holds them like
    /// idles, and not at all when the wait is 0 or less.
    /// </summary>
    internal static ConfigEntry<bool> NoSitDuringWorkOrders = null!;
    internal static ConfigEntry<float> NotepadSpeed = null!;
    internal static ConfigEntry<float> TalkAgainSeconds = null!;
    internal static ConfigEntry<float> CarryMultiplier = null!;
    internal static ConfigEntry<bool> AllowMassOrder = null!;
    internal static ConfigEntry<string> MassOrderOnText = null!;
    internal static ConfigEntry<string> MassOrderOffText = null!;
    internal static ConfigEntry<string> MassOrderRefusedText = null!;
    internal static ConfigEntry<float> MessageSeconds = null!;   // how long the on-screen message stays
    internal static ConfigEntry<float> MassOrderRangeMeters = null!;   // mass order: only leave a target to a Kelvin within this distance of him; 0 = no limit
    internal static ConfigEntry<bool> HelpOnSameBuild = null!;   // mass order: false = one Kelvin per build site; true = several may still bring there (game)
    /// <summary>
    /// Handed to ModLog.Init, where it gates Trace and Changed.
    /// </summary>
    internal static ConfigEntry<bool> FullLogging = null!;

    public override void Load()
    {
        // Set before any step below that may log through Plugin.Logger.
        Logger = Log;
        Logic.Notepad.SelfCheck();
        Logic.Carry.SelfCheck();
        Logic.Texts.SelfCheck();
        // Bind returns the value already saved in the config file when there is one, so the
        // defaults given here only apply to entries not yet saved.
        Enabled = Config.Bind("General", "Enabled", true,
            "True = Kelvin works without resting during your orders, plus the options below (notepad speed-up: Notepad section, off by default). False = the game's Kelvin.");
        NoRestDuringOrders = Config.Bind("Rest", "NoRestDuringOrders", true,
            new ConfigDescription("True = Kelvin no longer sits down to rest in the middle of an order (when his energy runs low). Your \"Take a break\" order and his sits outside work orders stay as in the game (between tasks of a work order: see WaitForWorkSeconds). Default true. " + NetHost, null, NetHostTags));
        WaitForWorkSeconds = Config.Bind("Rest", "WaitForWorkSeconds", 5f,
            new ConfigDescription("During a work order (gather, build, clear, repair, maintain...), how long Kelvin waits where he is for his next task after each of his actions, instead of wandering to you or standing idle. In the game he picks one of these (or a sit) at once when no task is ready at that instant and does not come back to work until it ends (measured: 10 to 45 s, up to 100 s by a fire). If no task comes in time, he does as in the game. Eating, drinking, sleeping at night and his reactions to you stay as in the game. Seconds. Default 5. Advised: 0 to 30, step 1. 0 = as in the game. " + NetHost, null, NetHostTags));
        NoSitDuringWorkOrders = Config.Bind("Rest", "NoSitDuringWorkOrders", true,
            new ConfigDescription("True = during a work order (gather, build, clear, repair, maintain...), Kelvin does not sit by a fire or on a bench while waiting for his next task (in the game he does, from 4 s to over 2 min). Outside work orders he sits as in the game. False = his sits are only held back like his other idles (WaitForWorkSeconds). Default true. " + NetHost, null, NetHostTags));
        TalkAgainSeconds = Config.Bind("Notepad", "TalkAgainSeconds", 0.5f,
            new ConfigDescription("How long after you hand Kelvin an order (or put the notepad away) before you can talk to him again. The game waits 10 s after an order, 2 s after putting the notepad away. Applies at once, from the next order. Never longer than the game. Your own notepad animation still plays to its end first. Seconds. Default 0.5. Advised: 0 to 10, step 0.5. " + NetTalk, null, NetHostTags));
        CarryMultiplier = Config.Bind("Carry", "AmountMultiplier", 1f,
            new ConfigDescription("How much Kelvin carries in one trip, times the game's amount of each kind: logs 2, sticks 5, rocks 5, stones 2, arrows 5, berries 5, spears 5, fish 1, radio 1 (rounded, never below the game's). Applies at once, from his next pickup. Default 1 = game amounts (off). Advised: 1 to 10, step 0.5. 1 or less = game amounts; over 1000 items of one kind is refused (game amounts), as it could freeze the game. The extra items hang where the game hangs the others, continuing their spacing (fish and radio: on the same spot). Only the host's setting counts: Kelvin's mind runs on the host; other players see at most the game's amount on him.", null, NetHostTags));
        NotepadSpeed = Config.Bind("Notepad", "AnimationSpeedMultiplier", 1f,
            new ConfigDescription("Notepad speed-up: how fast the notepad animations play when you give Kelvin an order, times the game's: raising the notepad (game 1.3 s), writing and handing back the order (game 4.2 s, long note 9.2 s), Kelvin reading it (game 6.5 s, long note 11.2 s). Applies at once, even mid-animation. Default 1 = game speed (off): set 2 to give orders twice as fast. Advised: 1 to 10, step 0.5. 0 or less = game speed. You stay still while the notepad is up, as in the game. " + NetTalk, null, NetHostTags));
        AllowMassOrder = Config.Bind("MassOrder", "AllowMassOrder", false,
            new ConfigDescription("True = with 2 or more Kelvins, the notepad's order list gets one more line, \"All Kelvins: off\": pick it like an order to switch it on or off (the notepad stays up, no animation; off again at each game load). Switch on = the order you give one Kelvin goes to every Kelvin, and they share out the work: one no longer goes for a tree, log, stick, stone, bush, repair, trap or wall to sharpen that another Kelvin of the same order is already on. Switch off = one order for one Kelvin, as in the game. False = no switch, as in the game. Default false. In multiplayer the host decides: it tells every guest who has this mod (no Mod Config Menu needed); a guest needs the mod to see the line, and when the host does not allow it, the guest gets a message and the order goes to one Kelvin.", null, NetHostTags));
        MassOrderRangeMeters = Config.Bind("MassOrder", "RangeMeters", 0f,
            new ConfigDescription("During a mass order, a Kelvin only leaves a target to another Kelvin within this distance of him. Meters. Default 0 = any distance; otherwise 20 or more is advised. Advised: 0 to 500, step 10. Only the host's setting counts.", null, NetHostTags));
        HelpOnSameBuild = Config.Bind("MassOrder", "HelpOnSameBuild", true,
            new ConfigDescription("During a mass order: true = several Kelvins may still bring items to the same building, wall or shelter (as in the game); false = one Kelvin per build site. Default true. Only the host's setting counts.", null, NetHostTags));
        MassOrderOnText = Config.Bind("Texts", "MassOrderOnText", "",
            "Text of the mass order line in the notepad's order list when it is on. Empty = automatic, in the game's language (English: \"All Kelvins: on\").");
        MassOrderOffText = Config.Bind("Texts", "MassOrderOffText", "",
            "Text of the mass order line in the notepad's order list when it is off. Empty = automatic, in the game's language (English: \"All Kelvins: off\").");
        MassOrderRefusedText = Config.Bind("Texts", "MassOrderRefusedText", "",
            "Multiplayer guest: on-screen message when you switch the mass order line on, or give an order with it on, and the host does not allow mass orders (the order goes to that Kelvin only). Empty = automatic, in the game's language.");
        MessageSeconds = Config.Bind("Texts", "MessageSeconds", 4f,
            "Seconds the on-screen message stays. Default 4. Advised: 2 to 8. 0 or less = no message.");
        FullLogging = Config.Bind("Debug", "FullLogging", false,
            "True = the BepInEx log gets every step useful to diagnose a problem (each notepad animation sped up and restored, each work order a Kelvin starts or leaves with what is held back, each action Kelvin starts, each target one Kelvin leaves to another in a mass order). False = only loading, version, errors, one line per Kelvin about his rests and between-task waits, the first wait of each game, and each time his orders change.");
        // Must follow the FullLogging binding: ModLog reads the entry's Value on every Trace and
        // Changed call, so calling either before Init would dereference null.
        ModLog.Init(Logger, FullLogging);
        if (NotepadSpeed != null)
        {
            // The marker file in the config folder records that the migration has run. Once it
            // exists, this block is skipped on every later load, so a value of 2 set afterwards is
            // kept.
            var marker = Path.Combine(Paths.ConfigPath, "galteno.sotf.tirelesskelvin.notepadspeed-0.2.1.done");
            if (!File.Exists(marker))
            {
                // Only the old default 2 is reset. For example, a saved 2 becomes 1 and is logged,
                // while a saved 3 is left as it is.
                if (NotepadSpeed.Value == 2f)
                {
                    NotepadSpeed.Value = 1f;
                    Logger.LogInfo("Notepad AnimationSpeedMultiplier: the old default 2 was replaced by the new default 1 (once only).");
                }
                // Written whatever the value was, so the check runs on the first load that reaches
                // it and never again.
                File.WriteAllText(marker, "Notepad AnimationSpeedMultiplier default 2 -> 1 migrated once (see NOTES).");
            }
        }
        // Enabled gets three handlers, one here and two below. Changing it in the running game
        // re-runs the rest-group, carry and host-advert updates without a reload.
        Enabled.SettingChanged += (_, _) => RestGroups.Apply();
        NoRestDuringOrders.SettingChanged += (_, _) => RestGroups.Apply();
        // Carry.Apply receives MassOrder.Robbies, the Kelvins recorded by MassOrder.Seen each time
        // a Kelvin starts (BetweenTasks.Started).
        Enabled.SettingChanged += (_, _) => Carry.Apply(MassOrder.Robbies);
        CarryMultiplier.SettingChanged += (_, _) => Carry.Apply(MassOrder.Robbies);
        Enabled.SettingChanged += (_, _) => HostAdvert.Write();
        AllowMassOrder.SettingChanged += (_, _) => HostAdvert.Write();
        // Uses the same id as the plugin attribute.
        var h = new Harmony("galteno.sotf.tirelesskelvin");
        h.PatchAll(typeof(Carry));
        h.PatchAll(typeof(RestGroups));
        h.PatchAll(typeof(Patches.NotepadSpeed));
        h.PatchAll(typeof(TalkAgain));
        // Includes the postfix on Kelvin's start, in which the first Kelvin of a game finds the
        // idle groups, sit groups and work orders that the action-cleared postfix relies on.
        h.PatchAll(typeof(BetweenTasks));
        h.PatchAll(typeof(OrderLog));
        // MassOrder and NotepadSwitch apply their own patches through the Harmony instance they
        // are given.
        MassOrder.Patch(h);
        NotepadSwitch.Patch(h);
        // Logged last, so if this line is missing from the log, Load stopped at an earlier step.
        Logger.LogInfo($"TirelessKelvin {Version} loaded.");
    }
}
