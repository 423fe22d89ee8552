/*
 * Builds a text report of a finished script command and writes it to the Windows event log through
 * GGinisWindowsEventLog, with one method for success and one for errors. Each report holds the
 * original command text, the elapsed time in ms, an optional database time, the SQL text and the
 * bound arguments. The error report also adds the number and text of a GAdtException. Only adt
 * commands with a non-empty profil are written. A static lock serializes all instances.
 */
using System;
using Telvovio.Install.Server;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
using System.Text;
using System.Linq;

namespace Telvovio.Support.AdtScriptEngine
{
    public class AdtEventLogHelper
    {
        /// <summary>
        /// Static and public, so reports from every instance are built and written one at a time.
        /// </summary>
        public static object _zamekEventLog = new object();
        public void AfterCommandExecuted(GAdtCommand a_command)
        {
            lock (_zamekEventLog)
            {
                StringBuilder l_sb = new StringBuilder();
                l_sb.AppendLine(a_command.command_text_orig);
                l_sb.Append("Time elapsed [ms]: ");
                l_sb.Append(a_command.trvani_prikazu.ToString());
                // The database time is appended with no separator, so both values share one line,
                // e.g. "Time elapsed [ms]: 12Db time elapsed [ms]: 8".
                if (a_command.trvani_prikazu_sql != null)
                {
                    l_sb.Append("Db time elapsed [ms]: ");
                    l_sb.Append(a_command.trvani_prikazu_sql.ToString());
                }
                if (a_command.command_text_sql != null)
                {
                    l_sb.AppendLine();
                    l_sb.Append(a_command.command_text_sql.Replace("\r", Environment.NewLine));
                }
                if (a_command.command_sql_in_arguments != null)
                {
                    l_sb.AppendLine();
                    // Each argument is followed by "|", and a null argument prints as "NULL". Two
                    // arguments with a null second one end in "|NULL|".
                    foreach (IGDbType item in a_command.command_sql_in_arguments)
                    {
                        if (item == null)
                        {
                            l_sb.Append("NULL|");
                        }
                        else
                        {
                            l_sb.Append(item.ToUnlString());
                            l_sb.Append("|");
                        }
                    }
                }

                // The report is always built but written only for adt commands. A null profil
                // passes the "" check.
                if (a_command.command_base_type == GAdtCommand.CommandBaseTypeEnum.adt && a_command.profil != "")
                {
                    Telvovio.Install.Server.GGinisWindowsEventLog.WriteAdtDbCommandSuccess(a_command.profil, l_sb.ToString());
                }
            }
        }

        public void AfterCommandExecutedWithErrorQuiet(GAdtCommand a_command)
        {
            lock (_zamekEventLog)
            {
                StringBuilder l_sb = new StringBuilder();
                l_sb.AppendLine(a_command.command_text_orig);
                l_sb.Append("Time elapsed [ms]: ");
                l_sb.Append(a_command.trvani_prikazu.ToString());
                if (a_command.trvani_prikazu_sql != null)
                {
                    l_sb.Append("Db time elapsed [ms]: ");
                    l_sb.Append(a_command.trvani_prikazu_sql.ToString());
                }
                if (a_command.command_text_sql != null)
                {
                    l_sb.AppendLine();
                    l_sb.Append(a_command.command_text_sql.Replace("\r", Environment.NewLine));
                }
                if (a_command.command_sql_in_arguments != null)
                {
                    l_sb.AppendLine();
                    foreach (IGDbType item in a_command.command_sql_in_arguments)
                    {
                        if (item == null)
                        {
                            l_sb.Append("NULL|");
                        }
                        else
                        {
                            l_sb.Append(item.ToUnlString());
                            l_sb.Append("|");
                        }
                    }
                }

                // Error number and text are added only when the error is a GAdtException; other
                // errors produce the same text as a success report.
                GAdtException le = a_command.Error as GAdtException;
                if (le != null)
                {
                    l_sb.AppendLine();
                    l_sb.Append("Error number: ");
                    l_sb.Append(le.AdtErrNumber);
                    l_sb.AppendLine();
                    l_sb.Append("Error text: ");
                    l_sb.Append(le.AdtErrText);
                }


                if (a_command.command_base_type == GAdtCommand.CommandBaseTypeEnum.adt && a_command.profil != "")
                {
                    Telvovio.Install.Server.GGinisWindowsEventLog.WriteAdtDbCommandError(a_command.profil, l_sb.ToString());
                }
            }
        }
    }
}
