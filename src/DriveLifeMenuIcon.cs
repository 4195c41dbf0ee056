/*
 * Chooses between Russian and English text based on the game's current locale, and holds a fixed
 * resource key for the menu icon. DriveText.L reads the locale again on every call, so nothing is
 * cached and a locale change applies to the next string.
 */
using System;
using Sims3.SimIFace;

namespace VelvaLia.DriveLife
{
    internal static class DriveText
    {
        internal static bool IsRussianLocale(string locale)
        {
            if (string.IsNullOrEmpty(locale))
                return false;

            string normalized = locale.Trim();
            if (string.Equals(normalized, "Russian", StringComparison.OrdinalIgnoreCase))
                return true;
            // Besides the full word "Russian", only a code starting with "ru" matches, and it must
            // be exactly two letters or followed by '-' or '_': "ru-RU" and "RU" pass, while "rus"
            // and "r" fail.
            if (normalized.Length < 2 || string.Compare(normalized, 0, "ru", 0, 2, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            return normalized.Length == 2 || normalized[2] == '-' || normalized[2] == '_';
        }

        internal static bool IsRussian
        {
            get
            {
                try
                {
                    return IsRussianLocale(StringTable.GetLocale());
                }
                catch (ResetException)
                {
                    // The reset exception is rethrown so a script reset is not swallowed, while
                    // any other failure to read the locale falls back to English.
                    throw;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static string L(string russian, string english)
        {
            return IsRussian ? russian : english;
        }
    }

    internal static class DriveLifeMenuIcon
    {
        internal static readonly ResourceKey Key = new ResourceKey(
            12942440765433762090UL,
            796721156u,
            0u);
    }
}
