/*
 * Runs the SQL commands of an ADT script against the evaluation engine's current database.
 * SestavSql rebuilds the command text into SQL from the command's symbol table, collects bound
 * parameters, and stores the final SQL, its arguments and a readable log form on the command.
 * Proved runs a database call, times it, and maps failures into Var.sqlcode and script exceptions.
 * Select chains the two steps, and the public methods shape its rows into output lines, variables,
 * lists or an unload file, which LOAD reads back with matching escape rules. The field separator
 * comes from Var.out_separ_znak on every use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Telvovio.General;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtEvaluationEngine
{
    /// <summary>
    /// SQL příkazy scriptu. Symboly příkazu se vrací do SQL: Con._csa/_csn jako '…', Con._csu jako
    /// "…", Com._cp/_cc jako komentář -- a Bin._ca (:Var.x) a Bin._cv (:VAL.(výraz)) jako '?'
    /// s hodnotou proměnné nebo výrazu.
    /// </summary>
    public class GAdtSqlEngine
    {
        /// <summary>
        /// \d+ is greedy, so Con._csa12 is read as one symbol, not as Con._csa1 followed by 2.
        /// </summary>
        private static readonly Regex _symboly = new Regex(@"(Con\._cs[anu]\d+|Bin\._c[av]\d+|Com\._c[pc]\d+)");
        private readonly GAdtEvaluationEngine _eng;

        public GAdtSqlEngine(GAdtEvaluationEngine a_eval_engine)
        {
            _eng = a_eval_engine;
        }

        #region sestavení a provedení
        /// <summary>
        /// Two builders grow in step. For each bound value, l_sql gets '?' while l_log gets the
        /// value itself (strings and dates quoted, null as NULL), so the log shows what ran without
        /// changing the SQL.
        /// </summary>
        private string SestavSql(GAdtCommand a_command, string a_text, out IGDbType[] a_params)
        {
            StringBuilder l_sql = new StringBuilder();
            StringBuilder l_log = new StringBuilder();
            GDbTypeList l_params = new GDbTypeList();
            int l_pos = 0;
            foreach (Match l_m in _symboly.Matches(a_text))
            {
                // Text between matches is copied unchanged to both builders.
                l_sql.Append(a_text, l_pos, l_m.Index - l_pos);
                l_log.Append(a_text, l_pos, l_m.Index - l_pos);
                l_pos = l_m.Index + l_m.Length;
                // A name that looks like a symbol but is absent from the command's table is kept
                // literally.
                if (!a_command.symbols.TryGetValue(l_m.Value, out object l_symbol))
                {
                    l_sql.Append(l_m.Value);
                    l_log.Append(l_m.Value);
                    continue;
                }
                string l_value = (string)l_symbol;
                string l_cast;
                if (l_m.Value.StartsWith("Bin."))
                {
                    // For Bin._cv the first four characters of the stored text are dropped and the
                    // rest is evaluated. For Bin._ca the stored text is a variable name that is
                    // read directly.
                    object l_hodnota = l_m.Value.StartsWith("Bin._cv") ? _eng.Evaluate(l_value.Substring(4)) : _eng.GetVar(l_value);
                    // Parameters are added in match order, which is also the order of the '?'
                    // marks.
                    l_params.Add(l_hodnota);
                    l_sql.Append('?');
                    l_log.Append(l_hodnota == null ? "NULL" : (l_hodnota is string || l_hodnota is DateTime) ? "'" + Expression.To_string(l_hodnota) + "'" : Expression.To_string(l_hodnota));
                    continue;
                }
                else if (l_m.Value.StartsWith("Con._csu"))
                {
                    l_cast = "\"" + l_value + "\"";
                }
                else if (l_m.Value.StartsWith("Con."))
                {
                    l_cast = "'" + l_value + "'";
                }
                else
                {
                    // Com._cp gets "--" directly before its text; Com._cc gets "-- " with a space.
                    l_cast = l_m.Value.StartsWith("Com._cp") ? "--" + l_value : "-- " + l_value;
                }
                l_sql.Append(l_cast);
                l_log.Append(l_cast);
            }
            l_sql.Append(a_text, l_pos, a_text.Length - l_pos);
            l_log.Append(a_text, l_pos, a_text.Length - l_pos);
            a_params = l_params.ToArray();
            // The command keeps the final SQL, the arguments and the log text. Var.akt_sql_cmd
            // gets the log form, which includes the parameter values.
            a_command.command_text_sql = l_sql.ToString();
            a_command.command_sql_in_arguments = a_params;
            a_command.command_log_sql_text = l_log.ToString();
            _eng.SetGVar("Var.akt_sql_cmd", a_command.command_log_sql_text);
            return l_sql.ToString();
        }

        /// <summary>
        /// Provede akci nad databází a nastaví Var.sqlcode, Var.sqldbcode a Var.sqlerrtext. Chyba
        /// serveru skončí GAdtSqlCommandException s číslem serveru; chyba procedury zůstává
        /// GDBException s IGSplException.
        /// </summary>
        private T Proved<T>(GAdtCommand a_command, Func<T> a_akce)
        {
            // The stopwatch runs on success and on failure; finally adds the elapsed time to the
            // command in both cases.
            Stopwatch l_sw = Stopwatch.StartNew();
            try
            {
                T l_ret = a_akce();
                // Success sets sqlcode 0 and empty text. Var.sqlnrows is left to the caller, which
                // knows the count.
                NastavSqlcode(0, "");
                return l_ret;
            }
            catch (GDBException ex)
            {
                NastavSqlcode(ex.SqlErrNumber, ex.SqlErrText);
                // On failure Var.sqlnrows is zeroed, so a script does not read a stale count.
                _eng.SetVar("Var.sqlnrows", 0);
                if (ex is IGSplException)
                {
                    // Procedure errors are rethrown unchanged, keeping their type and stack trace.
                    throw;
                }
                // When the setup names no database type, MariaDB is reported.
                throw new GAdtSqlCommandException(21370155, 21300222, ex, a_command, _eng.Database.Setup?.ActiveDatabase ?? GDBCommon.DatabaseType.MariaDB, ex.SqlErrText);
            }
            finally
            {
                a_command.AddSqlDuration(l_sw.Elapsed);
            }
        }

        private void NastavSqlcode(int a_sqlcode, string a_text)
        {
            _eng.SetVar("Var.sqlcode", a_sqlcode);
            // Var.sqldbcode mirrors Var.sqlcode, including the 100 that Db_Select sets when there
            // are no rows.
            _eng.SetVar("Var.sqldbcode", a_sqlcode);
            _eng.SetVar("Var.sqlerrtext", a_text);
        }

        private List<object[]> Select(GAdtCommand a_command, string a_text, out string[] a_columns)
        {
            string l_sql = SestavSql(a_command, a_text, out IGDbType[] l_params);
            string[] l_columns = null;
            // l_columns is filled inside the lambda, which runs before Proved returns.
            List<object[]> l_rows = Proved(a_command, () => _eng.Database.SQL.SelectRows(l_sql, l_params, out l_columns));
            _eng.SetVar("Var.sqlnrows", l_rows.Count);
            a_columns = l_columns;
            return l_rows;
        }

        /// <summary>Cíle LET: jména mezi "--##LET" a "=".</summary>
        private static string[] Cile(GAdtCommand a_command)
        {
            // The text from the first space up to '=' is split on commas. For "--##LET a, b = (…)"
            // the targets are "a" and " b ", which callers trim.
            return GStrFce.CutFromTo(a_command.command_text, " ", "=", false).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static object Hodnota(object a_value)
        {
            // Turns DBNull into null, so values passed to script variables are null rather than
            // DBNull.
            return a_value is DBNull ? null : a_value;
        }

        private string Separator
        {
            // Read on every use, so a script may change the separator between commands; the
            // default is ";;".
            get { return _eng.GetVar<string>("Var.out_separ_znak", ";;"); }
        }

        /// <summary>
        /// Text pole pro výpis a unload: prázdný pro null, \ před \, koncem řádku a znakem oddělovače;
        /// v unloadu logická hodnota jako 1/0 a binární jako \x a hex, které load vrátí na bajty.
        /// </summary>
        private string Pole(object a_value, bool a_escape)
        {
            // Without escaping the value is plain text, as Delej_Select prints it. With escaping,
            // only the separator's first character is escaped, which is enough for RozdelRadek to
            // tell data from a separator; with ";;", the value "a;b" becomes "a\;b".
            string l_text = Expression.To_string(Hodnota(a_value)) ?? "";
            if (!a_escape)
            {
                return l_text;
            }
            // The bool and byte[] checks come after null handling, so null is written as an empty
            // field in both modes.
            if (a_value is bool l_bool)
            {
                return l_bool ? "1" : "0";
            }
            if (a_value is byte[] l_bytes)
            {
                // Convert.ToHexString writes uppercase hex, so the bytes 0x0A 0xFF become \x0AFF.
                return "\\x" + Convert.ToHexString(l_bytes);
            }
            // The backslash is doubled first; doubling it later would also double the backslashes
            // added for line ends and the separator.
            return l_text.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace(Separator.Substring(0, 1), "\\" + Separator.Substring(0, 1));
        }
        #endregion

        #region příkazy
        public bool Delej_SqlCommand(GAdtCommand a_command)
        {
            string l_sql = SestavSql(a_command, a_command.command_text, out IGDbType[] l_params);
            int l_rows = Proved(a_command, () => _eng.Database.SQL.ExecuteNonQuery(l_sql, l_params));
            // The affected-row count from ExecuteNonQuery becomes Var.sqlnrows.
            _eng.SetVar("Var.sqlnrows", l_rows);
            return true;
        }

        /// <summary>SELECT jako příkaz: každý řádek na výstup, pole oddělená Var.out_separ_znak.</summary>
        public bool Delej_Select(GAdtCommand a_command)
        {
            foreach (object[] l_row in Select(a_command, a_command.command_text, out string[] l_columns))
            {
                // Column names are not printed, and null prints as an empty field.
                _eng.Print_Ln(string.Join(Separator, Array.ConvertAll(l_row, v => Pole(v, false))));
            }
            return true;
        }

        /// <summary>LET cíle = (SELECT …): sloupce prvního řádku do cílů; bez řádku null a sqlcode 100.</summary>
        public bool Db_Select(GAdtCommand a_command)
        {
            string[] l_targets = Cile(a_command);
            // The text after the first '=' must be wrapped in one pair of parentheses, which are
            // stripped; "(SELECT 1)" becomes "SELECT 1".
            string l_text = GStrFce.CutFrom(a_command.command_text, "=", false).Trim();
            l_text = l_text.Substring(1, l_text.Length - 2);
            List<object[]> l_rows = Select(a_command, l_text, out string[] l_columns);
            if (l_rows.Count == 0)
            {
                foreach (string l_target in l_targets)
                {
                    _eng.SetVar(l_target.Trim(), null);
                }
                // No row sets every target to null and sets sqlcode 100, overwriting the 0 that
                // Proved set.
                NastavSqlcode(100, "");
            }
            else if (l_targets.Length == 1 && _eng.GetVarType(l_targets[0].Trim()) == VTYPE.eGAdtDataRow)
            {
                GAdtDataRow l_row = new GAdtDataRow();
                for (int i = 0; i < l_columns.Length; i++)
                {
                    l_row[l_columns[i]] = Hodnota(l_rows[0][i]);
                }
                _eng.SetVar(l_targets[0].Trim(), l_row);
            }
            else
            {
                // Targets and columns pair by position. Extra targets keep their old values and
                // extra columns are ignored, so two targets over three columns take only the first
                // two values.
                for (int i = 0; i < l_targets.Length && i < l_columns.Length; i++)
                {
                    _eng.SetVar(l_targets[i].Trim(), Hodnota(l_rows[0][i]));
                }
            }
            return true;
        }

        /// <summary>List_From_Select(SELECT …): první sloupec všech řádků jako List&lt;object&gt;.</summary>
        public bool Db_List_From_Select(GAdtCommand a_command)
        {
            string l_text = a_command.command_text;
            // CutFrom is given an uppercased copy to search in, so the keyword matches in any
            // case.
            l_text = GStrFce.CutFrom(l_text, l_text.ToUpper(), "LIST_FROM_SELECT", false).Trim();
            // Keeps the text inside the outer parentheses up to the last ')'. For "(SELECT a FROM
            // t) x", LastIndexOf gives 16, so 15 characters from index 1 leave "SELECT a FROM t".
            l_text = l_text.Substring(1, l_text.LastIndexOf(')') - 1);
            // Only the first column of each row is kept.
            List<object> l_list = Select(a_command, l_text, out string[] l_columns).ConvertAll(r => Hodnota(r[0]));
            // Outside LET the list is built and discarded, and only the sql variables change.
            if (a_command.command_type == "LET")
            {
                string[] l_targets = Cile(a_command);
                // One target receives the whole list. Several targets take one element each, with
                // null when the list is shorter; targets a,b over one row give a the value and b
                // null.
                if (l_targets.Length == 1)
                {
                    _eng.SetVar(l_targets[0].Trim(), l_list);
                }
                else
                {
                    for (int i = 0; i < l_targets.Length; i++)
                    {
                        _eng.SetVar(l_targets[i].Trim(), i < l_list.Count ? l_list[i] : null);
                    }
                }
            }
            return true;
        }

        /// <summary>UNLOAD TO 'soubor' SELECT … (i OUTPUT TO): řádky do souboru, za každým polem oddělovač.</summary>
        public bool Delej_Unload(GAdtCommand a_command)
        {
            // The leading word, such as UNLOAD or OUTPUT, is not checked. Group 1 is the file
            // token and group 2 the SELECT text, which may span lines because of Singleline.
            Match l_m = Regex.Match(a_command.command_text, @"^\s*\w+\s+TO\s+(\S+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!l_m.Success)
            {
                throw new GAdtInvalidSyntaxException(21370164, 21300231, a_command, a_command.command_text);
            }
            string l_soubor = Soubor(a_command, l_m.Groups[1].Value);
            StringBuilder l_sb = new StringBuilder();
            foreach (object[] l_row in Select(a_command, l_m.Groups[2].Value, out string[] l_columns))
            {
                foreach (object l_value in l_row)
                {
                    // Every field, the last one included, is followed by the separator, and each
                    // row ends with a bare \n. The trailing separator lets LOAD close the last
                    // field as null or hex too.
                    l_sb.Append(Pole(l_value, true)).Append(Separator);
                }
                l_sb.Append('\n');
            }
            // Var.unl_unicode, default true, selects UTF-8 without a BOM, otherwise Latin-1;
            // Delej_Load reads with the same switch. An existing file is replaced.
            File.WriteAllText(l_soubor, l_sb.ToString(), _eng.GetVar<bool>("Var.unl_unicode", true) ? new UTF8Encoding(false) : Encoding.Latin1);
            return true;
        }

        /// <summary>LOAD FROM 'soubor' INSERT INTO tabulka …: každý řádek souboru ve formátu unload se vloží.</summary>
        public bool Delej_Load(GAdtCommand a_command)
        {
            // A VALUES list is appended for each line, so the captured INSERT text supplies only
            // the table and columns.
            Match l_m = Regex.Match(a_command.command_text, @"^\s*LOAD\s+FROM\s+(\S+)\s+(INSERT\s+INTO\s+.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!l_m.Success)
            {
                throw new GAdtInvalidSyntaxException(21370165, 21300232, a_command, a_command.command_text);
            }
            string l_soubor = Soubor(a_command, l_m.Groups[1].Value);
            // Symbols in the INSERT text are resolved once, before the file is read.
            string l_insert = SestavSql(a_command, l_m.Groups[2].Value, out IGDbType[] l_nic);
            int l_pocet = 0;
            foreach (string l_radek in File.ReadAllLines(l_soubor, _eng.GetVar<bool>("Var.unl_unicode", true) ? Encoding.UTF8 : Encoding.Latin1))
            {
                // Empty lines are skipped.
                if (l_radek.Length == 0)
                {
                    continue;
                }
                List<object> l_pole = RozdelRadek(l_radek);
                // One placeholder per field. With separator ";;", the line "a;;\x0AFF;;" gives "a"
                // and two bytes, and "VALUES (?, ?)".
                string l_sql = l_insert + " VALUES (" + string.Join(", ", l_pole.ConvertAll(p => "?")) + ")";
                GDbTypeList l_list = new GDbTypeList();
                l_pole.ForEach(p => l_list.Add(p));
                IGDbType[] l_params = l_list.ToArray();
                a_command.command_text_sql = l_sql;
                a_command.command_sql_in_arguments = l_params;
                // Each line runs through Proved on its own, so sqlcode reflects the last line and
                // a failing line stops the load with its exception. Var.sqlnrows gets the total
                // only after every line succeeded.
                l_pocet += Proved(a_command, () => _eng.Database.SQL.ExecuteNonQuery(l_sql, l_params));
            }
            _eng.SetVar("Var.sqlnrows", l_pocet);
            return true;
        }

        /// <summary>Jméno souboru UNLOAD/LOAD: literál, proměnná, :Var.x nebo :VAL.(výraz).</summary>
        private string Soubor(GAdtCommand a_command, string a_token)
        {
            // Only Bin symbols are resolved through the symbol table; any other token is evaluated
            // as an expression.
            if (a_command.symbols.TryGetValue(a_token, out object l_symbol) && a_token.StartsWith("Bin."))
            {
                return Expression.To_string(a_token.StartsWith("Bin._cv") ? _eng.Evaluate(((string)l_symbol).Substring(4)) : _eng.GetVar((string)l_symbol));
            }
            return Expression.To_string(_eng.Evaluate(a_token));
        }

        /// <summary>
        /// Reverses Pole. A backslash takes the next character literally, except n and r, which
        /// become line ends, and x at the start of a field, which marks the field as hex. An empty
        /// field becomes null, text left after the last separator is added as a string, and a lone
        /// backslash at the end stays an ordinary character.
        /// </summary>
        private List<object> RozdelRadek(string a_radek)
        {
            string l_separator = Separator;
            List<object> l_pole = new List<object>();
            StringBuilder l_sb = new StringBuilder();
            bool l_hex = false;
            for (int i = 0; i < a_radek.Length; i++)
            {
                if (a_radek[i] == '\\' && i + 1 < a_radek.Length)
                {
                    char l_znak = a_radek[++i];
                    if (l_znak == 'x' && l_sb.Length == 0)
                    {
                        l_hex = true;
                        continue;
                    }
                    l_sb.Append(l_znak == 'n' ? '\n' : l_znak == 'r' ? '\r' : l_znak);
                }
                else if (string.CompareOrdinal(a_radek, i, l_separator, 0, l_separator.Length) == 0)
                {
                    l_pole.Add(l_hex ? Convert.FromHexString(l_sb.ToString()) : l_sb.Length == 0 ? null : l_sb.ToString());
                    l_sb.Clear();
                    l_hex = false;
                    // Skips the rest of the separator; the loop's own i++ moves past its last
                    // character.
                    i += l_separator.Length - 1;
                }
                else
                {
                    l_sb.Append(a_radek[i]);
                }
            }
            if (l_sb.Length > 0)
            {
                l_pole.Add(l_sb.ToString());
            }
            return l_pole;
        }

        public bool Delej_Commit(GAdtCommand a_command)
        {
            _eng.Database.Commit();
            return true;
        }

        public bool Delej_Rollback(GAdtCommand a_command)
        {
            _eng.Database.Rollback();
            return true;
        }

        /// <summary>Nové připojení; co nebylo potvrzeno, se ztratí.</summary>
        public bool Delej_ReConnect(GAdtCommand a_command)
        {
            _eng.Database.EmergencyRestoreConnect();
            return true;
        }
        #endregion
    }
}
