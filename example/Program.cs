// The host's part and no more. The loader's: the config folder BepInEx/config under the folder this runs in, the
// plug-in created with its config file, Load. The game's (the stand-in in stubs/): one short session as host with two
// Kelvins. Options come from BepInEx/config/galteno.sotf.tirelesskelvin.cfg, written at the first run: edit it and
// run again.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Input;
using Sons.Multiplayer;
using UnityEngine;

// The plug-in's base constructor opens its .cfg under Paths.ConfigPath, so the folder is set and
// created before the plug-in exists.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);
new TirelessKelvin.Plugin().Load();

Network.IsHost = true;
Game.Load();
var kelvin = Game.SpawnKelvin(new Vector3(0f, 0f, 5f));
var other = Game.SpawnKelvin(new Vector3(12f, 0f, 5f));
var list = kelvin._tactiPad.SelectedCarousel();

Console.WriteLine("\n== The notepad up");
kelvin.LocalPlayerOpenTactipad();
Game.Frame(0.1f);
Console.WriteLine($"Order list: {string.Join(" | ", list._optionsList.Select(o => o.text))}; above the first: {list._lastOption.text}");
Console.WriteLine($"Animation speeds: Kelvin {kelvin._animator.speed}, notepad {kelvin._tactiPad._animator.speed}, you {LocalPlayer.Animator.speed}");
// From the first order, up wraps past the switch line at the end to the game's last order; down
// then lands on the switch line.
Press(InputSystem.Actions.Vertical, 1f);
Console.WriteLine($"Up from the first order: {list._optionsList[list._currentTarget].text}");
Press(InputSystem.Actions.Vertical, -1f);
Console.WriteLine($"Down: {list._optionsList[list._currentTarget].text}");
// An id outside Robby.OrderType marks the switch line; right on it turns mass orders on and keeps
// the notepad open.
if (!Enum.IsDefined((Robby.OrderType)list._optionIdList[list._currentTarget]))
{
    Press(InputSystem.Actions.Horizontal, 1f);
    Console.WriteLine($"Right on it: {list._optionsList[list._currentTarget].text}");
}
while (list._optionIdList[list._currentTarget] != (int)Robby.OrderType.GatherLogs) Press(InputSystem.Actions.Vertical, 1f);
// Right gives the selected order, to both Kelvins with the switch on; the next line prints each
// one's order groups.
Press(InputSystem.Actions.Horizontal, 1f);
var given = Time.time;
foreach (var k in Game.Kelvins) Console.WriteLine($"Kelvin {k._actor.UniqueId}'s orders: {string.Join(", ", k._actor._overrideControllers.Select(o => o.name))}");
while (!kelvin.CanTalk || kelvin._tactiPad._closing) Game.Frame(0.1f);
Console.WriteLine($"Kelvin read the order and can be talked to again after {Time.time - given:0.0} s (game: 6.5 s reading, 10 s wait).");

Console.WriteLine("\n== A work order: one action ends");
var actor = kelvin._actor;
// Starting a work group and then ending its action is the point where the mod holds his idle and
// sit groups.
actor.TryStartGroup(Game.Group("RobbyGather"));
Game.Frame(1f);
actor.ClearActiveAction();
foreach (var name in new[] { "RobbyIdleWander", "RobbySitByFire", "RobbyRest" })
{
    var group = Game.Group(name);
    // A group is held while _cooldowns has an end time for it; that time minus now is what is
    // left.
    var held = actor._cooldowns.TryGetValue(group, out var until) ? $"held {until - Time.time:0.#} s" : "not held";
    Console.WriteLine($"{name}: {held}, {(actor.TryStartGroup(group) ? "started" : "refused")}");
    actor.ClearActiveAction();
}

Console.WriteLine("\n== Targets during the mass order");
var tree = new TreeStimuli { name = "tree" };
var site = new BuildSiteStimuli { name = "build site" };
foreach (IStimuli target in new IStimuli[] { tree, site })
{
    // Kelvin 2 takes each target first; whether Kelvin 1 takes it too depends on its kind, the
    // mass order and the distance against the range option.
    other._actor.TakeStimuli(target);
    Console.WriteLine($"Kelvin 2 holds the {target}; Kelvin 1 ({Math.Sqrt((other._actor.transform.position - actor.transform.position).sqrMagnitude):0} m away) {(actor.TakeStimuli(target) ? "takes it too" : "leaves it to him")}");
}

Console.WriteLine("\n== A pickup");
foreach (var kind in new[] { "Log", "Fish" })
{
    // One hang spot comes back per item taken, so the count shows the carry cap out of 40.
    var spots = kelvin.PickUp(kind, 40);
    Console.WriteLine($"Kelvin picks up {spots.Count} {kind} of 40, hung at {string.Join(" ", spots.Take(6))}{(spots.Count > 6 ? " ..." : "")}");
}

Console.WriteLine("\n== The notepad put away without an order");
kelvin.LocalPlayerOpenTactipad();
kelvin.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingWithoutOrder);
var away = Time.time;
while (!kelvin.CanTalk) Game.Frame(0.1f);
Console.WriteLine($"Kelvin can be talked to again after {Time.time - away:0.0} s (game: 2 s).");

// One push of the stick for one frame, then let go.
void Press(InputSystem.Actions axis, float value)
{
    InputSystem.SetAxis(axis, value);
    kelvin._tactiPad.HandlePlayerInput();
    InputSystem.SetAxis(axis, 0f);
    kelvin._tactiPad.HandlePlayerInput();
}
