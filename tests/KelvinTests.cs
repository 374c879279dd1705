using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Sons.Gameplay;
using Sons.Input;
using TirelessKelvin.Logic;
using UnityEngine;
using Xunit;

namespace TirelessKelvin.Tests;

public class KelvinTests : GameTest
{
    [Fact]
    public void LoadWritesEveryOptionMigratesTheOldNotepadDefaultOnceAndPatchesTheGame()
    {
        // Each option must sit in its own section: the regex runs from the section header, with no
        // other header between, to a "## " description, a default line and the key.
        foreach (var option in "General/Enabled Rest/NoRestDuringOrders Rest/WaitForWorkSeconds Rest/NoSitDuringWorkOrders Notepad/TalkAgainSeconds Notepad/AnimationSpeedMultiplier Carry/AmountMultiplier MassOrder/AllowMassOrder MassOrder/RangeMeters MassOrder/HelpOnSameBuild Texts/MassOrderOnText Texts/MassOrderOffText Texts/MassOrderRefusedText Texts/MessageSeconds Debug/FullLogging".Split(' '))
            Assert.Matches($@"\[{option.Split('/')[0]}\][^\[]*\n## .+\n# Default value: .*\n{option.Split('/')[1]} = ", Host.CfgAfterLoad);
        Assert.Contains("# Default value: 5\nWaitForWorkSeconds = 5", Host.CfgAfterLoad);
        // After the old notepad default is migrated the speed reads 1 in the file and in the
        // entry, and a marker file named after the migration records that it ran.
        Assert.Contains("AnimationSpeedMultiplier = 1", Host.CfgAfterLoad);
        Assert.Equal(1f, Host.SpeedAfterLoad);
        Assert.True(File.Exists(Path.Combine(Host.Config, "galteno.sotf.tirelesskelvin.notepadspeed-0.2.1.done")));
        Assert.DoesNotContain("[Error", Host.LogAfterLoad);
        Assert.EndsWith("TirelessKelvin 0.4.3 loaded.", Host.LogAfterLoad.Trim());
        // Every method Harmony has patched, as Type.Method, so each hook below is checked by name.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToList();
        foreach (var method in new[] { "Robby.Start", "Robby.Update", "Robby.BlockTalk", "Robby.ServerGiveOrders", "Robby.ClientSendOrders", "Robby.LocalPlayerGiveOrdersFromTactipad", "Robby.LocalPlayerOpenTactipad", "Robby.LocalPlayerCloseTactipad", "VailActor.ClearActiveAction", "VailActor.TryStartGroup", "RobbyWorldUi.HandlePlayerInput" })
            Assert.Contains(method, patched);
    }

    [Fact]
    public void SelfCheckNamesAFaultOfTheTables()
    {
        // Putting a sit group into IdleGroups makes the tables overlap; the finally puts the old
        // entry back, since the static table is shared with the other tests.
        var idle = Notepad.IdleGroups[0];
        Notepad.IdleGroups[0] = Notepad.SitGroups[0];
        try { Assert.Contains("[Error  :TirelessKelvin] Notepad self-check: RobbySitByFire is in both IdleGroups and SitGroups", Host.Logged(Notepad.SelfCheck)); }
        finally { Notepad.IdleGroups[0] = idle; }
    }

