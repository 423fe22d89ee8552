/*
 * Tokenizes the text once in the constructor. Evaluate then walks the tokens with a
 * recursive-descent parser whose levels run from comma list through OR, AND, NOT, comparison, + -,
 * * / % and unary minus down to primaries. Names resolve through the engine's TryResolveName and
 * calls through CallFunction. Every level takes a_eval: with false it only consumes tokens and
 * returns null, which gives AND and OR short-circuiting. Integer arithmetic runs in checked long
 * and narrows to int when the result fits, while fractional or mixed values use decimal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Telvovio.General;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Rozebraný výraz. Zná literály (celá a desetinná čísla, texty v '…' a "…" se zdvojenou
    /// uvozovkou uvnitř, true, false, null), jména proměnných a konstant, volání funkcí, závorky,
    /// unární minus a NOT, * / %, + -, porovnání = == != &lt;&gt; &lt; &gt; &lt;= &gt;=, AND a OR.
    /// Čárkou oddělený seznam na nejvyšší úrovni dává List&lt;object&gt;.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// Konec is the sentinel that Rozloz appends, so Akt never reads past the list.
        /// </summary>
        private enum TokenTyp { Hodnota, Jmeno, Operator, Konec }

        private class Token
        {
            public TokenTyp typ;
            public string text;
            public object hodnota;
        }

        private readonly GEvaluationEngine _engine;
        private readonly string _text;
        private readonly List<Token> _tokens;
        private int _pos;

        internal Expression(GEvaluationEngine a_engine, string a_text)
        {
            _engine = a_engine;
            _text = a_text;
            // Tokenizing here means bad characters and unterminated strings throw at construction,
            // while grammar errors throw only in Evaluate.
            _tokens = Rozloz(a_text);
        }

        public object Evaluate()
        {
            // Resetting the shared cursor lets the same token list be evaluated again, for example
            // after variables change.
            _pos = 0;
            object l_ret = Seznam(true);
            // Leftover tokens are an error: "1 2" parses 1, stops at 2 and throws with "2".
            if (Akt.typ != TokenTyp.Konec)
            {
                throw Chyba(Akt.text);
            }
            return l_ret;
        }

        /// <summary>Jména proměnných, která výraz čte (bez funkcí a klíčových slov).</summary>
        public List<string> GetUserVariableList()
        {
            List<string> l_list = new List<string>();
            for (int i = 0; i < _tokens.Count; i++)
            {
                Token l_t = _tokens[i];
                // A name followed by "(" is a function. Names inside short-circuited parts are
                // listed too, and duplicates are compared case-sensitively.
                bool l_je_funkce = i + 1 < _tokens.Count && _tokens[i + 1].text == "(";
                if (l_t.typ == TokenTyp.Jmeno && !l_je_funkce && !l_list.Contains(l_t.text))
                {
                    l_list.Add(l_t.text);
                }
            }
            return l_list;
        }

        /// <summary>Text hodnoty pro @(jméno): null zůstává null, seznam je spojen čárkou.</summary>
        public static string To_string(object a_value)
        {
            switch (a_value)
            {
                case null:
                    return null;
                case string l_s:
                    return l_s;
                case List<object> l_list:
                    // Items are joined without brackets, and null items become empty: [1, null,
                    // "a"] gives "1,,a".
                    return string.Join(",", l_list.ConvertAll(o => To_string(o) ?? ""));
                case DateTime l_dt:
                    // A midnight time prints as the date only: "2020-05-01" rather than
                    // "2020-05-01 00:00:00".
                    return l_dt.TimeOfDay == TimeSpan.Zero ? l_dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : l_dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case IGDbType l_db:
                    return l_db.ToUnlString();
                default:
                    // Uses the invariant culture: decimal 1.5 gives "1.5", and true gives "True".
                    return Convert.ToString(a_value, CultureInfo.InvariantCulture);
            }
        }

        #region rozklad na tokeny
        private List<Token> Rozloz(string a_text)
        {
            List<Token> l_tokens = new List<Token>();
            int i = 0;
            while (i < a_text.Length)
            {
                char c = a_text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (char.IsDigit(c))
                {
                    int l_start = i;
                    while (i < a_text.Length && char.IsDigit(a_text[i])) i++;
                    // The point needs a digit after it: "1.5" becomes decimal, while "1." leaves a
                    // '.' that the operator branch rejects.
                    if (i + 1 < a_text.Length && a_text[i] == '.' && char.IsDigit(a_text[i + 1]))
                    {
                        i++;
                        while (i < a_text.Length && char.IsDigit(a_text[i])) i++;
                        l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = a_text.Substring(l_start, i - l_start), hodnota = decimal.Parse(a_text.Substring(l_start, i - l_start), CultureInfo.InvariantCulture) });
                    }
                    else
                    {
                        // A digit run beyond the long range throws OverflowException. Zuz keeps
                        // "42" as int and "3000000000" as long.
                        long l_cislo = long.Parse(a_text.Substring(l_start, i - l_start), CultureInfo.InvariantCulture);
                        l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = a_text.Substring(l_start, i - l_start), hodnota = Zuz(l_cislo) });
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    StringBuilder l_sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= a_text.Length)
                        {
                            // An unterminated string throws with the whole expression text.
                            throw Chyba(a_text);
                        }
                        if (a_text[i] == c)
                        {
                            // A doubled quote of the opening kind yields one quote: 'it''s' gives
                            // it's. The other quote kind is literal, as in "a'b".
                            if (i + 1 < a_text.Length && a_text[i + 1] == c)
                            {
                                l_sb.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        l_sb.Append(a_text[i++]);
                    }
                    l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = l_sb.ToString(), hodnota = l_sb.ToString() });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int l_start = i;
                    while (i < a_text.Length && (char.IsLetterOrDigit(a_text[i]) || a_text[i] == '_' || a_text[i] == '.')) i++;
                    string l_jmeno = a_text.Substring(l_start, i - l_start);
                    // Keywords match in any case. Operators are stored in upper case so that
                    // Je("AND") matches "and".
                    switch (l_jmeno.ToUpperInvariant())
                    {
                        case "TRUE": l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = l_jmeno, hodnota = true }); break;
                        case "FALSE": l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = l_jmeno, hodnota = false }); break;
                        case "NULL": l_tokens.Add(new Token { typ = TokenTyp.Hodnota, text = l_jmeno, hodnota = null }); break;
                        case "AND":
                        case "OR":
                        case "NOT": l_tokens.Add(new Token { typ = TokenTyp.Operator, text = l_jmeno.ToUpperInvariant() }); break;
                        default:
                            // Komentář v direktivě (Com._cp…) se ve výrazu přeskočí.
                            if (!l_jmeno.StartsWith("Com.", StringComparison.OrdinalIgnoreCase))
                            {
                                l_tokens.Add(new Token { typ = TokenTyp.Jmeno, text = l_jmeno });
                            }
                            break;
                    }
                }
                else
                {
                    // Two-character operators are tried first so "<=" is not split. "==" is
                    // normalised to "=" and "!=" to "<>".
                    string l_dva = i + 1 < a_text.Length ? a_text.Substring(i, 2) : "";
                    if (l_dva == "==" || l_dva == "!=" || l_dva == "<>" || l_dva == "<=" || l_dva == ">=")
                    {
                        l_tokens.Add(new Token { typ = TokenTyp.Operator, text = l_dva == "==" ? "=" : l_dva == "!=" ? "<>" : l_dva });
                        i += 2;
                    }
                    else if ("+-*/%=<>(),".IndexOf(c) >= 0)
                    {
                        l_tokens.Add(new Token { typ = TokenTyp.Operator, text = c.ToString() });
                        i++;
                    }
                    else
                    {
                        // Any other character, such as a lone '!' or '.', throws with the rest of
                        // the text.
                        throw Chyba(a_text.Substring(i));
                    }
                }
            }
            l_tokens.Add(new Token { typ = TokenTyp.Konec, text = "" });
            return l_tokens;
        }
        #endregion

        #region vyhodnoceni
        private Token Akt { get { return _tokens[_pos]; } }

        /// <summary>
        /// Consumes the token only on a match, which lets callers probe for optional operators.
        /// </summary>
        private bool Je(string a_op)
        {
            if (Akt.typ == TokenTyp.Operator && Akt.text == a_op)
            {
                _pos++;
                return true;
            }
            return false;
        }

        private void Ocekavej(string a_op)
        {
            if (!Je(a_op))
            {
                throw Chyba(Akt.text);
            }
        }

        private GAdtInvalidSyntaxException Chyba(string a_u)
        {
            return new GAdtInvalidSyntaxException(21370157, 21300224, null, _text, a_u);
        }

        private object Seznam(bool a_eval)
        {
            object l_prvni = Nebo(a_eval);
            // A list is built only when a comma follows the first item: "1,2" gives List {1, 2},
            // and a single value comes back as itself.
            if (Akt.text != "," || Akt.typ != TokenTyp.Operator)
            {
                return l_prvni;
            }
            List<object> l_list = new List<object> { l_prvni };
            while (Je(","))
            {
                l_list.Add(Nebo(a_eval));
            }
            return l_list;
        }

        private object Nebo(bool a_eval)
        {
            object l_a = A(a_eval);
            while (Je("OR"))
            {
                // The right side is evaluated only when the left is false. JeBool throws when the
                // left is not a bool.
                bool l_eval = a_eval && !JeBool(l_a);
                object l_b = A(l_eval);
                if (a_eval)
                {
                    // With OR present the result is always bool, so "1 OR true" throws
                    // InvalidCastException.
                    l_a = JeBool(l_a) || JeBool(l_b);
                }
            }
            return l_a;
        }

        private object A(bool a_eval)
        {
            object l_a = Ne(a_eval);
            while (Je("AND"))
            {
                // The right side is evaluated only when the left is true, so "false AND missing"
                // never resolves missing.
                bool l_eval = a_eval && JeBool(l_a);
                object l_b = Ne(l_eval);
                if (a_eval)
                {
                    l_a = JeBool(l_a) && JeBool(l_b);
                }
            }
            return l_a;
        }

        private object Ne(bool a_eval)
        {
            if (Je("NOT"))
            {
                object l_a = Ne(a_eval);
                // NOT binds looser than comparison and stacks: "NOT a = b" is NOT (a = b), and
                // "NOT NOT x" is x for bools.
                return a_eval ? (object)!JeBool(l_a) : null;
            }
            return Porovnani(a_eval);
        }

        private object Porovnani(bool a_eval)
        {
            object l_a = Soucet(a_eval);
            // At most one comparison is taken, so "1 < 2 < 3" leaves the second '<', which
            // Evaluate rejects.
            foreach (string l_op in new[] { "=", "<>", "<=", ">=", "<", ">" })
            {
                if (Je(l_op))
                {
                    object l_b = Soucet(a_eval);
                    return a_eval ? (object)Porovnej(l_op, l_a, l_b) : null;
                }
            }
            return l_a;
        }

        private object Soucet(bool a_eval)
        {
            object l_a = Soucin(a_eval);
            // Left-associative: "10 - 2 - 3" gives 5.
            while (Akt.typ == TokenTyp.Operator && (Akt.text == "+" || Akt.text == "-"))
            {
                char l_op = Akt.text[0];
                _pos++;
                object l_b = Soucin(a_eval);
                l_a = a_eval ? Aritmetika(l_op, l_a, l_b) : null;
            }
            return l_a;
        }

        private object Soucin(bool a_eval)
        {
            object l_a = Unarni(a_eval);
            while (Akt.typ == TokenTyp.Operator && (Akt.text == "*" || Akt.text == "/" || Akt.text == "%"))
            {
                char l_op = Akt.text[0];
                _pos++;
                object l_b = Unarni(a_eval);
                l_a = a_eval ? Aritmetika(l_op, l_a, l_b) : null;
            }
            return l_a;
        }

        private object Unarni(bool a_eval)
        {
            if (Je("-"))
            {
                object l_a = Unarni(a_eval);
                // Negation is computed as 0 - x: "-5" gives int -5, -'2.5' gives decimal -2.5, and
                // -null gives null.
                return a_eval ? Aritmetika('-', 0, l_a) : null;
            }
            return Primarni(a_eval);
        }

        private object Primarni(bool a_eval)
        {
            Token l_t = Akt;
            if (l_t.typ == TokenTyp.Hodnota)
            {
                _pos++;
                return l_t.hodnota;
            }
            if (l_t.typ == TokenTyp.Jmeno)
            {
                _pos++;
                // Arguments use Nebo, so commas separate arguments instead of forming a list.
                // "f()" passes an empty list, and nothing is called while a_eval is false.
                if (Je("("))
                {
                    List<object> l_args = new List<object>();
                    if (!Je(")"))
                    {
                        do
                        {
                            l_args.Add(Nebo(a_eval));
                        } while (Je(","));
                        Ocekavej(")");
                    }
                    return a_eval ? _engine.CallFunction(l_t.text, l_args) : null;
                }
                // Names in skipped branches are not resolved, so an undefined name there raises no
                // error.
                if (!a_eval)
                {
                    return null;
                }
                if (!_engine.TryResolveName(l_t.text, out object l_value))
                {
                    throw new GAdtInvalidArgumentException(21370154, 21300221, null, l_t.text);
                }
                return l_value;
            }
            if (Je("("))
            {
                // Parentheses use Nebo, so "(1,2)" fails when ')' is expected at the comma.
                object l_a = Nebo(a_eval);
                Ocekavej(")");
                return l_a;
            }
            // Reached for example by ")" or the end of the text in operand position.
            throw Chyba(l_t.text);
        }
        #endregion

        #region operace
        private static bool JeBool(object a_value)
        {
            if (a_value is bool l_b)
            {
                return l_b;
            }
            throw new InvalidCastException($"Hodnota '{To_string(a_value)}' není typu Boolean.");
        }

        private static bool JeCele(object a_value)
        {
            // ulong is left out, so it goes through the decimal path.
            return a_value is int || a_value is long || a_value is short || a_value is byte || a_value is sbyte || a_value is ushort || a_value is uint;
        }

        private static bool JeCislo(object a_value)
        {
            return JeCele(a_value) || a_value is decimal || a_value is double || a_value is float || a_value is ulong;
        }

        private static object Zuz(long a_value)
        {
            if (a_value >= int.MinValue && a_value <= int.MaxValue)
            {
                return (int)a_value;
            }
            return a_value;
        }

        private static decimal NaDecimal(object a_value)
        {
            if (JeCislo(a_value))
            {
                return Convert.ToDecimal(a_value, CultureInfo.InvariantCulture);
            }
            if (a_value is string l_s && decimal.TryParse(l_s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal l_d))
            {
                return l_d;
            }
            throw new InvalidCastException($"Hodnota '{To_string(a_value)}' není číslo.");
        }

        private static object Aritmetika(char a_op, object a_a, object a_b)
        {
            // '+' concatenates when either side is a string, with null as empty: 1 + "2" gives
            // "12", and "a" + null gives "a".
            if (a_op == '+' && (a_a is string || a_b is string))
            {
                return (To_string(a_a) ?? "") + (To_string(a_b) ?? "");
            }
            // Otherwise any null operand makes the result null, for example 5 * null.
            if (a_a == null || a_b == null)
            {
                return null;
            }
            if (JeCele(a_a) && JeCele(a_b))
            {
                long l_x = Convert.ToInt64(a_a);
                long l_y = Convert.ToInt64(a_b);
                switch (a_op)
                {
                    // Overflow of long throws OverflowException instead of wrapping. 2000000000 +
                    // 2000000000 comes back as long 4000000000.
                    case '+': return Zuz(checked(l_x + l_y));
                    case '-': return Zuz(checked(l_x - l_y));
                    case '*': return Zuz(checked(l_x * l_y));
                    // A zero divisor throws DivideByZeroException from the long arithmetic.
                    case '%': return Zuz(l_x % l_y);
                    default:
                        if (l_y == 0)
                        {
                            throw new DivideByZeroException();
                        }
                        // Exact division stays integral and anything else becomes decimal: 6 / 3
                        // gives 2, and 7 / 2 gives 3.5.
                        return l_x % l_y == 0 ? Zuz(l_x / l_y) : (object)((decimal)l_x / l_y);
                }
            }
            // Mixed or non-integer operands use decimal, with strings parsed in the invariant
            // culture: "1.5" * 2 gives 3.0. A non-numeric string, bool or date throws
            // InvalidCastException.
            decimal l_a = NaDecimal(a_a);
            decimal l_b = NaDecimal(a_b);
            switch (a_op)
            {
                case '+': return l_a + l_b;
                case '-': return l_a - l_b;
                case '*': return l_a * l_b;
                case '%': return l_a % l_b;
                default: return l_a / l_b;
            }
        }

        /// <summary>
        /// Porovnání: čísla číselně, text s číslem číselně, když text je číslo (jinak jako text),
        /// texty ordinálně. null se rovná jen null a s ničím jiným se neřadí.
        /// </summary>
        private static bool Porovnej(string a_op, object a_a, object a_b)
        {
            if (a_a == null || a_b == null)
            {
                bool l_rovno = a_a == null && a_b == null;
                // null <> 1 is true, while null < 1 and null >= null are both false.
                return a_op == "=" ? l_rovno : a_op == "<>" ? !l_rovno : false;
            }
            int l_cmp;
            decimal l_d;
            if (JeCislo(a_a) && JeCislo(a_b))
            {
                // Compared as decimals, so 2 = 2.0 is true.
                l_cmp = NaDecimal(a_a).CompareTo(NaDecimal(a_b));
            }
            else if (JeCislo(a_a) && a_b is string l_sb && decimal.TryParse(l_sb, NumberStyles.Number, CultureInfo.InvariantCulture, out l_d))
            {
                // Example: 10 > "9" compares numerically and is true, whereas a text comparison
                // would make it false.
                l_cmp = NaDecimal(a_a).CompareTo(l_d);
            }
            else if (JeCislo(a_b) && a_a is string l_sa && decimal.TryParse(l_sa, NumberStyles.Number, CultureInfo.InvariantCulture, out l_d))
            {
                l_cmp = l_d.CompareTo(NaDecimal(a_b));
            }
            else if (a_a is DateTime l_dta && a_b is DateTime l_dtb)
            {
                l_cmp = l_dta.CompareTo(l_dtb);
            }
            else if (a_a is bool l_ba && a_b is bool l_bb)
            {
                l_cmp = l_ba.CompareTo(l_bb);
            }
            else
            {
                // The fallback compares text ordinally by code unit, so "B" < "a" is true. Mixed
                // kinds such as true vs 1 compare "True" with "1".
                l_cmp = string.CompareOrdinal(To_string(a_a), To_string(a_b));
            }
            switch (a_op)
            {
                case "=": return l_cmp == 0;
                case "<>": return l_cmp != 0;
                case "<": return l_cmp < 0;
                case ">": return l_cmp > 0;
                case "<=": return l_cmp <= 0;
                default: return l_cmp >= 0;
            }
        }
        #endregion
    }
}
