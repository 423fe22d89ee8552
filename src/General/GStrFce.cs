/*
 * Substring helpers the parser builds on. Markers are found by ordinal search, and a missing
 * marker yields "" unless a_cely asks for the remaining text instead. The mask overloads search
 * one string but cut another at the same indices. SubsSubstr produces such a mask by blanking
 * nested brackets, so CutFromTo on the mask then slices the original text at its outermost pair.
 * The extension classes forward to GStrFce or add small checks on strings, builders, objects and
 * paths.
 */
using System;
using System.Reflection;
using System.Text;

namespace Telvovio.General
{
    /// <summary>
    /// Textové funkce, na které se spoléhá parser. Chybí-li hledaná značka, vrací se "" a příznak
    /// a_cely vrátí místo toho celý zbytek textu. Přetížení s maskou hledají v masce (stejně dlouhé
    /// jako text, např. text.ToUpper()) a text řežou na stejných pozicích.
    /// </summary>
    public static class GStrFce
    {
        public static string CutFrom(string a_text, string a_from, bool a_cely)
        {
            return CutFrom(a_text, a_text, a_from, a_cely);
        }

        public static string CutFrom(string a_text, string a_mask, string a_from, bool a_cely)
        {
            // Positions come from the mask but are applied to a_text, so the two must be equally
            // long. With text 'x=1', mask 'X=1' and a_from '=', the result is '1'.
            int l_pos = a_mask.IndexOf(a_from, StringComparison.Ordinal);
            if (l_pos < 0)
            {
                return a_cely ? a_text : "";
            }
            // Only the first occurrence counts: CutFrom('a=b=c', '=') gives 'b=c'.
            return a_text.Substring(l_pos + a_from.Length);
        }

        public static string CutTo(string a_text, string a_to, bool a_cely)
        {
            int l_pos = a_text.IndexOf(a_to, StringComparison.Ordinal);
            if (l_pos < 0)
            {
                return a_cely ? a_text : "";
            }
            // Returns the text before the first a_to: 'key:val' with ':' gives 'key'. An empty
            // a_to matches at 0 and gives "".
            return a_text.Substring(0, l_pos);
        }

        public static string CutFromTo(string a_text, string a_from, string a_to, bool a_cely)
        {
            return CutFromTo(a_text, a_text, a_from, a_to, a_cely);
        }

        public static string CutFromTo(string a_text, string a_mask, string a_from, string a_to, bool a_cely)
        {
            int l_from = a_mask.IndexOf(a_from, StringComparison.Ordinal);
            if (l_from < 0)
            {
                return a_cely ? a_text : "";
            }
            l_from += a_from.Length;
            // The end marker is searched only after the start marker, so in 'a(b)c(d)' from '(' to
            // ')' the result is 'b'.
            int l_to = a_mask.IndexOf(a_to, l_from, StringComparison.Ordinal);
            if (l_to < 0)
            {
                // With a_cely, a missing end marker returns everything after the start marker, not
                // the whole text as the other misses do.
                return a_cely ? a_text.Substring(l_from) : "";
            }
            return a_text.Substring(l_from, l_to - l_from);
        }

        public static string Left(string a_text, int a_length)
        {
            if (a_length <= 0)
            {
                return "";
            }
            // A zero or negative length gives "", and a length past the end returns the whole text
            // instead of throwing.
            return a_text.Length <= a_length ? a_text : a_text.Substring(0, a_length);
        }