    [Fact]
    public void AfterEachActionOfAWorkOrderHisIdlesAndSitsAreHeld()
    {
        Assert.Contains("(3 of 3 idle groups, 2 of 2 sits, 6 of 6 work orders found)", Host.Logged(() => NewGame(2)));
        var kelvin = Game.Kelvins[0];
        var cd = kelvin._actor._cooldowns;
        var (idle, sit) = (Game.Group("RobbyIdleWander"), Game.Group("RobbySitByFire"));
        kelvin.ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
        EndAction(kelvin._actor);
        // Ending the first action of GatherLogs holds idles for WaitForWorkSeconds (5 by default)
        // and sits for 120 s, both counted from now.
        Assert.Equal((Time.time + 5f, Time.time + 120f), (cd[idle], cd[sit]));
        Assert.False(kelvin._actor.TryStartGroup(idle));
        cd[idle] = Time.time + 50f;   // a later cooldown is kept
        Plugin.NoSitDuringWorkOrders.Value = false;
        Game.Frame(1f);
        EndAction(kelvin._actor);
        // Frame(1) moved time on by 1 s: the idle hold set to +50 reads +49, kept because it was
        // later than +5, and the sit hold from before ticks down to +119 instead of being set
        // again.
        Assert.Equal((Time.time + 49f, Time.time + 119f), (cd[idle], cd[sit]));
        Plugin.WaitForWorkSeconds.Value = 0f;
        Game.Frame(200f);
        EndAction(kelvin._actor);
        Assert.True(kelvin._actor.TryStartGroup(idle));
        // Outside a work order, or with the mod off, a sit held more than 30 s ahead is given back.
        foreach (var off in new System.Action[] { () => kelvin.ServerGiveOrders(Robby.OrderType.Follow, 0, 0, LocalPlayer.Transform), () => Plugin.Enabled.Value = false })
        {
            kelvin.ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
            Plugin.NoSitDuringWorkOrders.Value = true;
            EndAction(kelvin._actor);
            off();
            EndAction(kelvin._actor);
            // The sit hold is cut to now rather than removed.
            Assert.Equal(Time.time, cd[sit]);
        }
    }

    [Fact]
    public void AMissingGroupWarnsAndKeepsTheGamesWayAndANewGameFindsThemAgain()
    {
        Game.Load();
        UnityEngine.Object.Destroy(Game.Group("RobbySitOnBench"));
        // With one sit group destroyed before the spawn only 1 of 2 is found; NewGame rebuilds the
        // groups so both are found again.
        Assert.Contains("[Warning:TirelessKelvin] Kelvin between tasks of a work order: only 3 of 3 idle groups, 1 of 2 sits", Host.Logged(() => Game.SpawnKelvin(new Vector3())));
        Assert.Contains("2 of 2 sits", Host.Logged(() => NewGame(1)));
    }

    [Fact]
    public void StandingStillWithHisIdlesHeldWarnsOncePerPause()
    {
        var actor = NewGame(1)[0]._actor;
        Game.Kelvins[0].ServerGiveOrders(Robby.OrderType.GatherLogs, 0, 0, LocalPlayer.Transform);
        EndAction(actor);
        foreach (var g in Notepad.IdleGroups) actor._cooldowns[Game.Group(g)] = Time.time + 500f;   // held with no action
        Game.Frame(36f);
        // Two ends of action within the same 36 s pause must give one warning, not two.
        var log = Host.Logged(() => { actor.ClearActiveAction(); actor.ClearActiveAction(); });
        Assert.Single(Regex.Matches(log, @"stood still 36 s during RobbyGatherLogs"));
    }

    [Fact]
    public void HeDoesNotSitDownToRestDuringAWorkOrder()
    {
        var kelvin = NewGame(1)[0];
        var rest = Game.Group("RobbyRest");
        bool Rests(Robby.OrderType order)
        {
            kelvin.ServerGiveOrders(order, 0, 0, LocalPlayer.Transform);
            return kelvin._actor.TryStartGroup(rest);
        }
        // Rest is refused under GatherLogs and allowed under TakeABreak and Follow, and under
        // GatherLogs too once NoRestDuringOrders is off.
        Assert.False(Rests(Robby.OrderType.GatherLogs));
        Assert.True(Rests(Robby.OrderType.TakeABreak));
        Assert.True(Rests(Robby.OrderType.Follow));
        Plugin.NoRestDuringOrders.Value = false;
        Assert.True(Rests(Robby.OrderType.GatherLogs));
        Plugin.NoRestDuringOrders.Value = true;   // live: he gets up
        Assert.Null(kelvin._actor._activeGroup);
    }

