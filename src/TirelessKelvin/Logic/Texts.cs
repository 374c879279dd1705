/*
 * Gives the mod's own switch-line and refusal texts in the game's language, and logs any gap in
 * its tables. Get tries the full locale code, then the part before the first '-', then English,
 * and last the key itself, so it always returns a string. SelfCheck enumerates the lazily built
 * faults inside a try, so a broken table shows in the log instead of stopping the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TirelessKelvin.Logic;

// The mod's own texts, by the game's locale code; English for any other language, or a text a language lacks.
internal static class Texts
{
    private static readonly Dictionary<string, Dictionary<string, string>> Languages = new()
    {
        ["en"] = new() { ["SwitchOn"] = "All Kelvins: on", ["SwitchOff"] = "All Kelvins: off", ["Refused"] = "The host does not allow mass orders: the order goes to this Kelvin only." },
        ["de"] = new() { ["SwitchOn"] = "Alle Kelvins: an", ["SwitchOff"] = "Alle Kelvins: aus", ["Refused"] = "Der Host erlaubt keine Sammelbefehle: der Befehl geht nur an diesen Kelvin." },
        ["fr"] = new() { ["SwitchOn"] = "Tous les Kelvin : oui", ["SwitchOff"] = "Tous les Kelvin : non", ["Refused"] = "L'hôte n'autorise pas les ordres groupés : l'ordre va à ce Kelvin seulement." },
        ["es"] = new() { ["SwitchOn"] = "Todos los Kelvin: sí", ["SwitchOff"] = "Todos los Kelvin: no", ["Refused"] = "El anfitrión no permite órdenes en grupo: la orden va solo a este Kelvin." },
        ["ru"] = new() { ["SwitchOn"] = "Все Кельвины: вкл", ["SwitchOff"] = "Все Кельвины: выкл", ["Refused"] = "Хост не разрешает общие приказы: приказ получит только этот Кельвин." },
    };

    // A locale code such as "de" or "de-AT" takes its language's text.
    internal static string Get(string localeCode, string key)
    {
        var code = localeCode ?? "en";
        // "de-AT" misses and falls back to "de"; "xx" misses both and leaves texts null, so
        // English answers.
        if (!Languages.TryGetValue(code, out var texts)) Languages.TryGetValue(code.Split('-')[0], out texts);
        if (texts != null && texts.TryGetValue(key, out var text)) return text;
        return Languages["en"].TryGetValue(key, out text) ? text : key;
    }

    // Logs each fault of the tables as an error; never throws.
    internal static void SelfCheck()
    {
        try
        {
            foreach (var fault in Faults()) Plugin.Logger.LogError($"Texts self-check: {fault}.");
        }
        catch (Exception e) { Plugin.Logger.LogError($"Texts self-check failed: {e.Message}"); }
    }

    private static IEnumerable<string> Faults()
    {
        if (!Languages.TryGetValue("en", out var english)) { yield return "no English texts"; yield break; }
        foreach (var (code, texts) in Languages)
        {
            // A key counts as missing when it is absent or only whitespace, and every language is
            // checked against the English keys, so a key English lacks is never checked.
            foreach (var key in english.Keys.Where(k => !texts.TryGetValue(k, out var t) || string.IsNullOrWhiteSpace(t))) yield return $"{code} lacks {key}";
            // Equal on and off texts would hide which way the switch stands.
            if (texts.TryGetValue("SwitchOn", out var on) && texts.TryGetValue("SwitchOff", out var off) && on == off) yield return $"{code} shows the same text on and off";
        }
    }
}
