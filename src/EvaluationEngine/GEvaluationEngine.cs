/*
 * Stores script variables and evaluates expressions that read them. Names are normalized to a
 * "Var." prefix unless they start with "Con."; reads look in constants for "Con." names, otherwise
 * in globals and then locals, and finally try dotted access into a GAdtDataRow value. Writes go to
 * an existing global, else into a data row column, else to a local, and each write raises
 * OnVarValueChanged. DefineVar records declared types and script outputs, which OutputVariables
 * reads back with current values. Expression objects call back through TryResolveName and
 * CallFunction, and the latter hands four functions to request delegates that must be assigned
 * before a script uses them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Úložiště proměnných a vyhodnocení výrazů. Proměnné jsou "Var.jméno" bez ohledu na velikost
    /// písmen: lokální (Variables), globální (Globals, hledají se první) a konstanty (Constants,
    /// klíče "Con.*" ze symbolů příkazu).
    /// </summary>
    public class GEvaluationEngine
    {
        protected Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        protected Dictionary<string, object> _globals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        protected Dictionary<string, object> _constants = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        protected Dictionary<string, VTYPE> _var_types = new Dictionary<string, VTYPE>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the name without "Var.", because DefineVar strips that prefix, unlike the other
        /// maps.
        /// </summary>
        protected Dictionary<string, VTYPE> _output_types = new Dictionary<string, VTYPE>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fixed list checked by IsSqlSystemVar, case-insensitively, after normalizing the name.
        /// </summary>
        private static readonly string[] _sql_system_vars = { "Var.sqlcode", "Var.sqldbcode", "Var.sqlerrtext", "Var.sqlnrows" };

        /// <summary>
        /// CallFunction invokes the request delegates without a null check, so each must be set
        /// before a script calls LOADSCRIPT, UNLOADSCRIPT, VARREADFROMSQL or GETFILE.
        /// </summary>
        public OnVarValueChangedDelegate OnVarValueChanged;
        public OnIncludeRequredDelegate OnIncludeRequred;
        public OnLoadScriptRequredDelegate OnLoadScriptRequred;
        public OnUnLoadScriptRequredDelegate OnUnLoadScriptRequred;
        public OnVarReadFromSqlRequredDelegate OnVarReadFromSqlRequred;
        public OnGetFileRequredDelegate OnGetFileRequred;

        public string script_name { get; protected set; }
        public string script_stack { get; set; }
        public int task_id { get; set; }
        public CancellationToken Cancelation_token { get; set; }

        public Dictionary<string, object> Variables { get { return _variables; } }
        public Dictionary<string, object> Globals { get { return _globals; } }
        public Dictionary<string, object> Constants { get { return _constants; } }

        /// <summary>Deklarované výstupy s jejich hodnotou, klíčem je jméno bez "Var.".</summary>
        public Dictionary<string, object> OutputVariables
        {
            get
            {
                // A new dictionary is built on every read, holding current values; changing it
                // does not affect the engine.
                Dictionary<string, object> l_ret = new Dictionary<string, object>();
                foreach (string l_name in _output_types.Keys)
                {
                    l_ret.Add(l_name, GetVar("Var." + l_name));
                }
                return l_ret;
            }
        }

        public Dictionary<string, VTYPE> OutputVariableTypes
        {
            // Returns a copy, so callers cannot change the declared outputs.
            get { return new Dictionary<string, VTYPE>(_output_types); }
        }

        #region proměnné
        public string NormalizeVarName(string a_name)
        {
            // a_name must not be null. " x " becomes "Var.x", and "con.pi" is kept as it is
            // because the prefix test ignores case.
            string l_name = a_name.Trim();
            if (l_name.StartsWith("Var.", StringComparison.OrdinalIgnoreCase) || l_name.StartsWith("Con.", StringComparison.OrdinalIgnoreCase))
            {
                return l_name;
            }
            return "Var." + l_name;
        }

        public bool IsConstant(string a_name)
        {
            return a_name.Trim().StartsWith("Con.", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSystemVar(string a_name)
        {
            // Any name present among the globals counts as a system variable.
            return _globals.ContainsKey(NormalizeVarName(a_name));
        }

        public bool IsSqlSystemVar(string a_name, bool a_flag)
        {
            string l_name = NormalizeVarName(a_name);
            return Array.Exists(_sql_system_vars, v => string.Equals(v, l_name, StringComparison.OrdinalIgnoreCase));
        }

        private bool Najdi(string a_name, out object a_value)
        {
            // "Con." names look only in constants; other names check globals before locals, so a
            // global hides a local with the same name.
            if (a_name.StartsWith("Con.", StringComparison.OrdinalIgnoreCase))
            {
                return _constants.TryGetValue(a_name, out a_value);
            }
            return _globals.TryGetValue(a_name, out a_value) || _variables.TryGetValue(a_name, out a_value);
        }

        /// <summary>Pro "Var.radek.sloupec" najde řádek dat, je-li Var.radek typu GAdtDataRow.</summary>
        private bool NajdiRadek(string a_name, out GAdtDataRow a_row, out string a_column)
        {
            a_row = null;
            a_column = null;
            // The search starts at index 4, past the prefix: in "Var.radek.sloupec" the dot is at
            // 9, giving row "Var.radek" and column "sloupec"; in "Var.a.b.c" the column is "b.c".
            int l_tecka = a_name.IndexOf('.', 4);
            if (l_tecka < 0 || !Najdi(a_name.Substring(0, l_tecka), out object l_value))
            {
                return false;
            }
            a_row = l_value as GAdtDataRow;
            a_column = a_name.Substring(l_tecka + 1);
            // Returns false when the row name exists but its value is not a GAdtDataRow.
            return a_row != null;
        }

        public bool TestVar(string a_name)
        {
            string l_name = NormalizeVarName(a_name);
            // Row access only checks that the row exists, so "Var.radek.neni" tests true even when
            // that column is missing.
            return Najdi(l_name, out object l_value) || NajdiRadek(l_name, out GAdtDataRow l_row, out string l_col);
        }

        public object GetVar(string a_name)
        {
            string l_name = NormalizeVarName(a_name);
            if (Najdi(l_name, out object l_value))
            {
                return l_value;
            }
            if (NajdiRadek(l_name, out GAdtDataRow l_row, out string l_col) && l_row.TryGetValue(l_col, out l_value))
            {
                return l_value;
            }
            // A missing name and a variable holding null both give null here; TestVar tells them
            // apart.
            return null;
        }

        public T GetVar<T>(string a_name, T a_default)
        {
            object l_value = GetVar(a_name);
            // A value already of type T is returned as is; otherwise it is converted with the
            // invariant culture, so "3.5" becomes 3.5 as a double, and null or a failed conversion
            // returns a_default.
            if (l_value is T l_t)
            {
                return l_t;
            }
            try
            {
                return l_value == null ? a_default : (T)Convert.ChangeType(l_value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return a_default;
            }
        }

        public VTYPE GetVarType(string a_name)
        {
            // Undeclared names count as VARIANT.
            return _var_types.TryGetValue(NormalizeVarName(a_name), out VTYPE l_type) ? l_type : VTYPE.VARIANT;
        }

        /// <summary>Zapíše globální proměnnou, existuje-li, jinak lokální.</summary>
        public void SetVar(string a_name, object a_value)
        {
            string l_name = NormalizeVarName(a_name);
            // An existing global wins; a row column is written only when no local with the full
            // dotted name exists; anything else becomes or updates a local.
            if (_globals.ContainsKey(l_name))
            {
                SetGVar(l_name, a_value);
            }
            else if (!_variables.ContainsKey(l_name) && NajdiRadek(l_name, out GAdtDataRow l_row, out string l_col))
            {
                l_row[l_col] = a_value;
                // The notification carries the full dotted name and LOCAL scope, even though the
                // value lives in the row.
                Zmena(l_name, a_value, VSCOPE.LOCAL);
            }
            else
            {
                SetLVar(l_name, a_value);
            }
        }

        public void SetLVar(string a_name, object a_value)
        {
            string l_name = NormalizeVarName(a_name);
            _variables[l_name] = a_value;
            Zmena(l_name, a_value, VSCOPE.LOCAL);
        }

        public void SetGVar(string a_name, object a_value)
        {
            string l_name = NormalizeVarName(a_name);
            _globals[l_name] = a_value;
            Zmena(l_name, a_value, VSCOPE.GLOBAL);
        }

        /// <summary>Hodnota od volajícího přepisuje výchozí hodnoty nastavené konstruktorem.</summary>
        public void SetVarFromParent(string a_name, object a_value)
        {
            SetVar(a_name, a_value);
        }

        private void Zmena(string a_name, object a_value, VSCOPE a_platnost)
        {
            // The type is read after the write; the fourth argument is always null here.
            OnVarValueChanged?.Invoke(a_name, a_value, GetVarType(a_name), null, a_platnost, task_id);
        }

        /// <summary>
        /// Deklaruje proměnnou typu VTYPE (jméno výčtu, libovolná velikost písmen), existující
        /// hodnotu nechá. S a_is_output je to výstup scriptu (ZUDPARAM).
        /// </summary>
        public void DefineVar(string a_name, string a_type, bool a_is_output)
        {
            string l_name = NormalizeVarName(a_name);
            // Enum.TryParse also accepts numeric strings such as "99" and yields an undefined
            // value, so IsDefined rejects those.
            if (!Enum.TryParse(a_type.Trim(), true, out VTYPE l_type) || !Enum.IsDefined(typeof(VTYPE), l_type))
            {
                throw new ArgumentException($"Neznámý typ proměnné '{a_type}'.", nameof(a_type));
            }
            // A VARIANT declaration does not overwrite a type declared earlier, while any other
            // type always replaces the stored one.
            if (l_type != VTYPE.VARIANT || !_var_types.ContainsKey(l_name))
            {
                _var_types[l_name] = l_type;
            }
            // An existing value, including a data row column, is kept; only a new name gets a null
            // local.
            if (!TestVar(l_name))
            {
                SetLVar(l_name, null);
            }
            if (a_is_output)
            {
                // Removes the four-character prefix, so "Var.vysledek" is stored as output
                // "vysledek".
                _output_types[l_name.Substring(4)] = l_type;
            }
        }

        public void Set_Constants_From_Symbols(Dictionary<string, object> a_symbols)
        {
            foreach (KeyValuePair<string, object> l_symbol in a_symbols)
            {
                if (l_symbol.Key.StartsWith("Con.", StringComparison.OrdinalIgnoreCase))
                {
                    // Symbol drží literál, jak je v textu: zdvojená uvozovka je jedna.
                    string l_text = (string)l_symbol.Value;
                    // Values must be strings. "Con._csu" keys, matched case-sensitively, turn
                    // doubled double quotes into one; other "Con." keys turn doubled single quotes
                    // into one, e.g. it''s becomes it's. Existing constants with the same key are
                    // overwritten.
                    _constants[l_symbol.Key] = l_symbol.Key.StartsWith("Con._csu") ? l_text.Replace("\"\"", "\"") : l_text.Replace("''", "'");
                }
            }
        }

        /// <summary>Lokální proměnné makra se vrací volajícímu.</summary>
        public void ReturnFromMacro(GEvaluationEngine a_child)
        {
            // Every child local overwrites a same-named caller local and raises a change
            // notification; child globals and constants are not copied.
            foreach (KeyValuePair<string, object> l_var in a_child.Variables)
            {
                SetLVar(l_var.Key, l_var.Value);
            }
        }

        /// <summary>Nahradí @(jméno) textem hodnoty; neznámé jméno zůstane, nebo s a_strict vyhodí chybu.</summary>
        public string Subst_Vars(string a_text, bool a_strict)
        {
            if (a_text == null)
            {
                return null;
            }
            // Only letters, digits, underscore and dots may appear inside @( ); names are
            // normalized, so @(x) and @(Var.x) refer to the same variable, and a null text value
            // becomes an empty string.
            return Regex.Replace(a_text, @"@\(([A-Za-z0-9_.]+)\)", m =>
            {
                if (TestVar(m.Groups[1].Value))
                {
                    return Expression.To_string(GetVar(m.Groups[1].Value)) ?? "";
                }
                if (a_strict)
                {
                    // The exception carries no command, so its LongMessage has no script position.
                    throw new GAdtInvalidArgumentException(21370154, 21300221, null, m.Groups[1].Value);
                }
                // Returning the whole match leaves "@(name)" in the text unchanged.
                return m.Value;
            });
        }
        #endregion

        #region výrazy
        public Expression Parse(string a_expression)
        {
            // Each call creates a new Expression bound to this engine, so Evaluate parses the text
            // again every time.
            return new Expression(this, a_expression);
        }

        public object Evaluate(string a_expression)
        {
            return Parse(a_expression).Evaluate();
        }

        protected internal virtual bool TryResolveName(string a_name, out object a_value)
        {
            // The value comes from GetVar and existence from TestVar, so a variable holding null
            // still resolves as true.
            a_value = GetVar(a_name);
            return TestVar(a_name);
        }

        /// <summary>
        /// Funkce výrazů: DefineVar, DefineZudParam a čtyři, které volají zpětná volání enginu
        /// (LoadScript, UnLoadScript, VarReadFromSql, GetFile).
        /// </summary>
        protected internal virtual object CallFunction(string a_name, List<object> a_args)
        {
            // Missing arguments become null, which lets DefineVar calls without a type fall back
            // to "VARIANT".
            string Arg(int i) => i < a_args.Count ? Expression.To_string(a_args[i]) : null;
            // Function names are matched regardless of case.
            switch (a_name.ToUpperInvariant())
            {
                case "DEFINEVAR":
                    DefineVar(Arg(0), Arg(1) ?? "VARIANT", false);
                    return null;
                case "DEFINEZUDPARAM":
                    DefineVar(Arg(0), Arg(1) ?? "VARIANT", true);
                    return null;
                case "LOADSCRIPT":
                    // Text s koncem řádku nebo středníkem je text scriptu, jinak jméno souboru.
                    string l_zdroj = Arg(1) ?? "";
                    // Example: "a.txt" is passed as a file name, while "x=1;" is passed as script
                    // text; a missing argument becomes "" and is passed as a file name.
                    bool l_je_text = l_zdroj.IndexOfAny(new[] { '\n', '\r', ';' }) >= 0;
                    return OnLoadScriptRequred(new GAdtLoadScriptRequest(Arg(0), l_je_text ? null : l_zdroj, l_je_text ? l_zdroj : null)).is_ok;
                case "UNLOADSCRIPT":
                    return OnUnLoadScriptRequred(new GAdtUnLoadScriptRequest(Arg(0))).is_ok;
                case "VARREADFROMSQL":
                    return OnVarReadFromSqlRequred(new GAdtVarReadFromSqlRequest(Arg(0), Arg(1))).value;
                case "GETFILE":
                    return OnGetFileRequred(new GAdtGetFileRequredRequest(Arg(0))).result;
                default:
                    // Unknown functions raise a syntax error carrying the function name and no
                    // command.
                    throw new GAdtInvalidSyntaxException(21370159, 21300226, null, a_name);
            }
        }
        #endregion
    }
}