        public static bool IsNumber(string a_text)
        {
            if (string.IsNullOrEmpty(a_text))
            {
                return false;
            }
            // Only one sign is allowed, and a lone sign is not a number. Digits are ASCII only and
            // no length limit applies, so '99999999999' still counts.
            int l_start = (a_text[0] == '-' || a_text[0] == '+') ? 1 : 0;
            if (l_start == a_text.Length)
            {
                return false;
            }
            for (int i = l_start; i < a_text.Length; i++)
            {
                if (a_text[i] < '0' || a_text[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maska textu, ve které jsou závorky vnořené do vnější dvojice nahrazeny mezerou, takže
        /// CutFromTo(maska, "(", ")") najde vnější dvojici.
        /// </summary>
        public static string SubsSubstr(string a_text, string a_from, string a_to)
        {
            // The builder starts as a copy and only same-length replacements are made, so every
            // index in the result matches a_text.
            StringBuilder l_sb = new StringBuilder(a_text);
            int l_hloubka = 0;
            int i = 0;
            while (i < a_text.Length)
            {
                // Trace with '(' and ')': 'f(a(b)c)' becomes 'f(a b c)'. The outer pair keeps its
                // brackets as depth goes 0→1 and 1→0, while the inner pair is blanked at depths
                // 1→2 and 2→1.
                if (string.CompareOrdinal(a_text, i, a_from, 0, a_from.Length) == 0)
                {
                    if (l_hloubka > 0)
                    {
                        l_sb.Remove(i, a_from.Length).Insert(i, new string(' ', a_from.Length));
                    }
                    l_hloubka++;
                    i += a_from.Length;
                }
                else if (l_hloubka > 0 && string.CompareOrdinal(a_text, i, a_to, 0, a_to.Length) == 0)
                {
                    l_hloubka--;
                    if (l_hloubka > 0)
                    {
                        l_sb.Remove(i, a_to.Length).Insert(i, new string(' ', a_to.Length));
                    }
                    i += a_to.Length;
                }
                else
                {
                    i++;
                }
            }
            return l_sb.ToString();
        }
    }

    public static class StringExtensions
    {
        public static string CutFrom(this string a_text, string a_from, bool a_cely = false)
        {
            return GStrFce.CutFrom(a_text, a_from, a_cely);
        }

        public static string CutFrom(this string a_text, string a_mask, string a_from, bool a_cely)
        {
            return GStrFce.CutFrom(a_text, a_mask, a_from, a_cely);
        }

        public static string CutTo(this string a_text, string a_to, bool a_cely)
        {
            return GStrFce.CutTo(a_text, a_to, a_cely);
        }

        public static string CutFromTo(this string a_text, string a_from, string a_to, bool a_cely)
        {
            return GStrFce.CutFromTo(a_text, a_from, a_to, a_cely);
        }

        public static string CutFromTo(this string a_text, string a_mask, string a_from, string a_to, bool a_cely)
        {
            return GStrFce.CutFromTo(a_text, a_mask, a_from, a_to, a_cely);
        }

        public static string SubsSubstr(this string a_text, string a_from, string a_to)
        {
            return GStrFce.SubsSubstr(a_text, a_from, a_to);
        }

        public static string Left(this string a_text, int a_length)
        {
            return GStrFce.Left(a_text, a_length);
        }

        /// <summary>
        /// Ordinal, case-sensitive membership test; a null value matches a null entry.
        /// </summary>
        public static bool In(this string a_value, params string[] a_values)
        {
            foreach (string l_value in a_values)
            {
                if (string.Equals(a_value, l_value, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class StringBuilderExtensions
    {
        public static bool EndsWith(this StringBuilder a_sb, string a_value, StringComparison a_comparison)
        {
            if (a_sb.Length < a_value.Length)
            {
                return false;
            }
            // Copies only the builder's tail, as long as a_value, before comparing.
            return a_sb.ToString(a_sb.Length - a_value.Length, a_value.Length).Equals(a_value, a_comparison);
        }
    }

    public static class ObjectExtensions
    {
        public static Assembly GetAssembly(this object a_obj)
        {
            return a_obj.GetType().Assembly;
        }
    }

    public static class GFileUtils
    {
        public static bool IsValidPathCharacters(string a_path)
        {
            // Rejects null or empty paths as well as any character the platform reports as invalid
            // in a path.
            return !string.IsNullOrEmpty(a_path) && a_path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0;
        }
    }
}
