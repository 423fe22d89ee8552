/*
 * Defines the exceptions raised for script errors. The base class formats its message from an
 * error number, a text number and arguments, and keeps the number and the command that failed.
 * LongMessage adds the script name, a one-based line and the original command text when a command
 * is known. Most subclasses add no state and only let callers catch by category. The no-connection
 * error reuses one number for both roles, and the SQL command error copies SQL details from an
 * inner database exception, falling back to its own values.
 */
using System;
using System.Reflection;
using Telvovio.General;
using Telvovio.Support.Database;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Chyba scriptu. Nese číslo chyby a číslo jejího textu; zpráva se skládá z čísel a argumentů.
    /// </summary>
    public class GAdtException : Exception
    {
        /// <summary>
        /// Both public constructors pass through the protected one with no inner exception; this
        /// one also passes no assembly.
        /// </summary>
        public GAdtException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : this(a_err_number, a_err_text_number, null, a_command, null, a_args)
        {
        }

        public GAdtException(int a_err_number, int a_err_text_number, Assembly a_assembly, GAdtCommand a_command, params string[] a_args)
            : this(a_err_number, a_err_text_number, a_assembly, a_command, null, a_args)
        {
        }

        /// <summary>
        /// The only constructor taking an inner exception; it is protected, so only subclasses such
        /// as GAdtSqlCommandException can chain a cause.
        /// </summary>
        protected GAdtException(int a_err_number, int a_err_text_number, Assembly a_assembly, GAdtCommand a_command, Exception a_inner, string[] a_args)
            : base(GException.FormatMessage(a_err_number, a_err_text_number, a_args), a_inner)
        {
            AdtErrNumber = a_err_number;
            AdtCommand = a_command;
            // AdtErrText starts as the formatted message but can be replaced later, while Message
            // and LongMessage keep the original text.
            AdtErrText = Message;
        }

        public GAdtCommand AdtCommand { get; set; }
        public bool HardError { get; set; }
        public int AdtErrNumber { get; }
        public string AdtErrText { get; set; }

        public string LongMessage
        {
            get
            {
                if (AdtCommand == null)
                {
                    // Without a command there is no position to add, so the plain message is
                    // returned.
                    return Message;
                }
                // from_line is zero-based, so a command with from_line 4 gives a message like
                // "text (name [5]: original command)".
                return $"{Message} ({AdtCommand.script_name} [{AdtCommand.from_line + 1}]: {AdtCommand.command_text_orig})";
            }
        }
    }

    /// <summary>
    /// This and the following subclasses add nothing to the base; they exist so callers can catch
    /// syntax, argument, type, script and internal errors separately.
    /// </summary>
    public class GAdtInvalidSyntaxException : GAdtException
    {
        public GAdtInvalidSyntaxException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : base(a_err_number, a_err_text_number, a_command, a_args) { }
    }

    public class GAdtInvalidArgumentException : GAdtException
    {
        public GAdtInvalidArgumentException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : base(a_err_number, a_err_text_number, a_command, a_args) { }
    }

    public class GAdtInvalidTypeException : GAdtException
    {
        public GAdtInvalidTypeException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : base(a_err_number, a_err_text_number, a_command, a_args) { }
    }

    public class GAdtInvalidScriptException : GAdtException
    {
        public GAdtInvalidScriptException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : base(a_err_number, a_err_text_number, a_command, a_args) { }
    }

    public class GAdtInternalException : GAdtException
    {
        public GAdtInternalException(int a_err_number, int a_err_text_number, GAdtCommand a_command, params string[] a_args)
            : base(a_err_number, a_err_text_number, a_command, a_args) { }
    }

    /// <summary>Příkaz potřebuje připojení k databázi a to není; číslo je číslo textu.</summary>
    public class GAdtSqlNoConnectException : GAdtException
    {
        /// <summary>
        /// The text number serves as both error number and text number, so AdtErrNumber equals it.
        /// </summary>
        public GAdtSqlNoConnectException(int a_err_text_number, GAdtCommand a_command)
            : base(a_err_text_number, a_err_text_number, a_command) { }
    }

    /// <summary>Chyba SQL příkazu; číslo, text a SQL bere z vnořené GDBException.</summary>
    public class GAdtSqlCommandException : GAdtException
    {
        public GAdtSqlCommandException(int a_err_number, int a_err_text_number, Exception a_inner, GAdtCommand a_command, GDBCommon.DatabaseType a_db_type, params string[] a_args)
            : base(a_err_number, a_err_text_number, null, a_command, a_inner, a_args)
        {
            GDBException l_db = a_inner as GDBException;
            // When the inner exception is a GDBException its SQL number is used; for any other or
            // missing inner exception a_err_number is kept.
            SqlErrNumber = l_db?.SqlErrNumber ?? a_err_number;
            // Falls back to the inner exception's message, and is null when there is no inner
            // exception.
            SqlErrText = l_db?.SqlErrText ?? a_inner?.Message;
            // Only a GDBException supplies the SQL text; otherwise this stays null.
            SqlCommand = l_db?.SqlCommand;
        }

        public int SqlErrNumber { get; }
        public string SqlErrText { get; }
        public string SqlCommand { get; }
    }
}
