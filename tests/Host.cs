using System;
using System.IO;
using System.Linq;
using BepInEx;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Input;
using Sons.Multiplayer;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TirelessKelvin.Tests;

// The loader's part, once per test run as Harmony's patches are global: a config folder whose .cfg a user left with
// the old notepad default 2 and no marker file, then the plug-in created and loaded. Every log line is kept.
internal static class Host
{
    private static readonly StringWriter Out = new();
    internal static readonly string Config = Path.Combine(Path.GetTempPath(), "tirelesskelvin-" + Guid.NewGuid().ToString("N"));
    internal static readonly string CfgAfterLoad, LogAfterLoad;
    internal static readonly float SpeedAfterLoad;

    static Host()
    {
        Directory.CreateDirectory(Config);
        File.WriteAllText(Path.Combine(Config, "galteno.sotf.tirelesskelvin.cfg"), "[Notepad]\nAnimationSpeedMultiplier = 2\n");
        Paths.ConfigPath = Config;
        Console.SetOut(Out);
        new Plugin().Load();
        SpeedAfterLoad = Plugin.NotepadSpeed.Value;
        CfgAfterLoad = File.ReadAllText(Path.Combine(Config, "galteno.sotf.tirelesskelvin.cfg"));
        LogAfterLoad = Out.ToString();
    }

    // What is logged while the action runs.
    internal static string Logged(Action action)
    {
        var from = Out.GetStringBuilder().Length;
        action();
        return Out.ToString()[from..];
    }
}

// Each test starts with the options as a user would leave them (mass orders allowed), as host, in the game's English.
public abstract class GameTest
{
    protected GameTest()
    {
        _ = Host.Logged(() =>
        {
            Plugin.Enabled.Value = Plugin.NoRestDuringOrders.Value = Plugin.NoSitDuringWorkOrders.Value = Plugin.AllowMassOrder.Value = Plugin.HelpOnSameBuild.Value = true;
            Plugin.FullLogging.Value = false;
            Plugin.WaitForWorkSeconds.Value = 5f;
            Plugin.NotepadSpeed.Value = Plugin.CarryMultiplier.Value = 1f;
            Plugin.TalkAgainSeconds.Value = 0.5f;
            Plugin.MassOrderRangeMeters.Value = 0f;
            Plugin.MessageSeconds.Value = 4f;
            Plugin.MassOrderOnText.Value = Plugin.MassOrderOffText.Value = Plugin.MassOrderRefusedText.Value = "";
        });
        Network.IsHost = true;
        Network.IsGuest = false;
        LocalizationSettings.SelectedLocale = null;
    }

    // A new game with its Kelvins, 10 m apart.
    protected static Robby[] NewGame(int kelvins)
    {
        Game.Load();
        return Enumerable.Range(0, kelvins).Select(i => Game.SpawnKelvin(new Vector3(10f * i, 0f, 0f))).ToArray();
    }

    protected static void Press(Robby robby, InputSystem.Actions axis, float value)
    {
        InputSystem.SetAxis(axis, value);
        robby._tactiPad.HandlePlayerInput();
        InputSystem.SetAxis(axis, 0f);
        robby._tactiPad.HandlePlayerInput();
    }

    // The notepad up on the order list, up to the order (past the mass order line, if any), right to give it.
    protected static void GiveFromNotepad(Robby robby, Robby.OrderType order)
    {
        robby.LocalPlayerOpenTactipad();
        var list = robby._tactiPad.SelectedCarousel();
        while (list._optionIdList[list._currentTarget] != (int)order) Press(robby, InputSystem.Actions.Vertical, 1f);
        Press(robby, InputSystem.Actions.Horizontal, 1f);
    }

    // The notepad up, down from the game's last order to the mass order line, right to flip it.
    protected static void FlipSwitch(Robby robby)
    {
        robby.LocalPlayerOpenTactipad();
        Press(robby, InputSystem.Actions.Vertical, 1f);
        Press(robby, InputSystem.Actions.Vertical, -1f);
        Press(robby, InputSystem.Actions.Horizontal, 1f);
        robby.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingWithoutOrder);
    }

    protected static string[] Orders(Robby robby) => robby._actor._overrideControllers.Select(o => o.name).ToArray();

    // One action of his ends.
    protected static void EndAction(VailActor actor)
    {
        actor.TryStartGroup(Game.Group("RobbyGather"));
        actor.ClearActiveAction();
    }
}
