/*
 * Normalises phone numbers around the country code held in Landesvorwahl. Variants builds the set
 * of spellings used for searching, Canonical reduces a number to one national form with a leading
 * 0, and LineMatches looks for any variant in a text line. Variants and Canonical both split the
 * digits into a national core, and both treat fewer than 7 digits as not a number.
 */
using System.Text.RegularExpressions;

namespace Altavel.Kern
{
    /// Umwandeln Rufnummer
    public static partial class PhoneNumber
    {
        /// Schreibweisen einer Rufnummer
        /// raw: Eingangswert
        /// Liste der Variationen (eindeutige Reihenfolge)
        public static IReadOnlyList<string> Variants(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return [];
            }

            // Cuts an '@' and what follows up to whitespace, then keeps only digits for the length
            // and prefix checks.
            var a = AtDomain().Replace(raw, "").Trim();
            var ziffern = NonDigit().Replace(a, "");
            if (ziffern.Length < 7)
            {
                return [];
            }

            HashSet<string> v = new(StringComparer.Ordinal)
            {
                Separators().Replace(a, ""),
            };
            string kern;
            // Example with "+41 44 123 45 67": digits 41441234567 have 11 >= 2 + 9, so the core is
            // 441234567. The length rule keeps a shorter national number that only starts with 41
            // from losing those digits.
            if (ziffern.StartsWith("00" + Landesvorwahl, StringComparison.Ordinal))
            {
                kern = ziffern[(2 + Landesvorwahl.Length)..];
            } else if (ziffern.StartsWith(Landesvorwahl, StringComparison.Ordinal) && ziffern.Length >= Landesvorwahl.Length + 9)
            {
                kern = ziffern[Landesvorwahl.Length..];
            } else if (ziffern.StartsWith("0", StringComparison.Ordinal))
            {
                kern = ziffern[1..];
            } else
            {
                kern = ziffern;
            }

            if (kern.Length >= 7)
            {
                // For that core this adds 0441234567, 41441234567, +41441234567, 0041441234567 and
                // 441234567; the set drops duplicates.
                v.Add("0" + kern);
                v.Add(Landesvorwahl + kern);
                v.Add("+" + Landesvorwahl + kern);
                v.Add("00" + Landesvorwahl + kern);
                v.Add(kern);
            }

            // Keeps only spellings that still hold at least 7 digits.
            return [.. v.Where(s => NonDigit().Replace(s, "").Length >= 7)];
        }

        /// Canonical Notation
        public static string Canonical(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            // Removes a leading service code such as "*31#" before reading digits.
            var t = CarrierPrefix().Replace(raw.Trim(), "");
            var ziffern = NonDigit().Replace(t, "");
            // Runs of leading zeros shrink to two, so 00041... is read as 0041....
            while (ziffern.StartsWith("000", StringComparison.Ordinal))
            {
                ziffern = ziffern[1..];
            }

            if (ziffern.Length < 7)
            {
                // Input too short to be a number comes back trimmed but otherwise unchanged, as
                // does a core shorter than 7 digits.
                return raw.Trim();
            }

            string kern;
            if (ziffern.StartsWith("00" + Landesvorwahl, StringComparison.Ordinal))
            {
                kern = ziffern[(2 + Landesvorwahl.Length)..];
            } else if (ziffern.StartsWith(Landesvorwahl, StringComparison.Ordinal) && ziffern.Length >= Landesvorwahl.Length + 9)
            {
                kern = ziffern[Landesvorwahl.Length..];
            } else if (ziffern.StartsWith("0", StringComparison.Ordinal))
            {
                kern = ziffern[1..];
            } else
            {
                kern = ziffern;
            }

            return kern.Length >= 7 ? "0" + kern : raw.Trim();
        }

        /// Line passt?
        public static bool LineMatches(string line, IReadOnlyList<string> variants)
        {
            if (variants.Count == 0)
            {
                return false;
            }

            // Line and variants lose spaces, dashes, dots, brackets and '+' but keep '/'.
            var n = SeparatorsPlus().Replace(line, "");
            foreach (var v in variants)
            {
                var d = SeparatorsPlus().Replace(v, "");
                if (d.Length == 0)
                {
                    continue;
                }

                // Digit lookarounds stop a short variant from matching inside a longer number;
                // from 12 characters the left guard is dropped, so the variant may also end a
                // longer digit run.
                var g = (d.Length >= 12 ? "" : "(?<!\\d)") + Regex.Escape(d) + "(?!\\d)";
                // Matching the original line too covers numbers whose separators were not among
                // those removed.
                if (Regex.IsMatch(n, g) || Regex.IsMatch(line, g))
                {
                    return true;
                }
            }

            return false;
        }

        [GeneratedRegex(@"@\S+")]
        private static partial Regex AtDomain();

        [GeneratedRegex(@"\D")]
        private static partial Regex NonDigit();
        /// <summary>
        /// Keeps '+' but removes '/', unlike SeparatorsPlus.
        /// </summary>
        [GeneratedRegex(@"[\s\-.()/]")]
        private static partial Regex Separators();
        [GeneratedRegex(@"[\s\-.()+]")]
        private static partial Regex SeparatorsPlus();
        /// <summary>
        /// Anchored at the start: '#' or '*', up to four digits, optional '#'.
        /// </summary>
        [GeneratedRegex(@"^[#*]\d{0,4}#?")]
        private static partial Regex CarrierPrefix();

        /// Landesvorwahl (Standard 41).
        public static string Landesvorwahl { get; set; } = "41";
    }
}