    [Fact]
    public void OrderLogWritesItsLinesAndEachActionOnlyWithFullLogging()
    {
        var log = Host.Logged(() => NewGame(2));
        Assert.Contains("Kelvin (id 1): no rest during orders; between the tasks of a work order waits up to 5 s for the next one, sits held.", log);
        Assert.Contains("Kelvin (id 2): ", log);
        var actor = Game.Kelvins[0]._actor;
        log = Host.Logged(() =>
        {
            Game.Kelvins[0].ServerGiveOrders(Robby.OrderType.GatherSticks, 0, 0, LocalPlayer.Transform);
            EndAction(actor);
            actor.TryStartGroup(Game.Group("RobbyIdleStand"));
            actor.TryStartGroup(Game.Group("RobbySitOnBench"));
        });
        Assert.Contains("Kelvin (id 1) has a new order: GatherSticks.", log);
        // Trying an idle while he waits between tasks logs the wait once, as the first wait of
        // this game.
        Assert.Single(Regex.Matches(log, @"Kelvin \(id 1\) waits for his next task of RobbyGatherSticks instead of RobbyIdleStand, up to 5 s \(first wait of this game\)"));
        Assert.DoesNotContain("starts", log);
        Plugin.FullLogging.Value = true;
        // Ending the action starts RobbyGather, which FullLogging now logs.
        Assert.Contains("Kelvin (id 1) starts RobbyGather.", Host.Logged(() => EndAction(actor)));
    }

    [Fact]
    public void NotepadAnimationsPlayAtTheMultiplierWhileUp()
    {
        var kelvin = NewGame(1)[0];
        var (mine, pad, player) = (kelvin._animator, kelvin._tactiPad._animator, LocalPlayer.Animator);
        Plugin.NotepadSpeed.Value = 2f;
        kelvin.LocalPlayerOpenTactipad();
        Game.Frame(0.1f);
        Assert.Equal((2f, 2f, 2f), (mine.speed, pad.speed, player.speed));
        Plugin.NotepadSpeed.Value = 3f;   // mid-animation, from the speed before
        Game.Frame(0.1f);
        Assert.Equal((3f, 3f, 3f), (mine.speed, pad.speed, player.speed));
        Press(kelvin, InputSystem.Actions.Horizontal, 1f);   // an order: he reads it at x3
        var read = Time.time;
        while (kelvin._tactiPad._closing) Game.Frame(0.1f);
        // His reading takes 6.5 s at speed 1; at x3 that is about 2.17 s, which 0.1 s frames put
        // between 2.1 and 2.4.
        Assert.InRange(Time.time - read, 2.1f, 2.4f);
        Game.Frame(0.1f);
        Assert.Equal((1f, 1f, 1f), (mine.speed, pad.speed, player.speed));
        mine.CrossFade("Base Layer.Idling.RobbyPad.HoldOut", 0);   // a transition: the destination decides
        Game.Frame(0.1f);
        // Crossfading into a notepad state brings the multiplier back even with the notepad down.
        Assert.Equal(3f, mine.speed);
        foreach (var off in new System.Action[] { () => Plugin.NotepadSpeed.Value = 0f, () => Plugin.Enabled.Value = false })
        {
            off();
            Game.Frame(0.1f);
            Assert.Equal(1f, mine.speed);
        }
    }

    [Fact]
    public void WithoutThePlayersNotepadLayerKelvinAndTheNotepadAreStillSpedUp()
    {
        var kelvin = NewGame(1)[0];
        LocalPlayer.Animator = new Animator("Base Layer");
        Plugin.NotepadSpeed.Value = 2f;
        kelvin.LocalPlayerOpenTactipad();
        var log = Host.Logged(() => { Game.Frame(0.1f); Game.Frame(0.1f); });
        Assert.Single(Regex.Matches(log, "Warning:TirelessKelvin] Notepad: the player's layer fullBodyActions was not found"));
        // Two frames give one warning; Kelvin and the notepad still run at 2 while the player
        // stays at 1.
        Assert.Equal((2f, 2f, 1f), (kelvin._animator.speed, kelvin._tactiPad._animator.speed, LocalPlayer.Animator.speed));
    }

