/*
 * Adds this mod's message strings to the game's Localization: the built-in English ones on every
 * language setup, then any from a Translations folder beside the plugin for the selected language,
 * added after English so they override it. Apply hooks the game's language setup with a postfix
 * and also feeds the instance that already exists, so the strings are present whether the language
 * was set up before or after this plugin loaded. Failures are logged as warnings and never thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;

namespace SolvoNo.WaypointTeleportsOdinHorse;

internal static class Translations
{
    internal static void Apply(Harmony harmony)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"),
                postfix: new HarmonyMethod(typeof(Translations), nameof(SetupLanguagePostfix)));
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not hook the game's language setup, messages will show as tokens: " +
                                  exception.Message);
        }

        // The game may have set up its language before this plugin loaded, so add onto the instance
        // that exists now as well.
        if (Localization.m_instance is not null)
        {
            AddWords(Localization.m_instance, Localization.m_instance.GetSelectedLanguage());
        }
    }

    private static void SetupLanguagePostfix(Localization __instance, string language)
    {
        try
        {
            AddWords(__instance, language);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not add translations: " + exception.Message);
        }
    }

    private static void AddWords(Localization localization, string? language)
    {
        // English is added on every language setup, so missing translations fall back to it.
        foreach (var pair in English)
        {
            localization.AddWord(pair.Key, pair.Value);
        }

        // An empty or English language stops after the built-in English words, without looking for
        // a file.
        if (string.IsNullOrEmpty(language) || language == "English")
        {
            return;
        }

        // For the language "German" this is the plugin's folder, then Translations, then
        // German.txt.
        var path = Path.Combine(Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", "Translations"),
            language + ".txt");
        if (!File.Exists(path))
        {
            return;
        }

        foreach (var line in File.ReadAllLines(path))
        {
            var separator = line.IndexOf('=');
            // Skips lines with no '=' or a leading '=' (empty key), and lines whose first
            // non-blank character is '#'.
            if (separator <= 0 || line.TrimStart().StartsWith("#"))
            {
                continue;
            }

            // Only the first '=' splits, so "wtoh_cart_left = A = B" gives the key
            // "wtoh_cart_left" and the value "A = B".
            var key = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            if (key.Length > 0 && value.Length > 0)
            {
                localization.AddWord(key, value);
            }
        }
    }

    private static readonly KeyValuePair<string, string>[] English =
    {
        new("wtoh_cart_left", "Your cart was unhitched and left behind."),
    };
}
