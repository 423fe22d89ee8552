/*
 * Extends the general expression engine with what an ADT script run needs: run-state variables, a
 * database connection that may be borrowed from a parent engine, the script directives, and output
 * and log writing. Most settings are script variables read on each use rather than fields, such as
 * Var.err_stop, Var.out_file, Var.log_file and Var.log_all, so a script changes behaviour simply
 * by assigning them. Clones for parallel work copy the variable dictionaries and open their own
 * connection. Console and file writes from all engines pass through one static lock. A second
 * engine resolves bare names against a data row first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtEvaluationEngine
{
    /// <summary>
    /// Vyhodnocovací engine ADT scriptu: proměnné a výrazy z GEvaluationEngine, k tomu stav běhu,
    /// databáze, direktivy INCLUDE/RETURN/THROW/MESSAGEBOX/STOP/ON_ERROR, výstup a logy.
    /// </summary>
    public class GAdtEvaluationEngine : GEvaluationEngine, IDisposable
    {
        /// <summary>
        /// Static, so every engine in the process, clones included, shares it; this keeps console
        /// lines and file appends from different engines from interleaving.
        /// </summary>
        private static readonly object _zamek_vystupu = new object();
        /// <summary>
        /// The engine's own connection: created unconfigured in the constructor, replaced by
        /// DbConnect and disconnected in Dispose.
        /// </summary>
        private GDatabase _database;
        /// <summary>
        /// When set, this borrowed connection is what Database returns instead of the own one.
        /// </summary>
        private GDatabase _external_database;
        /// <summary>
        /// Copied from the response of the last INCLUDE.
        /// </summary>
        private bool _is_halt = false;

        public OnDatabaseChangedDelegate OnDatabaseChanged;
        public OnDisplayRequredDelegate OnDisplayRequred;

        public GAdtEvaluationEngine(CancellationToken a_cancelation_token, string a_script_name)
        {
            Cancelation_token = a_cancelation_token;
            script_name = a_script_name;
            // Starts with a GDatabase built from a null setup, so Database is not null even before
            // any DbConnect.
            _database = new GDatabase(null);
        }

        /// <summary>
        /// Engine vnořeného scriptu sdílí globální proměnné a databázi rodiče. Makro začíná s kopií
        /// lokálních proměnných rodiče (ReturnFromMacro je pak vrací), INCLUDE s vlastními.
        /// </summary>
        public GAdtEvaluationEngine(CancellationToken a_cancelation_token, string a_script_name, GEvaluationEngine a_parent, bool a_is_macro)
            : this(a_cancelation_token, a_script_name)
        {
            _globals = a_parent.Globals;
            if (a_is_macro)
            {
                // The copy uses a case-insensitive comparer like every dictionary here, so Var.X
                // and var.x name one variable.
                _variables = new Dictionary<string, object>(a_parent.Variables, StringComparer.OrdinalIgnoreCase);
            }
            // A parent that is not an ADT engine leaves _external_database null, and the child
            // then uses its own unconfigured database.
            _external_database = (a_parent as GAdtEvaluationEngine)?.Database;
        }

        public int Script_engine_version { get; set; }
        public bool CacheExpressions { get; set; }
        public bool is_gui { get; set; }
        public SynchronizationContext Synchronization_context { get; set; }
        public GAdtRunContext RunContext { get; set; }
        public GAdtCommand last_command { get; set; }
        public GAdtCommand akt_command { get; set; }
        public object DataContext { get; set; }
        public string error_script_name { get; private set; }
        public bool IsHalt { get { return _is_halt; } }

        public VRUNTYPE run_type
        {
            // An unset or unrecognized Var.run_type gives Interaktive; parsing ignores case.
            get { return Enum.TryParse(GetVar<string>("Var.run_type", ""), true, out VRUNTYPE l_type) ? l_type : VRUNTYPE.Interaktive; }
        }

        public VRUNREZIM run_rezim
        {
            // Same rule as run_type: an unset or unknown value gives ADS, and case is ignored.
            get { return Enum.TryParse(GetVar<string>("Var.run_rezim", ""), true, out VRUNREZIM l_rezim) ? l_rezim : VRUNREZIM.ADS; }
        }

        public bool double_separ_znak
        {
            // True only when Var.separ_znak is exactly ";;", which is also the default when it is
            // unset. The setter stores the value as a local variable.
            get { return GetVar<string>("Var.separ_znak", ";;") == ";;"; }
            set { SetLVar("Var.separ_znak", value ? ";;" : ";"); }
        }

        #region databáze
        public GDatabase Database
        {
            // The borrowed connection wins over the own one; this is why DbConnect clears
            // _external_database after opening a new connection.
            get { return _external_database ?? _database; }
        }

        /// <summary>Cizí připojení (např. z GAdt.Run) se použije místo vlastního.</summary>
        public GDatabase ExternalDatabase
        {
            set
            {
                // Assigning null falls back to the own connection and sets Var.profile and
                // Var.login to empty strings.
                _external_database = value;
                SetGVarByDatabase(value);
            }
        }

        public void SetGVarByDatabase(GDatabase a_database)
        {
            // A null database or setup yields empty strings rather than null.
            SetGVar("Var.profile", a_database?.Setup?.Profile ?? "");
            SetGVar("Var.login", a_database?.Setup?.Login ?? "");
        }

        /// <summary>
        /// Připojí se k profilu z nastavení; neznámý profil nebo špatné heslo skončí chybou.
        /// S a_tichy se neohlásí změna databáze.
        /// </summary>
        public bool DbConnect(string a_profil, string a_login, IPasswordSecret a_passwd, bool a_tichy, string a_faze)
        {
            // The new connection is built and opened before the old one is closed. If FromProfile
            // or Connect throws, the current database and the profile variables stay as they were.
            GDatabase l_database = new GDatabase(GDbSetup.FromProfile(a_profil, a_login, a_passwd));
            l_database.Connect();
            _database.Disconnect(true);
            _database = l_database;
            // Without this, Database would keep returning a borrowed connection and the new one
            // would be unused.
            _external_database = null;
            SetGVarByDatabase(l_database);
            if (!a_tichy)
            {
                OnDatabaseChanged?.Invoke(a_profil, a_login, task_id);
            }
            return true;
        }

        /// <summary>Engine pro vlákno MULTITASK: kopie proměnných a vlastní připojení.</summary>
        public GAdtEvaluationEngine CloneAdtEvaluationEngine()
        {
            // The clone gets fresh copies of locals, globals, constants and types. Unlike a nested
            // engine, its global assignments do not reach this engine.
            GAdtEvaluationEngine l_clone = new GAdtEvaluationEngine(Cancelation_token, script_name);
            l_clone._variables = new Dictionary<string, object>(_variables, StringComparer.OrdinalIgnoreCase);
            l_clone._globals = new Dictionary<string, object>(_globals, StringComparer.OrdinalIgnoreCase);
            l_clone._constants = new Dictionary<string, object>(_constants, StringComparer.OrdinalIgnoreCase);
            l_clone._var_types = new Dictionary<string, VTYPE>(_var_types, StringComparer.OrdinalIgnoreCase);
            // script_stack and the request callbacks are taken over as they are, so the clone
            // reports to the same host.
            l_clone.script_stack = script_stack;
            l_clone.is_gui = is_gui;
            l_clone.OnDisplayRequred = OnDisplayRequred;
            l_clone.OnIncludeRequred = OnIncludeRequred;
            l_clone.OnLoadScriptRequred = OnLoadScriptRequred;
            l_clone.OnUnLoadScriptRequred = OnUnLoadScriptRequred;
            l_clone.OnVarReadFromSqlRequred = OnVarReadFromSqlRequred;
            l_clone.OnGetFileRequred = OnGetFileRequred;
            // Database may be the borrowed connection, and then that is what gets cloned. Without
            // a live connection the clone keeps the unconfigured database from its constructor.
            if (Database.Connected)
            {
                l_clone._database = Database.CloneDatabase(true, null, null, null, null);
            }
            return l_clone;
        }
        #endregion

        #region stav běhu
        /// <summary>Chyba nezastaví script, je-li Var.err_stop false nebo je-li číslo v Var.err_ignore.</summary>
        public bool TestErrStop(int? a_err_number)
        {
            // Var.err_stop defaults to true, so with nothing set every error stops the script.
            if (!GetVar<bool>("Var.err_stop", true))
            {
                return false;
            }
            // Example: with Var.err_ignore = "100, 200", error 200 gives false. A null error
            // number consults only Var.err_stop.
            return !(a_err_number.HasValue && JeVSeznamu(GetVar<string>("Var.err_ignore", ""), a_err_number.Value));
        }

        public void AddTo_err_ignore(int a_err_number)
        {
            string l_ignore = GetVar<string>("Var.err_ignore", "");
            // Numbers are appended comma-separated, for example "" then 5 then 7 gives "5,7".
            // Duplicates are not checked, which does not affect JeVSeznamu.
            SetVar("Var.err_ignore", string.IsNullOrWhiteSpace(l_ignore) ? a_err_number.ToString() : l_ignore + "," + a_err_number);
        }

        private static bool JeVSeznamu(string a_seznam, int a_cislo)
        {
            // Each entry is trimmed and compared as text with the number's decimal form, so " 42"
            // matches 42 but "042" does not. A null list counts as empty.
            foreach (string l_cislo in (a_seznam ?? "").Split(','))
            {
                if (l_cislo.Trim() == a_cislo.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Skok do CATCH: údaje o chybě a text chyby do proměnné, kterou CATCH jmenuje.</summary>
        public void SaveCommandState(string a_catch_label, Exception a_ex)
        {
            // A non-ADT exception gives error number 0 and uses its Message as the text. An ADT
            // exception uses AdtErrText, falling back to Message when that is null.
            GAdtException l_adt = a_ex as GAdtException;
            string l_text = l_adt?.AdtErrText ?? a_ex.Message;
            SetVar("Var.error_number", l_adt?.AdtErrNumber ?? 0);
            SetVar("Var.error_text", l_text);
            SetVar("Var.error_message", a_ex.Message);
            // The label is used as a variable name. A blank label means only the Var.error_*
            // variables are set.
            if (!string.IsNullOrWhiteSpace(a_catch_label))
            {
                SetVar(a_catch_label, l_text);
            }
        }
        #endregion

        #region direktivy
        public object Delej_Include(GAdtCommand a_command, string a_what, string a_data)
        {
            // The script name is itself an expression evaluated here. Each comma-separated
            // parameter has its name taken from before '=' and normalized, and the text after '='
            // evaluated in this engine before the request is sent.
            string l_jmeno = Expression.To_string(Evaluate(a_what));
            Dictionary<string, object> l_data = new Dictionary<string, object>();
            foreach (string l_par in a_data.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (l_par.Trim() == "")
                {
                    continue;
                }
                l_data[NormalizeVarName(GStrFce.CutTo(l_par, "=", true))] = Evaluate(GStrFce.CutFrom(l_par, "=", false));
            }
            // MACRO maps to INCLUDE_RET and TRY_INCLUDE to itself; every other command type maps
            // to plain INCLUDE.
            VTYPEINCLUDE l_typ = a_command.command_type == "MACRO" ? VTYPEINCLUDE.INCLUDE_RET : a_command.command_type == "TRY_INCLUDE" ? VTYPEINCLUDE.TRY_INCLUDE : VTYPEINCLUDE.INCLUDE;
            // OnIncludeRequred is called without a null check, so it must be assigned. Its
            // response carries the return values and whether the nested run halted.
            GAdtIncludeResponse l_response = OnIncludeRequred(new GAdtIncludeRequest(this, l_typ, l_jmeno, l_data));
            _is_halt = l_response.IsHalt;
            return l_response.returnValues;
        }

        /// <summary>Hodnoty RETURN jdou do Var.out_arg_0, out_arg_1, …</summary>
        public bool Delej_Return(string a_value)
        {
            // An empty RETURN sets nothing and still succeeds.
            if (string.IsNullOrWhiteSpace(a_value))
            {
                return true;
            }
            object l_value = Evaluate(a_value);
            // A list result spreads over several variables; for example a list of 7 and "a" sets
            // Var.out_arg_0 = 7 and Var.out_arg_1 = "a". Any other value goes to out_arg_0 alone.
            // Higher out_arg_N variables from earlier returns are not cleared.
            List<object> l_values = l_value as List<object> ?? new List<object> { l_value };
            for (int i = 0; i < l_values.Count; i++)
            {
                SetLVar("Var.out_arg_" + i, l_values[i]);
            }
            return true;
        }

        public bool Delej_Throw(GAdtCommand a_command, string a_value)
        {
            string l_text = Expression.To_string(Evaluate(a_value));
            // AdtErrText holds the evaluated text, so SaveCommandState and LogAdtError report the
            // script's own message.
            throw new GAdtException(21370152, 21300219, a_command, l_text) { AdtErrText = l_text };
        }

        public bool Delej_Message(GAdtCommand a_command, string a_value)
        {
            string l_text = Expression.To_string(Evaluate(a_value));
            // In GUI mode the message is an INFO request whose response is ignored. Otherwise it
            // goes through Print_Ln, so Var.out_file applies.
            if (is_gui)
            {
                OnDisplayRequred(new GAdtDisplayRequest(GRequrementEnum.INFO, "MESSAGEBOX", l_text, a_command));
            }
            else
            {
                Print_Ln(l_text);
            }
            return true;
        }

        /// <summary>STOP: v GUI se ptá uživatele a odpověď zastav ukončí script, jinak jen vypíše.</summary>
        public bool Delej_Pause(GAdtCommand a_command)
        {
            if (is_gui)
            {
                GAdtDisplayResponse l_response = OnDisplayRequred(new GAdtDisplayRequest(GRequrementEnum.otazka_ignoruj_zastav, "STOP", a_command.command_text_orig, a_command));
                // False is returned only for zastav; ignoruj or any other answer lets the script
                // go on.
                return l_response.ErrorUserResponse != GErrorUserResponseEnum.zastav;
            }
            Print_Ln("STOP: " + a_command.command_text_orig);
            return true;
        }

        public void Delej_OnError(GAdtCommand a_command, string a_what_to, string a_what_from)
        {
            // This directive changes no state other than error_script_name.
            error_script_name = a_what_from;
        }
        #endregion

        #region výstup a logy
        private void Zapis(string a_soubor_var, string a_text)
        {
            // A blank file variable means nothing is written at all.
            string l_soubor = GetVar<string>(a_soubor_var, "");
            if (!string.IsNullOrWhiteSpace(l_soubor))
            {
                lock (_zamek_vystupu)
                {
                    // Var.log_unicode defaults to true, giving UTF-8 without a BOM. When false,
                    // the text is written as ASCII, where characters outside ASCII become '?'.
                    File.AppendAllText(l_soubor, a_text + Environment.NewLine, GetVar<bool>("Var.log_unicode", true) ? new UTF8Encoding(false) : Encoding.ASCII);
                }
            }
        }

        /// <summary>Výstup jde do Var.out_file, je-li nastaven, jinak na standardní výstup.</summary>
        public void Print_Ln(string a_text)
        {
            // Console writes take the same static lock that file appends take.
            if (string.IsNullOrWhiteSpace(GetVar<string>("Var.out_file", "")))
            {
                lock (_zamek_vystupu)
                {
                    Console.WriteLine(a_text);
                }
            }
            else
            {
                Zapis("Var.out_file", a_text);
            }
        }

        /// <summary>Příkaz do logu; s a_vzdy i tehdy, když Var.log_all je false.</summary>
        public void LogAdtCommand(GAdtCommand a_command, bool a_vzdy)
        {
            LogAdtCommand(a_command.command_text_orig, a_vzdy);
        }

        public void LogAdtCommand(string a_command_text, bool a_vzdy)
        {
            // Var.log_all defaults to true, so every command is logged unless a script turns it
            // off.
            if (a_vzdy || GetVar<bool>("Var.log_all", true))
            {
                Zapis("Var.log_file", a_command_text);
            }
        }

        public void LogSkippedCommand(GAdtCommand a_command)
        {
            if (GetVar<bool>("Var.log_all", true))
            {
                Zapis("Var.log_file", "-- skip: " + a_command.command_text_orig);
            }
        }

        public void LogAdtSuccess(GAdtCommand a_command)
        {
            // A command with no recorded duration logs 0 ms.
            Zapis("Var.log_file", $"-- OK {a_command.duration?.TotalMilliseconds ?? 0} ms");
        }

        public void LogError(string a_text)
        {
            // Errors go to both the log file and the error file; each target is skipped on its own
            // when its variable is blank.
            Zapis("Var.log_file", a_text);
            Zapis("Var.err_file", a_text);
        }

        public void LogSqlError(GAdtException a_ex, string a_text)
        {
            LogError(a_text + " " + a_ex.Message);
        }

        /// <summary>Chyba se nezapíše, je-li Var.err_pis false nebo její číslo v Var.err_nepis.</summary>
        public void LogAdtError(GAdtException a_ex)
        {
            // Example: Var.err_nepis = "5,9" suppresses error 9 but not 95, because entries are
            // compared whole.
            if (GetVar<bool>("Var.err_pis", true) && !JeVSeznamu(GetVar<string>("Var.err_nepis", ""), a_ex.AdtErrNumber))
            {
                LogError(a_ex.AdtErrText);
            }
        }
        #endregion

        public void Dispose()
        {
            // Only the own connection is closed; a borrowed connection stays with the engine that
            // owns it.
            _database.Disconnect(true);
        }
    }

    /// <summary>Engine pro výrazy nad řádkem dat: holé jméno se hledá nejdřív v row_data.</summary>
    public class GAdtEvaluationEngineOnDictionary : GEvaluationEngine
    {
        public Dictionary<string, object> row_data { get; set; }

        /// <summary>
        /// Row values shadow every other name, because base resolution is tried only when the row
        /// has no entry. Name matching follows the row dictionary's comparer.
        /// </summary>
        protected internal override bool TryResolveName(string a_name, out object a_value)
        {
            if (row_data != null && row_data.TryGetValue(a_name, out a_value))
            {
                return true;
            }
            return base.TryResolveName(a_name, out a_value);
        }
    }

    public class GAdtRunContext
    {
        public string revize { get; set; }
    }

    public static class GAdtAppUtils
    {
        /// <summary>Verze spouštěcí sestavy jako GRevize, nebo null.</summary>
        public static GRevize ReadAppParams()
        {
            // Null when there is no entry assembly or it has no version.
            Version l_verze = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return l_verze == null ? null : new GRevize(l_verze.ToString());
        }
    }
}
