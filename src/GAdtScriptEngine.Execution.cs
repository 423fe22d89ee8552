/*
 * Runs one parsed script command and decides whether the script goes on. ExecuteCommand publishes
 * the current command in engine variables, raises BeforCommandExecute, and hands the command to
 * ExecuteAdtCommand or ExecuteSqlCommand depending on its base type; on success it adds the
 * durations to shared totals and raises AfterCommandExecuted. On failure it reduces the exception
 * to an error number, description and SQL text, wraps database and I/O errors into
 * GAdtSqlCommandException, and then jumps to a script catch label, records the error and
 * continues, logs and rethrows a hard error, or asks the user through a display request. A finally
 * block on every pass publishes timings and last-command variables and may force an emergency
 * reconnect, and the whole sequence repeats while a retry is pending.
 */
using System;
using System.IO;
using System.Text;
using Telvovio.Support.AdtEvaluationEngine;
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
using Telvovio.Support.Database;

namespace Telvovio.Support.AdtScriptEngine
{
    public partial class GAdtScriptEngine : IDisposable
    {
        /// <summary>
        /// Returns the flag the caller uses to decide whether to run the next command. The do/while
        /// repeats the whole command, variable setup and events included, while opakuj is set:
        /// either by a lost connection with reconnects left, or by the user answering "opakuj" to
        /// the error prompt.
        /// </summary>
        public bool ExecuteCommand(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool dalsi_cmd = true;
            bool opakuj = false;

            
            bool obnov_pripojeni = false;
            // Set in the catch block when an Informix SQL error has number -458 and consumed in
            // the finally block of the same pass, which then logs and calls
            // EmergencyRestoreConnect.
            bool dbrolbacknonok = false;
            // Caps connection-lost retries at three; retries chosen by the user at the error
            // prompt do not decrement it, so those are not capped.
            int re_count = 3;
            do
            {
                // Cleared on every pass so that only a fresh retry decision made during this pass
                // can repeat the loop.
                opakuj = false;
                // obnov_pripojeni is set only by the catch block when the error falls into the
                // ConnectionLost category. The reconnect happens here, before the command runs
                // again, not inside the catch.
                if (obnov_pripojeni && re_count > 0)
                {
                    obnov_pripojeni = false;
                    re_count--;
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300183, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");
                    _AdtEvalEng.Database.EmergencyRestoreConnect();
                    if (_AdtEvalEng.Database.Connected )
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    }
                    else
                    {                        
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }
                // The finally block copies these two values into Var.last_adt_cmd and
                // Var.last_sql_cmd and then clears them, so they are only non-empty while a
                // command is running.
                a_AdtEvalEng.SetGVar("Var.akt_adt_cmd", a_prikaz.command_text_orig);
                a_AdtEvalEng.SetGVar("Var.akt_sql_cmd", "");
                // Profile comes from the database setup; if any link in that chain is null, the
                // "profile" variable is used, and an empty string if that is null too.
                a_prikaz.profil = a_AdtEvalEng?.Database?.Setup?.Profile ?? a_AdtEvalEng.GetVar("profile")?.ToString() ?? "";

                BeforCommandExecute?.Invoke(a_prikaz);

                try
                {

                    // The same symbols are reused on failure to build readable command and error
                    // texts with the values put back in.
                    a_AdtEvalEng.Set_Constants_From_Symbols(a_prikaz.symbols);
                    a_prikaz.CommandStarted();
                    if (a_prikaz.command_base_type == GAdtCommand.CommandBaseTypeEnum.adt)
                    {
                        dalsi_cmd = ExecuteAdtCommand(a_AdtEvalEng, a_prikaz);
                    }
                    else
                    {
                        dalsi_cmd = ExecuteSqlCommand(a_AdtEvalEng, a_prikaz);
                        
                    }
                    // Reached only when the command returned normally; failures stop the command
                    // through CommandStopedWithError in some branches of the catch block instead.
                    a_prikaz.CommandStoped();
                    // The totals are shared instance state; the finally block reads them under the
                    // same lock. Null durations are skipped, so a command without a timed SQL part
                    // adds nothing to the SQL total.
                    lock (total_command_time_obj_lock)
                    {
                        if (a_prikaz?.duration != null)
                        {
                            total_command_time = total_command_time.Add(a_prikaz.duration.Value);
                        }
                        if (a_prikaz?.durationSql != null)
                        {
                            total_sql_command_time = total_sql_command_time.Add(a_prikaz.durationSql.Value);
                        }
                    }
                    AfterCommandExecuted?.Invoke(a_prikaz);
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    // pokud evaluator toklo, tak nezpracovávat
                    throw;
                }
                catch (Exception ex)
                {
                    // Reset first, so a previous pass's request cannot leak into this one.
                    obnov_pripojeni = false;
                    // A hard error bypasses script catch labels and the user prompt: it is
                    // reported in full and rethrown.
                    bool tvrda_chyba = false;
                    try
                    {
                        // First probe, limited to Informix with an expected connection. The
                        // exception is wrapped in GDBException only to read its SQL error number;
                        // an exception while doing so makes the error hard.
                        if (a_AdtEvalEng?.Database?.Setup != null &&
                            a_AdtEvalEng.Database.ShouldBeConnected &&
                            a_AdtEvalEng.Database.Setup.ActiveDatabase == GDBCommon.DatabaseType.Informix &&
                            GDBException.IsSqlError(ex))
                        {
                            var t = new GDBException(21370151, 21300081, this.Database.Setup.ActiveDatabase, ex);                            
                            if (t.SqlErrNumber == -458)
                            {
                                dbrolbacknonok = true;
                            }
                        }
                    }
                    catch
                    {
                        tvrda_chyba = true;
                    }

                    // Any exception while categorising the error also makes it hard.
                    try
                    {
                        if (a_AdtEvalEng?.Database?.Setup != null &&
                            a_AdtEvalEng.Database.ShouldBeConnected &&
                            GDBException.IsSqlError(ex))
                        {
                            // až pak protože chci nejdříve detekovat rollback-error
                            var t = new GDBException(21370085, 21300081, this.Database.Setup.ActiveDatabase, ex);                                                        
                            // A lost connection asks for a retry and skips all further error
                            // handling while reconnects are left. The reconnect then runs at the
                            // top of the next loop pass; after the last one the error is handled
                            // like any other.
                            if (t.exceptionCategory == GDBCommon.ErrorCategoryEnum.ConnectionLost && re_count > 0)
                            {
                                obnov_pripojeni = true;
                                opakuj = true;
                            }                            
                        }
                    }
                    catch
                    {
                        tvrda_chyba = true;
                    }

                    // When a reconnect retry was just scheduled, all classification and reporting
                    // is skipped and only the finally block runs before the next pass.
                    if (!obnov_pripojeni)
                    {
                        try
                        {
                            // Normalised error data. The type tests below run in order and the
                            // first matching one fills these values.
                            int? ev_err_num = null;
                            string ev_err_descr = "";
                            string ev_err_sql_txt = "";

                            if (ex is GAdtSqlCommandException)
                            {
                                GAdtSqlCommandException adtex = (GAdtSqlCommandException)ex;
                                ev_err_num = adtex.SqlErrNumber;                                
                                // A blank SQL error text falls back to the exception's
                                // LongMessage.
                                if (string.IsNullOrWhiteSpace(adtex.SqlErrText))
                                {
                                    ev_err_descr = adtex.LongMessage;
                                }
                                else
                                {
                                    ev_err_descr = adtex.SqlErrText;
                                }
                                ev_err_sql_txt = adtex.SqlCommand;
                                // The failing command is attached only when the exception carries
                                // none, so a command set earlier is kept.
                                if (adtex.AdtCommand == null)
                                {
                                    adtex.AdtCommand = a_prikaz;
                                }
                            }
                            else if (ex is GAdtException)
                            {
                                GAdtException adtex = (GAdtException)ex;
                                ev_err_num = adtex.AdtErrNumber;                                
                                ev_err_descr = adtex.AdtErrText;
                                if (adtex.AdtCommand == null)
                                {
                                    adtex.AdtCommand = a_prikaz;
                                }
                            }
                            else if (ex is IGSplException)
                            {
                                // SPL errors give a four-line description (code, text, location,
                                // SQL code) and leave the SQL text empty.
                                GSplError sp_err = ((IGSplException)ex).SplError;
                                ev_err_num = sp_err.ErrCode;
                                StringBuilder strb = new StringBuilder();
                                strb.AppendLine(string.Format("SPL Exception code: {0}", sp_err.ErrCode));
                                strb.AppendLine("SPL Exception text: " + sp_err.TxtErr);
                                strb.AppendLine("SPL Exception location: " + sp_err.LokErr);
                                strb.AppendLine(string.Format("SPL Exception SQL ERRCODE: {0}", sp_err.SqlErr));
                                ev_err_descr = strb.ToString();
                            }
                            else if (ex is GDBException && GDBException.IsSqlError(ex))
                            {
                        
                                // The database error is wrapped into a GAdtSqlCommandException and
                                // ex is replaced, so the hard-error test, the text substitution
                                // and SaveCommandState below see the wrapper. The failing SQL text
                                // and input parameters are copied onto the command; without a
                                // database setup the type defaults to Informix.
                                GDBException gdbEx = (GDBException)ex;
                                GDBCommon.DatabaseType db = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase ?? GDBCommon.DatabaseType.Informix;
                                GAdtSqlCommandException adt = new GAdtSqlCommandException(21370084, 21300082, gdbEx, a_prikaz, db, gdbEx.Message);
                                adt.AdtErrText = gdbEx.Message;
                                ev_err_num = gdbEx.SqlErrNumber;
                                ev_err_descr = gdbEx.SqlErrText;
                                ev_err_sql_txt = gdbEx.SqlCommandOrig;
                                a_prikaz.command_text_sql = gdbEx.SqlCommand;

                                a_prikaz.command_sql_in_arguments = gdbEx.SqlParamsIn;
                                ex = adt;
                            }
                            else if (ex is GDBException) // a vůbec ne SQL error
                            {
                                // Same wrapping as above but with its own codes, for database
                                // errors that IsSqlError does not recognise.
                                GDBException gdbEx = (GDBException)ex;
                                GDBCommon.DatabaseType db = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase ?? GDBCommon.DatabaseType.Informix;
                                GAdtSqlCommandException adt = new GAdtSqlCommandException(21370080, 21300082, gdbEx, a_prikaz, db, gdbEx.Message);
                                adt.AdtErrText = gdbEx.Message;
                                ev_err_num = gdbEx.SqlErrNumber;
                                ev_err_descr = gdbEx.SqlErrText;
                                ev_err_sql_txt = gdbEx.SqlCommandOrig;
                                a_prikaz.command_text_sql = gdbEx.SqlCommand;

                                a_prikaz.command_sql_in_arguments = gdbEx.SqlParamsIn;
                                ex = adt;
                            }
                            else if (ex is GException)
                            {
                                // Only the code and message are taken; the exception is not
                                // wrapped.
                                GException gex = (GException)ex;
                                ev_err_num = gex.Code;
                                ev_err_descr = gex.Message;
                            }
                            else if (ex is IOException && a_prikaz.command_base_type == GAdtCommand.CommandBaseTypeEnum.sql)
                            {
                                // An I/O failure during an SQL command is wrapped and treated as
                                // recoverable. During an ADT command it falls through to the last
                                // branch and becomes a hard error.
                                GDBCommon.DatabaseType db = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase ?? GDBCommon.DatabaseType.Informix;
                                GAdtSqlCommandException adt = new GAdtSqlCommandException(21370069, 21300094, ex, a_prikaz, db, ex.Message);
                                adt.AdtErrText = ex.Message;
                                ev_err_num = 21370069;
                                ev_err_descr = ex.Message;
                                ev_err_sql_txt = a_prikaz.command_text_sql ?? a_prikaz.command_text;
                                ex = adt;

                            }
                            else
                            {                                
                                // Any exception type not matched above is always a hard error. For
                                // SQL commands it is also wrapped, with the SQL text taken from
                                // command_text_sql or, if that is null, from command_text.
                                ev_err_num = 21370076;
                                ev_err_descr = ex.Message;
                                ev_err_sql_txt = a_prikaz.command_text_sql ?? a_prikaz.command_text;
                                if (a_prikaz.command_base_type == GAdtCommand.CommandBaseTypeEnum.sql)
                                {
                                    GDBCommon.DatabaseType db = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase ?? GDBCommon.DatabaseType.Informix;
                                    GAdtSqlCommandException adt = new GAdtSqlCommandException(21370077, 21300095, ex, a_prikaz, db, ex.Message);
                                    adt.AdtErrText = ex.Message;

                                    ex = adt;                                
                                }
                                tvrda_chyba = true;
                                
                            }

                            // Besides the last branch above, an error becomes hard when the
                            // GAdtException says so, or when an invalid-script error has a number
                            // that TestErrStop reports as stopping.
                            GAdtException ev_ex = ex as GAdtException;
                            if (ev_ex != null && ev_ex.HardError)
                            {
                                tvrda_chyba = true;
                            }
                            if (ex is GAdtInvalidScriptException && a_AdtEvalEng.TestErrStop(ev_err_num))
                            {
                                tvrda_chyba = true;
                            }
                        
                            // Builds a readable command by replacing symbol keys with their values
                            // after variable substitution: Con._csn and Con._csa keys get single
                            // quotes, Con._csu keys get double quotes, other keys are left in
                            // place. For example, key "Con._csn1" with value "abc" turns "x =
                            // Con._csn1" into "x = 'abc'".
                            string nice_cmd = a_prikaz.command_text;
                            foreach (string k in a_prikaz.symbols.Keys)
                            {
                                string v = (string)a_prikaz.symbols[k];
                                v = _AdtEvalEng.Subst_Vars(v, false);
                                if (k.StartsWith("Con._csn"))
                                {
                                    nice_cmd = nice_cmd.Replace(k, "'" + v + "'");
                                }
                                else if (k.StartsWith("Con._csa"))
                                {
                                    nice_cmd = nice_cmd.Replace(k, "'" + v + "'");
                                }
                                else if (k.StartsWith("Con._csu"))
                                {
                                    nice_cmd = nice_cmd.Replace(k, "\"" + v + "\"");
                                }
                            }
                            // Kept on the command; the hard-error path also copies it into
                            // command_text_sql.
                            a_prikaz.command_log_text = nice_cmd;


                            // The same replacement applied to the error description, so messages
                            // show values instead of symbol keys.
                            foreach (string k in a_prikaz.symbols.Keys)
                            {
                                string v = (string)a_prikaz.symbols[k];
                                v = _AdtEvalEng.Subst_Vars(v, false);
                                if (k.StartsWith("Con._csn"))
                                {
                                    ev_err_descr = ev_err_descr.Replace(k, "'" + v + "'");
                                }
                                else if (k.StartsWith("Con._csa"))
                                {
                                    ev_err_descr = ev_err_descr.Replace(k, "'" + v + "'");
                                }
                                else if (k.StartsWith("Con._csu"))
                                {
                                    ev_err_descr = ev_err_descr.Replace(k, "\"" + v + "\"");
                                }
                            }
                            


                            // Written back so that catch handlers and logs read the substituted
                            // description.
                            if (ex is GAdtException)
                            {
                                ((GAdtException)ex).AdtErrText = ev_err_descr;
                            }


                            // A recoverable error inside an open TRY block goes to the matching
                            // catch label. If none is found, the error is rethrown. Otherwise the
                            // label and exception are saved for the evaluator, and the popped try
                            // point's while and if stacks replace the current ones.
                            if (!tvrda_chyba && _try_stack.Count > 0)
                            {
                                string lbl_catch = Hledej_Catch();
                                if (lbl_catch == null)
                                {
                                    throw;
                                }
                                a_AdtEvalEng.SaveCommandState(lbl_catch, ex);
                                GTryCatchPoint try_point = _try_stack.Pop();
                                _while_stack = try_point._while_stack;
                                _if_stack = try_point._if_stack;
                                dalsi_cmd = true;

                            }
                            else if (!tvrda_chyba && !a_AdtEvalEng.TestErrStop(ev_err_num))
                            {
                                a_prikaz.CommandStopedWithError(ex);
                                AfterCommandExecuted?.Invoke(a_prikaz);
                            }
                            else
                            {
                                // Hard error: a full report is built, the command is logged as
                                // failed, and the error is logged, printed and stored on the
                                // command. In GUI mode a finish-info dialog is shown, and the
                                // exception is rethrown.
                                if (tvrda_chyba)
                                {
                                    StringBuilder strb = new StringBuilder();
                                    strb.AppendLine("CHYBA ve scriptu: " + a_prikaz.script_name);
                                    strb.AppendLine("CHYBA na řádku od: " + a_prikaz.from_line);
                                    strb.AppendLine("CHYBA na řádku do: " + a_prikaz.to_line);
                                    strb.AppendLine("CHYBA číslo: " + ev_err_num);
                                    strb.AppendLine("CHYBA text: " + ev_err_descr);
                                    strb.AppendLine("CHYBA u příkazu: " + a_prikaz.command_text_orig);
                                    strb.AppendLine("CHYBA u doplněného příkazu : " + nice_cmd);
                                    strb.AppendLine("CHYBA u SQL příkazu: " + ev_err_sql_txt);
                                    strb.AppendLine("CHYBA u SQL doplněného příkazu: " + a_prikaz.command_log_sql_text);
                                    strb.AppendLine("CHYBA: " + ex.Message);


                                    a_AdtEvalEng.LogAdtCommand(a_prikaz, true);
                                    // For a GAdtException, command_text_sql is overwritten with
                                    // the readable command and the report becomes the exception
                                    // text.
                                    GAdtException adtex = ex as GAdtException;
                                    if (adtex != null)
                                    {
                                        a_AdtEvalEng.LogAdtError(adtex);
                                        a_prikaz.command_text_sql = a_prikaz.command_log_text;
                                        adtex.AdtErrText = strb.ToString();
                                    }
                                    else
                                    {
                                        a_AdtEvalEng.LogError(strb.ToString());
                                    }
                                    a_AdtEvalEng.Print_Ln(strb.ToString());
                                    a_prikaz.Error = ex;

                                    if (a_AdtEvalEng.is_gui)
                                    {
                                        DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.informace_ukonci, "Tvrdá chyba při vykonání scriptu", ev_err_descr, a_prikaz));
                                    }

                                    // A bare throw rethrows the exception originally caught, not a
                                    // wrapper assigned to ex; changes made to that original
                                    // object, such as AdtCommand or AdtErrText, travel with it.
                                    throw;
                                }
                                // Stopping but not hard: the error is recorded and
                                // AfterCommandExecutedWithError is raised. Without a display
                                // handler nobody can answer, so the error is rethrown.
                                a_prikaz.CommandStopedWithError(ex);
                                AfterCommandExecutedWithError?.Invoke(a_prikaz);
                                if (OnDisplayRequred == null)
                                {
                                    throw;
                                }

                                // The user's answer picks the outcome. Ignore continues; stop
                                // returns false; adding to the ignore list records the number
                                // (only for GAdtException) and continues. Ending ignoring sets
                                // Var.err_stop to false and continues; retry sets opakuj and
                                // reruns the command; informace_ukonci rethrows. Any other answer
                                // leaves dalsi_cmd unchanged.
                                GAdtDisplayResponse resp = DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.otazka_ignoruj_zastav, "Chyba při vykonání scriptu", ev_err_descr, a_prikaz));
                                if (resp.ErrorUserResponse == GErrorUserResponseEnum.ignoruj)
                                {
                                    dalsi_cmd = true;
                                }
                                else if (resp.ErrorUserResponse == GErrorUserResponseEnum.zastav)
                                {
                                    dalsi_cmd = false;
                                }
                                else if (resp.ErrorUserResponse == GErrorUserResponseEnum.pridej_na_ignoraci)
                                {
                                    if (ex is GAdtException)
                                    {
                                        GAdtException adtex = (GAdtException)ex;
                                        a_AdtEvalEng.AddTo_err_ignore(adtex.AdtErrNumber);
                                    }
                                    dalsi_cmd = true;
                                }
                                else if (resp.ErrorUserResponse == GErrorUserResponseEnum.preruseni_ignorace)
                                {
                                    a_AdtEvalEng.SetVar("Var.err_stop", false);
                                    dalsi_cmd = true;
                                }
                                else if (resp.ErrorUserResponse == GErrorUserResponseEnum.opakuj)
                                {
                                    opakuj = true;
                                    dalsi_cmd = true;
                                }
                                else if (resp.ErrorUserResponse == GErrorUserResponseEnum.informace_ukonci)
                                {
                                    throw;
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }

                    }
                }
                finally
                {
                    // Runs after every pass, including retries and rethrows. The totals are copied
                    // under the lock and published below as whole milliseconds.
                    long total_millisecond = 0;
                    long total_sql_millisecond = 0;
                    lock (total_command_time_obj_lock)
                    {
                        total_millisecond = Convert.ToInt64(total_command_time.TotalMilliseconds);
                        total_sql_millisecond = Convert.ToInt64(total_sql_command_time.TotalMilliseconds);
                    }
                    // last_command is always the command just attempted, whether it succeeded or
                    // failed.
                    a_AdtEvalEng.last_command = a_prikaz;
                    // A null duration is passed to Convert.ToInt32 as a null object, which yields
                    // 0.
                    a_AdtEvalEng.SetLVar("Var.last_cmd_duration", Convert.ToInt32(a_prikaz.trvani_prikazu?.TotalMilliseconds));
                    a_AdtEvalEng.SetLVar("Var.last_sql_cmd_duration", Convert.ToInt32(a_prikaz.trvani_prikazu_sql?.TotalMilliseconds));
                    a_AdtEvalEng.SetGVar("Var.total_cmd_duration", total_millisecond);
                    a_AdtEvalEng.SetGVar("Var.total_sql_cmd_duration", total_sql_millisecond);
                    a_AdtEvalEng.SetGVar("Var.last_adt_cmd", a_AdtEvalEng.GetVar("Var.akt_adt_cmd"));
                    a_AdtEvalEng.SetGVar("Var.last_sql_cmd", a_AdtEvalEng.GetVar("Var.akt_sql_cmd"));
                    a_AdtEvalEng.SetGVar("Var.akt_adt_cmd", "");
                    a_AdtEvalEng.SetGVar("Var.akt_sql_cmd", "");
                    // The reconnect for error -458 runs here, after the variables are published,
                    // and also when the catch block is rethrowing, before the exception leaves the
                    // method.
                    if (dbrolbacknonok)
                    {
                        dbrolbacknonok = false;
                        _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300218, a_prikaz), "Bylo detekováno nenadálé ukončení DB transakce");
                        _AdtEvalEng.Database.EmergencyRestoreConnect();
                        if (_AdtEvalEng.Database.Connected)
                        {
                            _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                        }
                        else
                        {
                            _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                        }
                    }

                }


          } while (opakuj);

            // A failed pass that was neither retried nor rethrown still returns true unless the
            // user chose to stop.
            return dalsi_cmd;
        }

        /// <summary>
        /// Logs the command, marks it as the evaluator's current command and dispatches on
        /// command_type to its Delej_ handler. Most handlers leave dalsi_cmd true; RETURN, KONEC
        /// and HALT force false, while STOP, COMMIT, ROLLBACK and RECONNECT return their handler's
        /// result. An unknown type throws GAdtInvalidSyntaxException before success is logged.
        /// </summary>
        private bool ExecuteAdtCommand(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {            
            bool dalsi_cmd = true;
            _AdtEvalEng.LogAdtCommand(a_prikaz, false);
            a_AdtEvalEng.akt_command = a_prikaz;
            switch (a_prikaz.command_type)
            {
                case "FUNCTION":
                    Delej_Function(a_AdtEvalEng,a_prikaz);
                    break;
                case "LET":
                case "SET":
                    Delej_Let(a_AdtEvalEng, a_prikaz);
                    break;
                case "ZUDPARAM":
                    Delej_Zudparam(a_AdtEvalEng, a_prikaz);
                    break;
                case "DEFINE":
                    Delej_Define(a_AdtEvalEng, a_prikaz);
                    break;
                case "WHILE":
                    Delej_While(a_AdtEvalEng, a_prikaz);
                    break;
                case "EXIT":
                    Delej_Exit(a_AdtEvalEng, a_prikaz);
                    break;
                case "CONTINUE":
                    Delej_Continue(a_AdtEvalEng, a_prikaz);
                    break;
                case "ENDLOOP":
                    Delej_EndWhile(a_prikaz);
                    break;
                case "IF":
                    Delej_If(a_AdtEvalEng, a_prikaz);
                    break;
                case "ELSEIF":
                    Delej_ElseIf(a_prikaz);
                    break;
                case "ELSE":
                    Delej_Else(a_prikaz);
                    break;
                case "ENDIF":
                    Delej_EndIf(a_prikaz);
                    break;
                case "ERROR":
                    Delej_Error(a_AdtEvalEng, a_prikaz);
                    break;
                case "SEPAR":
                    Delej_Separ(a_AdtEvalEng, a_prikaz);
                    break;
                case "IGNORE":
                    Delej_Ignore(a_AdtEvalEng,a_prikaz);
                    break;
                case "NEPIS":
                    Delej_Nepis(a_AdtEvalEng, a_prikaz);
                    break;
                case "MACRO":
                case "INCLUDE":
                case "TRY_INCLUDE":
                    Delej_Include(a_AdtEvalEng, a_prikaz);
                    break;
                case "RETURN":
                    Delej_Return(a_AdtEvalEng, a_prikaz);
                    dalsi_cmd = false;
                    break;
                case "THROW":
                    Delej_Throw(a_AdtEvalEng, a_prikaz);
                    break;
                case "TRY":
                    Delej_Try(a_AdtEvalEng, a_prikaz);
                    break;
                case "CATCH":
                    Delej_Catch(a_AdtEvalEng, a_prikaz);
                    break;
                case "ENDTRY":
                    Delej_EndTry(a_AdtEvalEng, a_prikaz);
                    break;
                case "MESSAGEBOX":
                    Delej_MessageBox(a_AdtEvalEng, a_prikaz);
                    break;
                case "ON_ERROR":
                    Delej_OnError(a_AdtEvalEng, a_prikaz);
                    break;
                case "KONEC":
                    dalsi_cmd = false;
                    break;
                case "HALT":
                    a_AdtEvalEng.Print_Ln("Byl detekován příkaz HALT - script bude okamžitě předčasně ukončen.");
                    dalsi_cmd = false;
                    // Sets this engine's halt flag in addition to returning false.
                    _is_halt = true;
                    break;
                case "STOP":
                    dalsi_cmd = Delej_Pause(a_AdtEvalEng, a_prikaz);
                    break;
                case "COMMIT":
                    dalsi_cmd = Delej_Commit(a_AdtEvalEng, a_prikaz);
                    break;
                case "ROLLBACK":
                    dalsi_cmd = Delej_Rollback(a_AdtEvalEng, a_prikaz);
                    break; 
                case "RECONNECT":
                    dalsi_cmd = Delej_ReConnect(a_AdtEvalEng, a_prikaz);
                    break;
                default:
                    throw new GAdtInvalidSyntaxException(21370056, 21300099, a_prikaz, a_prikaz.command_type);

            }

            // Reached only when the handler did not throw.
            _AdtEvalEng.LogAdtSuccess(a_prikaz);
            // A halt requested by the evaluation engine is copied into this engine, and this
            // engine's IsHalt then forces the script to stop even when the handler returned true.
            if (a_AdtEvalEng.IsHalt)
            {
                _is_halt = true;
            }

            if (this.IsHalt)
            {
                dalsi_cmd = false;
            }

            return dalsi_cmd;
        }

        /// <summary>
        /// Before any SQL runs, a connection that should exist but is down gets one emergency
        /// reconnect, which is logged. If there is still no connection, GAdtSqlNoConnectException
        /// is thrown; this also happens when no connection is expected. ExecuteCommand's
        /// connection-lost retry sits on top of this single attempt.
        /// </summary>
        private bool ExecuteSqlCommand(GAdtEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected)
            {
                _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300184, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");
                _AdtEvalEng.Database.EmergencyRestoreConnect();
                if (_AdtEvalEng.Database.Connected)
                {
                    _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                }
                else
                {
                    _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                }
            }


            bool dalsi_cmd = true;            
            a_AdtEvalEng.akt_command = a_prikaz;            
            if (!_AdtEvalEng.Database.Connected)
            {               
                throw new GAdtSqlNoConnectException(21300185, a_prikaz);                
            }               
            switch (a_prikaz.command_type)
            {                
                // COMMIT and ROLLBACK reach the same handlers as in ExecuteAdtCommand, but only
                // after the connection check above.
                case "COMMIT":
                    dalsi_cmd = Delej_Commit(a_AdtEvalEng, a_prikaz);
                    break;
                case "ROLLBACK":
                    dalsi_cmd = Delej_Rollback(a_AdtEvalEng, a_prikaz);
                    break;                
                case "UNLOAD":
                case "OUTPUT":
                    dalsi_cmd = Delej_Unload(a_AdtEvalEng, a_prikaz);
                    break;
                case "LOAD":
                    dalsi_cmd = Delej_Load(a_AdtEvalEng, a_prikaz);
                    break;
                case "SELECT":
                    dalsi_cmd = Delej_Select(a_AdtEvalEng, a_prikaz);
                    break;
                default:
                    // A BEGIN whose text is exactly "begin work" is skipped and nothing is sent.
                    // The match is case-sensitive, so "BEGIN WORK" and any other BEGIN form go to
                    // Delej_SqlCommand.
                    if (a_prikaz.command_type == "SQL:BEGIN"
                        && a_prikaz.command_text == "begin work")
                    {
                        dalsi_cmd = true;
                    }
                    else
                    {
                        dalsi_cmd = Delej_SqlCommand(a_AdtEvalEng, a_prikaz);
                    }
                    break;
            }
            // For SQL commands the result is whatever the chosen handler returned; the halt checks
            // of ExecuteAdtCommand are not applied here.
            return dalsi_cmd;
        }
    }
}
