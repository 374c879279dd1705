// Stand-in for the game (Sons.*): Kelvin (Robby) with his AI actor, cooldowns, work orders and targets, his notepad
// and its order list, what he carries, the player's input, the multiplayer session and an on-screen message. It does
// plainly what the game does where the plug-in reads or changes it, and nothing more; the host moves time by frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Gui;
using Sons.Input;
using Sons.Multiplayer;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Sons.Ai.Vail
{
    public enum VailActorTypeId { Robby }

    // A group of actions of the AI (an idle, a sit, a rest...), with a cooldown per actor.
    public class Group : Object { public Group(string name) : base(name) { } }

    // What an order puts on Kelvin's AI while it lasts.
    public class VailControllerOverride : Object { public VailControllerOverride(string name) : base(name) { } }

    public interface IStimuli { IntPtr Pointer { get; } }

    // A target the AI can go for; its class says what it is.
    public class Stimuli : Component, IStimuli { }
    public class TreeStimuli : Stimuli { }
    public class BuildSiteStimuli : Stimuli { }
    public class FireStimuli : Stimuli { }

    public class ActiveStimuliInfo
    {
        public bool _active;
        public IStimuli _stimuli;
    }

    public class VailActor : MonoBehaviour
    {
        public VailActorTypeId TypeId;
        public int UniqueId;
        public Group _activeGroup;
        public Il2CppSystem.Collections.Generic.Dictionary<Group, float> _cooldowns = new();
        public Il2CppSystem.Collections.Generic.List<VailControllerOverride> _overrideControllers = new();
        public ActiveStimuliInfo _activeStimuli = new();

        // Starts an action of the group, unless the group's cooldown runs past now.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartGroup(Group group)
        {
            if (_cooldowns.TryGetValue(group, out var until) && until > Time.time) return false;
            _activeGroup = group;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearActiveAction() => _activeGroup = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidStimuli(IStimuli stimuli) => stimuli is Object target && target != null;

        // Goes for the target when it is valid for him.
        public bool TakeStimuli(IStimuli stimuli)
        {
            if (!IsValidStimuli(stimuli)) return false;
            _activeStimuli._active = true;
            _activeStimuli._stimuli = stimuli;
            return true;
        }
    }
}

namespace Sons.Gameplay
{
    // One kind of item Kelvin carries: how many in one trip and the spots on him where they hang.
    public class RobbyCarryType : Object
    {
        public RobbyCarryType(string name, int amount, int spots) : base(name)
        {
            _maxAmount = amount;
            for (var i = 0; i < spots; i++) _holdPositions.Add(new Vector3(0.2f, 1f + 0.15f * i, -0.3f));
        }
        public int _maxAmount;
        public Il2CppSystem.Collections.Generic.List<Vector3> _holdPositions = new();
    }

    public static class LocalPlayer
    {
        public static Transform Transform;
        public static Animator Animator;
    }

    public class Robby : MonoBehaviour
    {
        public enum PadState { Closed, LocalPlayerTactipadOpen, LocalPlayerTactipadClosingToHandle, LocalPlayerTactipadClosingHandling, LocalPlayerTactipadClosingWithoutOrder }
        public enum OrderType { Follow, Stay, TakeABreak, GatherLogs, GatherSticks, GatherStones, Build, ClearArea, Repair }

        private const string Idle = "Base Layer.Idling.Idle";
        public VailActor _actor = new() { TypeId = VailActorTypeId.Robby, name = "Robby" };
        public RobbyWorldUi _tactiPad;
        public PadState _localPadState;
        public Animator _animator = new("Base Layer");
        public Il2CppSystem.Collections.Generic.List<RobbyCarryType> _carryTypes = new();
        private float _talkBlockedUntil;
        private float _readLeft;   // seconds of his reading animation left, at speed 1

        public Robby(int id)
        {
            name = "Robby";
            _actor.UniqueId = id;
            _tactiPad = new RobbyWorldUi(this);
            foreach (var (kind, amount, spots) in new[] { ("Log", 2, 2), ("Stick", 5, 5), ("Rock", 5, 5), ("Stone", 2, 2), ("Arrow", 5, 5), ("Berry", 5, 5), ("Spear", 5, 5), ("Fish", 1, 1), ("Radio", 1, 1) })
                _carryTypes.Add(new RobbyCarryType(kind, amount, spots));
        }

        public bool CanTalk => Time.time >= _talkBlockedUntil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => _animator.Play(Idle, 0);

        // Each frame: once his reading animation has played, the notepad is put away.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!_tactiPad._closing || (_readLeft -= Time.deltaTime * _animator.speed) > 0f) return;
            _tactiPad._closing = false;
            _localPadState = PadState.Closed;
            _animator.Play(Idle, 0);
            _tactiPad._animator.Play("Base Layer.Closed", 0);
            PlayerPlay("fullBodyActions.Empty");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LocalPlayerOpenTactipad()
        {
            if (_localPadState == PadState.LocalPlayerTactipadOpen) return;
            _localPadState = PadState.LocalPlayerTactipadOpen;
            _tactiPad.Open(Enum.GetValues<OrderType>().Select(o => ((int)o, o.ToString())));
            _animator.Play("Base Layer.Idling.RobbyPad.HoldOut", 0);
            _tactiPad._animator.Play("Base Layer.Write", 0);
            PlayerPlay("fullBodyActions.RobbyInteractions.Write");
        }

        // Closing with an order hands it to him (the game then waits 10 s before he can be talked to again), closing
        // without one waits 2 s.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LocalPlayerCloseTactipad(PadState newPadState)
        {
            var order = newPadState is PadState.LocalPlayerTactipadClosingToHandle or PadState.LocalPlayerTactipadClosingHandling;
            _localPadState = newPadState;
            _tactiPad._closing = true;
            _readLeft = order ? 6.5f : 0f;
            _animator.Play(order ? "Base Layer.Idling.RobbyPad.Read" : Idle, 0);
            _tactiPad._animator.Play("Base Layer.Close", 0);
            PlayerPlay("fullBodyActions.RobbyInteractions.HandBack");
            if (order) LocalPlayerGiveOrdersFromTactipad();
            BlockTalk(order ? 10f : 2f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LocalPlayerGiveOrdersFromTactipad()
        {
            var order = (OrderType)_tactiPad.GetSelection(0);
            if (Network.IsGuest) ClientSendOrders(order, 0, 0);
            else ServerGiveOrders(order, 0, 0, LocalPlayer.Transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerGiveOrders(OrderType orderType, int subOrderType, int subOrderType2, Transform fromPlayer) => TakeOrder(orderType);

        // A guest's order goes to the host, which gives it; in one process it is given at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSendOrders(OrderType orderType, int subOrderType, int subOrderType2) => TakeOrder(orderType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BlockTalk(float seconds) => _talkBlockedUntil = Time.time + seconds;

        // Takes up to his amount of the kind; returns where each item taken hangs on him.
        public List<Vector3> PickUp(string kind, int available)
        {
            var type = _carryTypes.First(t => t.name == kind);
            var spots = type._holdPositions;
            return Enumerable.Range(0, Math.Min(available, type._maxAmount)).Select(i => spots[Math.Min(i, spots.Count - 1)]).ToList();
        }

        private void TakeOrder(OrderType order)
        {
            _actor._overrideControllers.Clear();
            _actor._overrideControllers.Add(Game.Orders[order]);
        }

        private static void PlayerPlay(string state)
        {
            var layer = LocalPlayer.Animator.GetLayerIndex("fullBodyActions");
            if (layer >= 0) LocalPlayer.Animator.Play(state, layer);
        }
    }

    // Loading a game: the assets Kelvin's AI reads, by the game's names, the local player, and the Kelvins.
    public static class Game
    {
        public static readonly Dictionary<Robby.OrderType, VailControllerOverride> Orders = new();
        public static readonly List<Robby> Kelvins = new();

        public static void Load()
        {
            foreach (var o in Object.All.ToList()) Object.Destroy(o);
            Orders.Clear();
            Kelvins.Clear();
            Time.timeSinceLevelLoad = 0f;
            foreach (var name in new[] { "RobbyIdleWander", "RobbyIdleGoToPlayer", "RobbyIdleStand", "RobbySitByFire", "RobbySitOnBench", "RobbyRest", "RobbyGather" })
                _ = new Group(name);
            foreach (var order in Enum.GetValues<Robby.OrderType>()) Orders[order] = new VailControllerOverride("Robby" + order);
            LocalPlayer.Transform = new Transform();
            LocalPlayer.Animator = new Animator("Base Layer", "fullBodyActions");
        }

        public static Group Group(string name) => Object.All.OfType<Group>().First(g => g.name == name);

        public static Robby SpawnKelvin(Vector3 at)
        {
            var robby = new Robby(Kelvins.Count + 1);
            robby._actor.transform.position = at;
            Kelvins.Add(robby);
            robby.Start();
            return robby;
        }

        // One frame of the given length: the clock moves on and every Kelvin updates.
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.timeSinceLevelLoad += seconds;
            foreach (var robby in Kelvins) robby.Update();
        }
    }
}

namespace Sons.Gui
{
    public class TextCarousel : Component
    {
        public Il2CppSystem.Collections.Generic.List<TextMeshProUGUI> _optionsList = new();
        public Il2CppSystem.Collections.Generic.List<int> _optionIdList = new();
        public Il2CppSystem.Collections.Generic.List<TextMeshProUGUI> _displayList = new();
        public TextMeshProUGUI _lastOption = new();   // the wrap copy: the last entry, shown above the first one
        public int _currentTarget;
        public float _currentScroll;
        public int _lastScrollStart;
    }

    // Kelvin's notepad: its order list (carousel 0); up and down move through it with wrap, right confirms.
    public class RobbyWorldUi : MonoBehaviour
    {
        private readonly Robby _robby;
        private readonly TextCarousel _orders = new();
        public int _selectedCarousel;
        public bool _closing;
        public float _lastNextPressTime = -1f;
        public Animator _animator = new("Base Layer");

        public RobbyWorldUi(Robby robby) => _robby = robby;

        internal void Open(IEnumerable<(int id, string text)> orders)
        {
            _closing = false;
            _lastNextPressTime = -1f;
            _orders._optionsList.Clear();
            _orders._optionIdList.Clear();
            _orders._currentTarget = 0;
            foreach (var (id, text) in orders) AddMenuItem(0, id, text, -1);
            UpdateVisuals();
        }

        // Adds an entry at the index, or last for -1.
        public void AddMenuItem(int carousel, int id, string text, int index)
        {
            var at = index < 0 ? _orders._optionsList.Count : index;
            _orders._optionsList.Insert(at, new TextMeshProUGUI { text = text });
            _orders._optionIdList.Insert(at, id);
        }

        public void UpdateVisuals()
        {
            _orders._displayList.Clear();
            foreach (var option in _orders._optionsList) _orders._displayList.Add(new TextMeshProUGUI { text = option.text });
            _orders._lastOption.text = _orders._optionsList[^1].text;
        }

        public TextCarousel SelectedCarousel() => _orders;
        public int GetSelection(int carousel) => _orders._optionIdList[_orders._currentTarget];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandlePlayerInput()
        {
            if (_closing) return;
            var vertical = InputSystem.GetAxis(InputSystem.Actions.Vertical);
            if (Math.Abs(vertical) > 0.5f)
            {
                var n = _orders._optionsList.Count;
                _orders._currentTarget = (_orders._currentTarget + (vertical > 0f ? n - 1 : 1)) % n;
                _orders._currentScroll = _orders._lastScrollStart = _orders._currentTarget;
            }
            if (InputSystem.GetAxis(InputSystem.Actions.Horizontal) <= 0.5f) _lastNextPressTime = -1f;
            else if (_lastNextPressTime < 0f)
            {
                _lastNextPressTime = Time.timeSinceLevelLoad;
                _robby.LocalPlayerCloseTactipad(Robby.PadState.LocalPlayerTactipadClosingToHandle);
            }
        }
    }

    // A message shown on the player's screen for some seconds.
    public static class HudMessage
    {
        public static string Text { get; private set; }
        public static void Show(string text, float seconds)
        {
            Text = text;
            Console.WriteLine($"[Screen ] {text} ({seconds:0.#} s)");
        }
    }
}

namespace Sons.Input
{
    public static class InputSystem
    {
        public enum Actions { Horizontal, Vertical }
        private static readonly Dictionary<Actions, float> Axes = new();
        public static float GetAxis(Actions action) => Axes.TryGetValue(action, out var value) ? value : 0f;
        // The player's stick, as the host reads it: -1 to 1 (up and right positive).
        public static void SetAxis(Actions action, float value) => Axes[action] = value;
    }
}

namespace Sons.Multiplayer
{
    // This machine is the host, a guest or alone (neither); what the host writes for its guests, a guest reads
    // (in one process, the same table).
    public static class Network
    {
        public static bool IsHost { get; set; }
        public static bool IsGuest { get; set; }
        private static readonly Dictionary<string, string> ForGuests = new();
        public static void WriteForGuests(string key, string value) => ForGuests[key] = value;
        public static string ReadFromHost(string key) => ForGuests.TryGetValue(key, out var value) ? value : null;
    }
}
