/*
 * Tests the mass-order switch on the notepad and what follows from it: where the switch line sits
 * and how the cursor skips it, which language its text takes, how one notepad order reaches every
 * Kelvin, how a host that forbids mass orders refuses copies, how Kelvins of one mass order share
 * targets, and how the host's advert reaches a guest. Host and guest roles are flipped through
 * Network.IsHost and Network.IsGuest within a test.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Gui;
using Sons.Input;
using Sons.Multiplayer;
using TirelessKelvin.Logic;
using TirelessKelvin.Patches;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace TirelessKelvin.Tests;

public class MassOrderTests : GameTest
{
    /// <summary>
    /// The key under which the host writes "allowed" or "refused" for its guests.
    /// </summary>
    private const string Advert = "galteno.sotf.tirelesskelvin.massorder";

    [Fact]
    public void TheSwitchLineComesAfterTheGamesOrdersAndFlipsWithoutAnOrder()
    {
        var kelvin = NewGame(2)[0];
        var list = kelvin._tactiPad.SelectedCarousel();
        kelvin.LocalPlayerOpenTactipad();
        // Opening twice still leaves one switch line: 9 game orders plus it make 10.
        kelvin.LocalPlayerOpenTactipad();
        var n = list._optionsList.Count;
        // _lastOption, shown above the first line, stays the game's last order and not the switch.
        Assert.Equal((10, "All Kelvins: off", "Repair"), (n, list._optionsList[n - 1].text, list._lastOption.text));
        Press(kelvin, InputSystem.Actions.Vertical, 1f);
        Assert.Equal(n - 2, list._currentTarget);
        Press(kelvin, InputSystem.Actions.Vertical, -1f);
        // Up from the top skips the switch to n - 2; down from there reaches it at n - 1.
        Assert.Equal(n - 1, list._currentTarget);
        Press(kelvin, InputSystem.Actions.Horizontal, 1f);
        // Right on the switch turns it on and renames the line in both lists, without moving the
        // cursor or closing the notepad.
        Assert.Equal((true, "All Kelvins: on", "All Kelvins: on", n - 1, false), (MassOrder.On, list._optionsList[n - 1].text, list._displayList[n - 1].text, list._currentTarget, kelvin._tactiPad._closing));
        kelvin.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingToHandle);
        // A close as if to give an order, after only a flip, becomes a close without order and
        // turns the switch off.
        Assert.Equal((false, Robby.PadState.LocalPlayerTactipadClosingWithoutOrder), (MassOrder.On, kelvin._localPadState));
        Assert.Empty(Orders(kelvin));
        // A new game starts with the switch off; one Kelvin, or mass orders not allowed, gives no line.
        FlipSwitch(kelvin);
        Assert.True(MassOrder.On);
        foreach (var (kelvins, allowed) in new[] { (1, true), (2, false) })
        {
            Plugin.AllowMassOrder.Value = allowed;
            kelvin = NewGame(kelvins)[0];
            Assert.False(MassOrder.On);
            kelvin.LocalPlayerOpenTactipad();
            Assert.Equal(9, kelvin._tactiPad.SelectedCarousel()._optionsList.Count);
        }
    }

    [Fact]
    public void TheLineTextIsTheConfigsElseTheGamesLanguage()
    {
        var kelvin = NewGame(2)[0];
        string Line()
        {
            kelvin.LocalPlayerOpenTactipad();
            var text = kelvin._tactiPad.SelectedCarousel()._optionsList[^1].text;
            kelvin.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingWithoutOrder);
            return text;
        }
        LocalizationSettings.SelectedLocale = new Locale("de");
        Assert.Equal("Alle Kelvins: aus", Line());
        Plugin.MassOrderOffText.Value = "Everyone: no";
        Assert.Equal("Everyone: no", Line());
        Assert.Equal(("All Kelvins: on", "All Kelvins: on", "Alle Kelvins: an"), (Texts.Get("xx", "SwitchOn"), Texts.Get(null, "SwitchOn"), Texts.Get("de-AT", "SwitchOn")));
        // With 10 lines, only the wrap from the first line to the last (0 to 9) is turned to 8;
        // the other moves pass unchanged.
        Assert.Equal((8, 9, 0, 3), (Notepad.SkipOurLine(0, 9, 10), Notepad.SkipOurLine(8, 9, 10), Notepad.SkipOurLine(9, 0, 10), Notepad.SkipOurLine(4, 3, 10)));
    }

    [Fact]
    public void WithTheSwitchOnTheNotepadsOrderGoesToEveryKelvinOnce()
    {
        var kelvins = NewGame(3);
        FlipSwitch(kelvins[0]);
        var log = Host.Logged(() => GiveFromNotepad(kelvins[0], Robby.OrderType.GatherLogs));
        Assert.All(kelvins, k => Assert.Equal(new[] { "RobbyGatherLogs" }, Orders(k)));
        Assert.Equal(3, Regex.Matches(log, "has a new order: GatherLogs").Count);
        // Three Kelvins give three order lines and one summary line marked as the first of this
        // game.
        Assert.Contains("Mass order: GatherLogs given to 3 Kelvins at once (first time this game).", log);
        Assert.DoesNotContain("first time this game", Host.Logged(() => GiveFromNotepad(kelvins[0], Robby.OrderType.Build)));
        FlipSwitch(kelvins[0]);
        GiveFromNotepad(kelvins[0], Robby.OrderType.GatherSticks);
        // With the switch off the order reaches only the first Kelvin; the second keeps Build.
        Assert.Equal(("RobbyGatherSticks", "RobbyBuild"), (Orders(kelvins[0])[0], Orders(kelvins[1])[0]));
    }

    [Fact]
    public void AHostThatDoesNotAllowMassOrdersRefusesACopyButNotItsNotepadsOrder()
    {
        var (a, b) = (NewGame(2)[0], Game.Kelvins[1]);
        Plugin.AllowMassOrder.Value = false;
        a.ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
        b.ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
        // With mass orders not allowed, the same order given to a second Kelvin right after the
        // first is refused as a copy; 0.6 s later it is taken as his own.
        Assert.Empty(Orders(b));
        Game.Frame(0.6f);
        b.ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
        Assert.Equal(new[] { "RobbyGatherLogs" }, Orders(b));
        b.ServerGiveOrders(Robby.OrderType.Repair, 0, 0, LocalPlayer.Transform);
        GiveFromNotepad(a, Robby.OrderType.Repair);
        // An order from the notepad is not refused, even right after the same order went to
        // another Kelvin.
        Assert.Equal(new[] { "RobbyRepair" }, Orders(a));
    }

    [Fact]
    public void KelvinsOfOneMassOrderShareOutTheirTargets()
    {
        var (a, b) = (NewGame(2)[0]._actor, Game.Kelvins[1]._actor);
        FlipSwitch(Game.Kelvins[0]);
        GiveFromNotepad(Game.Kelvins[0], Robby.OrderType.GatherLogs);
        GiveFromNotepad(Game.Kelvins[0], Robby.OrderType.GatherLogs);
        bool Shares(Stimuli target)
        {
            b.TakeStimuli(target);
            // Shared out means b keeps the target and a may no longer use it.
            return !a.IsValidStimuli(target) && b.IsValidStimuli(target);
        }
        Assert.True(Shares(new TreeStimuli()));
        Assert.False(Shares(new FireStimuli()));
        // A fire is not shared, and a build site only once HelpOnSameBuild is off.
        Assert.False(Shares(new BuildSiteStimuli()));
        Plugin.HelpOnSameBuild.Value = false;
        Assert.True(Shares(new BuildSiteStimuli()));
        Plugin.MassOrderRangeMeters.Value = 9f;   // b is 10 m away
        Assert.False(Shares(new TreeStimuli()));
        // Two mass orders still leave a single postfix on IsValidStimuli.
        Assert.Single(Harmony.GetPatchInfo(typeof(VailActor).GetMethod(nameof(VailActor.IsValidStimuli))).Postfixes);
    }

    [Fact]
    public void TheHostTellsItsGuestsAndAGuestItRefusesGetsTheMessage()
    {
        var kelvin = NewGame(2)[0];
        Assert.Equal("allowed", Network.ReadFromHost(Advert));
        Plugin.AllowMassOrder.Value = false;
        // The advert follows AllowMassOrder as it changes.
        Assert.Equal("refused", Network.ReadFromHost(Advert));
        (Network.IsHost, Network.IsGuest) = (false, true);
        Plugin.AllowMassOrder.Value = true;   // the guest's own config shows the line
        var log = Host.Logged(() => FlipSwitch(kelvin));
        Assert.False(MassOrder.On);
        Assert.Equal("The host does not allow mass orders: the order goes to this Kelvin only.", HudMessage.Text);
        // As a guest of a refusing host, the flip is undone, shown on the HUD and logged.
        Assert.Contains("Mass order: switch picked from the notepad's order list; refused, the host does not allow mass orders.", log);
        Plugin.MassOrderRefusedText.Value = "No mass orders here";
        Plugin.MessageSeconds.Value = 0f;
        MassOrder.On = true;   // switched on while the host still allowed it
        GiveFromNotepad(kelvin, Robby.OrderType.GatherStones);
        Assert.Equal((1, 0), (Orders(kelvin).Length, Orders(Game.Kelvins[1]).Length));
        // With MessageSeconds at 0 no message is shown, and the order reaches only his own Kelvin.
        Assert.NotEqual("No mass orders here", HudMessage.Text);
        Network.WriteForGuests(Advert, "allowed");
        GiveFromNotepad(kelvin, Robby.OrderType.GatherSticks);
        // Once the host's advert says allowed, the guest's mass order reaches the other Kelvin.
        Assert.Equal(new[] { "RobbyGatherSticks" }, Orders(Game.Kelvins[1]));
        (Network.IsHost, Network.IsGuest) = (false, false);
        Network.WriteForGuests(Advert, "refused");
        // Neither host nor guest, a refused advert refuses nothing.
        Assert.False(HostAdvert.GuestRefused("alone"));
    }
}
