/*
 * Checks and splits an application revision of four dot-separated non-negative integers. The
 * constructor rejects bad text through IsValidRevize, keeps the trimmed text and lets the
 * properties slice its parts. GGdtContextData carries such a revision only as raw text.
 */
using System;

namespace Telvovio.General
{
    /// <summary>
    /// Revize aplikace: čtyři nezáporná celá čísla oddělená tečkou, jako verze sestavení (1.2.3.4).
    /// </summary>
    public class GRevize
    {
        private readonly string[] _casti;

        public GRevize(string a_revize)
        {
            if (!IsValidRevize(a_revize, out string l_error))
            {
                throw new ArgumentException(l_error, nameof(a_revize));
            }
            Revize = a_revize.Trim();
            _casti = Revize.Split('.');
        }

        public static bool IsValidRevize(string a_revize, out string a_error)
        {
            a_error = null;
            // Null is treated as empty, which splits into one part and fails the count. Spaces
            // around the whole text are trimmed, but spaces around each part are not.
            string[] l_casti = (a_revize ?? "").Trim().Split('.');
            if (l_casti.Length != 4)
            {
                a_error = $"Revize '{a_revize}' nemá čtyři části oddělené tečkou.";
                return false;
            }
            foreach (string l_cast in l_casti)
            {
                if (l_cast.Length == 0 || !GStrFce.IsNumber(l_cast) || l_cast[0] == '-' || l_cast[0] == '+')
                {
                    a_error = $"Část '{l_cast}' revize '{a_revize}' není nezáporné celé číslo.";
                    return false;
                }
            }
            return true;
        }

        public string Revize { get; }
        public string VerzeTxt { get { return string.Join(".", _casti, 0, 3); } }
        public string VerzeTxtShort { get { return string.Join(".", _casti, 0, 2); } }
        public string Faze { get { return _casti[3]; } }

        public override string ToString()
        {
            return Revize;
        }
    }

    /// <summary>
    /// Kontext volajícího aplikace, předávaný do GAdt.Run.
    /// </summary>
    public class GGdtContextData
    {
        public string revize { get; set; }
    }
}
