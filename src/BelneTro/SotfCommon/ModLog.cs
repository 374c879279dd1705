using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon;

// Shared logging helper: one small interface, two levels, decided by the mod's full-logging option.

internal static class ModLog
{
    private static ManualLogSource _log;
    private static ConfigEntry<bool> _full;

    /// <summary>
    /// Call before any other member: Full, Trace and Changed read _full, and Trace and Once write
    /// to _log, all with no null check.
    /// </summary>
    internal static void Init(ManualLogSource log, ConfigEntry<bool> full)
    {
        _log = log;
        _full = full;
    }

    // True when the mod's full-logging option is on.
    internal static bool Full => _full.Value;

    // Writes the message on the BepInEx log at Info level when full logging is on, nothing otherwise.
    internal static void Trace(string message)
    {
        if (_full.Value) _log.LogInfo(message);
    }

    // True only with full logging on and the state different from the last one recorded for this id and key.
    internal static bool Changed(int id, string what, int state)
    {
        if (!_full.Value) return false;
        // The first call for an id and key always counts as a change and records its state.
        if (_state.TryGetValue((id, what), out var last) && last == state) return false;
        _state[(id, what)] = state;
        return true;
    }

    // Logs a message once on the BepInEx log at the given level, whatever the full-logging option.
    internal static void Once(string key, string message, LogLevel level = LogLevel.Info)
    {
        // A key already added logs nothing, even with a different message.
        if (_once.Add(key)) _log.Log(level, message);
    }

    // Keys already logged: Once writes a given message at most once.
    private static readonly HashSet<string> _once = new();
    // Changed keeps here the last state it recorded, per id and key.
    private static readonly Dictionary<(int, string), int> _state = new();
}
