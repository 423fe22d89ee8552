/*
 * Holds one parsed script command together with the timing and error state recorded while it runs,
 * plus two small data holders used by the engine. During a run, CommandStarted clears earlier
 * results, the SQL layer adds database time through AddSqlDuration, and CommandStoped or
 * CommandStopedWithError sets the total duration. GAdtVariable is a read-only record of a
 * variable's name, value, type, precision, scope and task. GAdtDataRow is a column-to-value map
 * that the engine reads and writes through dotted names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Telvovio.General;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Jeden přečtený příkaz scriptu. Příkaz z části typu LINE (SQL) je "sql", ostatní "adt".
    /// </summary>
    public class GAdtCommand
    {
        public enum CommandBaseTypeEnum { NONE, LINE, DOUBLE_LINE, COMMENT, adt, sql }

        public GAdtCommand(CommandBaseTypeEnum a_base_type, string a_command_type, string a_command_text, string a_command_text_orig, string a_script_name, string a_script_stack, long a_stream_position, long a_stream_position_peek, long a_stream_end_position, int a_from_char, int a_to_char, int a_from_line, int a_to_line, int a_from_line_char, int a_to_line_char, Dictionary<string, object> a_symbols)
        {
            // Only LINE is singled out, so every other input kind, including NONE and COMMENT, is
            // stored as adt and a command never keeps its raw input kind.
            command_base_type = a_base_type == CommandBaseTypeEnum.LINE ? CommandBaseTypeEnum.sql : CommandBaseTypeEnum.adt;
            command_type = a_command_type;
            command_text = a_command_text;
            command_text_orig = a_command_text_orig;
            // The log text starts as the command text but stays settable, so logging can show a
            // different text without touching command_text.
            command_log_text = a_command_text;
            script_name = a_script_name;
            script_stack = a_script_stack;
            stream_position = a_stream_position;
            stream_position_peek = a_stream_position_peek;
            from_char = a_from_char;
            from_line = a_from_line;
            to_line = a_to_line;
            from_line_char = a_from_line_char;
            to_line_char = a_to_line_char;
            symbols = a_symbols;
        }

        public CommandBaseTypeEnum command_base_type { get; }
        public string command_type { get; set; }
        public string command_text { get; }
        public string command_text_orig { get; }
        public string command_text_sql { get; set; }
        public string command_log_text { get; set; }
        public string command_log_sql_text { get; set; }
        public string command_log_sql_text_small
        {
            // Each whitespace run, newlines included, becomes one space, e.g. "SELECT a\n   FROM
            // t" gives "SELECT a FROM t"; a null SQL log text stays null.
            get { return command_log_sql_text == null ? null : Regex.Replace(command_log_sql_text, @"\s+", " "); }
        }
        public IGDbType[] command_sql_in_arguments { get; set; }
        public string script_name { get; }
        public string script_stack { get; }
        public long stream_position { get; }
        public long stream_position_peek { get; }
        public int from_char { get; }
        public int from_line { get; }
        public int to_line { get; }
        public int from_line_char { get; }
        public int to_line_char { get; }
        public Dictionary<string, object> symbols { get; }
        public Exception Error { get; set; }
        public CancellationToken cancel_token { get; set; }
        public int task_id { get; set; }
        public string profil { get; set; }
        /// <summary>
        /// These three are set only by the methods below, so timing follows the start, stop and
        /// AddSqlDuration calls.
        /// </summary>
        public DateTime? start_time { get; private set; }
        public TimeSpan? duration { get; private set; }
        public TimeSpan? durationSql { get; private set; }
        public TimeSpan? trvani_prikazu { get { return duration; } }
        public TimeSpan? trvani_prikazu_sql { get { return durationSql; } }

        public void CommandStarted()
        {
            // Clears duration, SQL time and error left from an earlier run, so a reused command
            // does not report stale results.
            start_time = DateTime.Now;
            duration = null;
            durationSql = null;
            Error = null;
        }

        public void CommandStoped()
        {
            // If CommandStarted was never called, start_time is null and the fallback gives a
            // duration of about zero instead of throwing.
            duration = DateTime.Now - (start_time ?? DateTime.Now);
        }

        public void CommandStopedWithError(Exception a_ex)
        {
            // Timing is stopped first and the exception kept afterwards; it stays until the next
            // CommandStarted clears it.
            CommandStoped();
            Error = a_ex;
        }

        /// <summary>SQL vrstva přičítá čas strávený v databázi.</summary>
        public void AddSqlDuration(TimeSpan a_duration)
        {
            // Sums over several database calls of the same command: the first call starts from
            // zero, so 120 ms then 30 ms gives 150 ms.
            durationSql = (durationSql ?? TimeSpan.Zero) + a_duration;
        }
    }

    public class GAdtVariable
    {
        public GAdtVariable(string a_var_name, object a_var_value, VTYPE a_var_type, int? a_var_prec, VSCOPE a_platnost, int a_task_id)
        {
            var_name = a_var_name;
            var_value = a_var_value;
            var_type = a_var_type;
            var_prec = a_var_prec;
            platnost = a_platnost;
            task_id = a_task_id;
        }

        public string var_name { get; }
        public object var_value { get; }
        public VTYPE var_type { get; }
        public int? var_prec { get; }
        public VSCOPE platnost { get; }
        public int task_id { get; }
    }

    /// <summary>Řádek dat (sloupec → hodnota), čtený ve výrazech jako Var.radek.sloupec.</summary>
    public class GAdtDataRow : Dictionary<string, object>
    {
        /// <summary>
        /// OrdinalIgnoreCase makes column names case-insensitive, so "Sloupec" and "sloupec"
        /// address the same column, matching the engine's case-insensitive variable names.
        /// </summary>
        public GAdtDataRow() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