    [Fact]
    public void HeCanBeTalkedToAgainAfterTalkAgainSecondsNeverLaterThanTheGame()
    {
        var kelvin = NewGame(1)[0];
        // Checks that he is still blocked the first time after the order or close and free the
        // second time after it.
        void Check(float before, float after, bool order)
        {
            kelvin.LocalPlayerOpenTactipad();
            if (order) Press(kelvin, InputSystem.Actions.Horizontal, 1f);
            else kelvin.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingWithoutOrder);
            Game.Frame(before);
            Assert.False(kelvin.CanTalk);
            Game.Frame(after - before);
            Assert.True(kelvin.CanTalk);
        }
        // By default he is free between 0.4 and 0.6 s, with or without an order.
        Check(0.4f, 0.6f, true);
        Check(0.4f, 0.6f, false);
        Plugin.TalkAgainSeconds.Value = 20f;
        // A TalkAgainSeconds of 20 is capped by the game's own 10 s after an order.
        Check(9.9f, 10.1f, true);
        Plugin.TalkAgainSeconds.Value = 1f;
        Plugin.Enabled.Value = false;
        // With the mod off, the game's 2 s after a close without an order applies, whatever
        // TalkAgainSeconds says.
        Check(1.9f, 2.1f, false);
    }

    [Fact]
    public void EachKelvinCarriesTheGamesAmountTimesTheMultiplier()
    {
        var kelvin = NewGame(1)[0];
        int[] Amounts(Robby r) => r._carryTypes.Select(t => t._maxAmount).ToArray();
        Assert.Equal(new[] { 2, 5, 5, 2, 5, 5, 5, 1, 1 }, Amounts(kelvin));
        Plugin.CarryMultiplier.Value = 2.5f;
        // At x2.5: 2 gives 5, 5 gives 12.5 and rounds to 13, and 1 gives 2.5 and rounds to 3.
        Assert.Equal(new[] { 5, 13, 13, 5, 13, 13, 13, 3, 3 }, Amounts(kelvin));
        var logs = kelvin.PickUp("Log", 40);
        Assert.Equal(5, logs.Count);
        // The step between the first two spots equals the step between the fourth and fifth, to
        // six decimals.
        Assert.Equal(0f, ((logs[1] - logs[0]) - (logs[4] - logs[3])).sqrMagnitude, 6);
        // Every fish taken hangs at the same single spot.
        Assert.All(kelvin.PickUp("Fish", 40), spot => Assert.Equal(kelvin.PickUp("Fish", 1)[0], spot));
        Assert.Equal(13, Game.SpawnKelvin(new Vector3())._carryTypes[1]._maxAmount);
        var log = Host.Logged(() => Plugin.CarryMultiplier.Value = 300f);
        Assert.Contains("[Warning:TirelessKelvin] Carry: 5 Stick x300 is over 1000 items in one trip; refused", log);
        // x300 gives 2 x 300 = 600, allowed, but 5 x 300 = 1500 is over 1000, so that type keeps
        // the game's 5.
        Assert.Equal((600, 5), (kelvin._carryTypes[0]._maxAmount, kelvin._carryTypes[1]._maxAmount));
        Plugin.Enabled.Value = false;
        Assert.Equal(new[] { 2, 5, 5, 2, 5, 5, 5, 1, 1 }, Amounts(Game.Kelvins[1]));
    }

    [Fact]
    public void TheCarryRuleRoundsNeverGoesBelowTheGameAndRefusesOverAThousand()
    {
        // 2 x 1.25 = 2.5 rounds up to 3, 1 x 1.4 = 1.4 rounds to 1, and a negative multiplier
        // keeps the game's 5.
        Assert.Equal(3, Carry.Amount(2, 1.25f, out _));
        Assert.Equal(1, Carry.Amount(1, 1.4f, out _));
        Assert.Equal(5, Carry.Amount(5, 1f, out _));
        Assert.Equal(5, Carry.Amount(5, -2f, out _));
        // 2 x 500 = 1000 is allowed exactly; 2 x 501 = 1002 is refused, returning the game's 2 and
        // setting the out flag.
        Assert.Equal(1000, Carry.Amount(2, 500f, out var refused));
        Assert.Equal((2, false), (Carry.Amount(2, 501f, out var over), refused));
        Assert.True(over);
        var one = new Vector3(1f, 2f, 3f);
        Assert.All(Carry.Spots(new[] { one }, 4), spot => Assert.Equal(one, spot));
        Assert.Empty(Carry.Spots(new Vector3[0], 4));
    }
}
